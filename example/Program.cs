// The start: builds the scene, then runs frames in real time and one typed command at a time
// (from the keyboard or a piped file) until `quit` or the end of the input.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;

var log = new StreamWriter(Path.Combine(Path.GetTempPath(), "Player.log")) { AutoFlush = true };
Application.logMessageReceived += (message, stackTrace, type) => log.WriteLine(message);
Scene.Build();

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

while (true)
{
    Host.Frame();
    if (lines.TryTake(out var line))
    {
        if (!Host.Execute(line, Console.Out)) break;
    }
    else if (lines.IsCompleted)
    {
        Host.Execute("quit", Console.Out);
        break;
    }
}
