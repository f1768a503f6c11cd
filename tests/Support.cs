using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the example's scene with a new unit and runs it in simulated frames of 1/60 s.</summary>
public static class App
{
    public static readonly List<string> log = new List<string>();
    public static AnalyserUnit unit;

    static App()
    {
        Application.logMessageReceived += (message, stackTrace, type) => log.Add(message);
        Host.wait = Run;
    }

    /// <summary>A new start, as a new process would begin it: the statics the app keeps start over.</summary>
    public static void Start(AnalyserUnit keptUnit = null)
    {
        CommManager.currentState = CommManager.States.InitialState;
        CommManager.hardwareWentOffline = CommManager.waitingForReplyFromHW = false;
        CommManager.mustReconnectHardware = true;
        HeaderPanel.mustShowHardwareOfflineMessage = false;
        unit = BluetoothLEHardwareInterface.peripheral = keptUnit ?? new AnalyserUnit();
        Scene.Build();
        log.Clear();
        Run(0.1f);
    }

    public static void Run(float seconds)
    {
        for (int i = 0; i < seconds * 60; i++) Engine.RunFrame(1 / 60f);
    }

    public static void Do(params string[] commands)
    {
        foreach (var command in commands) Host.Execute(command, TextWriter.Null);
    }

    /// <summary>Picks the unit, waits for "Hardware is now online!" and closes that box.</summary>
    public static void Online()
    {
        Do("wait 1", "click OkButton", "wait 6");
        Assert.Equal("Hardware is now online!", Find<Text>("Message").text);
        Do("click LeftButton");
    }

    public static T Find<T>(string name)
    {
        return GameObject.Find(name).GetComponent<T>();
    }
}
