/*
 * Drives the whole app through App against an AnalyserUnit, then checks what is left in the
 * Persister, CommManager and BluetoothManager statics and in the texts on screen. Each test begins
 * with App.Start, often passing the unit. Time then advances through App.Run or through typed
 * commands given to App.Do. The asserts read shared static state, so each one only holds after the
 * steps before it.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class BluetoothTests
{
    [Fact]
    public void PickedUnitComesOnlineWithItsCalibrationVersionAndMemories()
    {
        // The expected version "1.4.2" is the part after the slash. The calibration 470001 and the
        // memory value 77 are each checked at the same indices in Persister.
        var unit = new AnalyserUnit { firmwareVersion = "ANALYSER/1.4.2" };
        unit.calibration[1] = 470001;
        unit.memories[5][119] = 77;
        App.Start(unit);
        App.Run(1);
        // One unit in range gives a count of 1. The list shows its address without any pick,
        // because the value starts at index 0.
        Assert.Equal("1", App.Find<Text>("DeviceCountText").text);
        Assert.Equal(unit.address, App.Find<Dropdown>("DevicesList").captionText.text);

        App.Online();

        Assert.Null(GameObject.Find("ContainerBox"));
        Assert.Equal(470001u, Persister.voltageMeterCalibrationData[1]);
        Assert.Equal("1.4.2", Persister.instance.hardwareFirmwareVersion);
        Assert.Equal(77, Persister.instance.RecallMemory[5, 119]);
        Assert.True(unit.online);

        // A memory stored now is on the unit at the next connect.
        App.Do("click RTASelector", "wait 1", "pick RecallDropdown 7", "click LeftButton", "wait 0.5");
        double stored = Persister.instance.RecallMemory[0, 10];
        Assert.True(stored > 0);
        // A recall whose reply is lost is asked for again.
        App.Start(unit);
        App.Do("wait 1", "click OkButton");
        while (CommManager.currentState != CommManager.States.recallsMemories) App.Run(0.02f);
        // Off for longer than the 3 s a request can wait to be sent.
        unit.isOn = false;
        App.Run(3.5f);
        unit.isOn = true;
        App.Do("wait 8");
        Assert.Equal("Hardware is now online!", App.Find<Text>("Message").text);
        Assert.Equal((byte)stored, Persister.instance.RecallMemory[0, 10]);
    }

    [Fact]
    public void CancelClosesTheBoxAndAutoconnectConnectsWithoutIt()
    {
        App.Start();
        App.Do("wait 1", "click CancelButton", "wait 1");
        Assert.Null(GameObject.Find("ContainerBox"));
        Assert.False(BluetoothManager.instance.isConnected());

        App.Start(App.unit);
        App.Do("toggle AutoconnectToggle", "wait 6");
        Assert.Null(GameObject.Find("ContainerBox"));
        Assert.Equal("Hardware is now online!", App.Find<Text>("Message").text);
    }

    [Fact]
    public void FramesWithAWrongChecksumAreDroppedAndEscapedBytesKept()
    {
        App.Start();
        // Each level holds bytes equal to the frame delimiters used below, where 0x12 opens a
        // frame and 0x13 closes it. The levels must still arrive unchanged.
        App.unit.bandLevels[0] = 0x127D;
        App.unit.bandLevels[1] = 0x1313;
        App.Online();
        App.Do("click RTASelector", "wait 1");
        Assert.Equal(0x127D, Persister.instance.rtaData[0]);
        Assert.Equal(0x1313, Persister.instance.rtaData[1]);

        // The unit is switched off so that only the hand-made frames below reach processRxData.
        App.unit.isOn = false;
        var processRxData = typeof(BluetoothManager).GetMethod("processRxData", BindingFlags.Instance | BindingFlags.NonPublic);
        // The checksum byte 0x2C + 1 is one more than the 0x2C accepted at 860, so this frame must
        // leave rxOneByte at 0.
        var frame = new byte[] { 0x12, 0x03, 0x55, 0x2C + 1, 0x13 };
        processRxData.Invoke(BluetoothManager.instance, new object[] { frame });
        Assert.Equal(0, CommManager.rxOneByte);
        frame[3] = 0x2C;
        processRxData.Invoke(BluetoothManager.instance, new object[] { frame });
        Assert.Equal(0x55, CommManager.rxOneByte);

        // Two frames in one read are both dispatched.
        CommManager.rxOneByte = 0;
        CommManager.cmdReceivedSuccessfully = false;
        // Puts the accepted frame and a second four-byte frame in one buffer, and both must be
        // handled.
        processRxData.Invoke(BluetoothManager.instance, new object[] { frame.Concat(new byte[] { 0x12, 0x00, 0x00, 0x13 }).ToArray() });
        Assert.Equal(0x55, CommManager.rxOneByte);
        Assert.True(CommManager.cmdReceivedSuccessfully);
    }

    [Fact]
    public void LiveReadingsFollowTheMode()
    {
        App.Start();
        App.unit.voltageReading = 0x01020304;
        // The top bit marks charging and the rest is the percent, as the asserts show: 42 and
        // true.
        App.unit.battery = 0x80 | 42;
        App.Online();
        App.Run(0.5f);
        Assert.Equal(0x01020304u, Persister.instance.voltageMeterReading);
        Assert.Equal(42, Persister.instance.batteryPercent);
        Assert.True(Persister.instance.batteryIsCharging);
        Assert.Equal(App.unit.outputLevel, Persister.instance.hardwareOutputLevel);

        App.Do("click RTASelector", "wait 1");
        Assert.Equal(App.unit.bandLevels.Select(b => (int)b), Persister.instance.rtaData);
        Assert.True(App.Find<Transform>("LiveRTABarsContainer").GetComponentsInChildren<LayoutElement>().All(b => b.preferredHeight > 0));
    }

    [Fact]
    public void ViewAndInputReachTheUnit()
    {
        App.Start();
        App.Online();
        App.Do("click OscilloscopeSelector", "wait 1");
        Assert.Equal((byte)StaticVars.Mode.oscilloscope, App.unit.mode);
        Assert.Equal(128, Persister.instance.oscData[0]);

        App.Do("pick InputDropdown 1", "wait 1");
        Assert.Equal((byte)StaticVars.Input.balLine, App.unit.input);
        Assert.Equal(StaticVars.Input.balLine, Persister.instance.currentInput[(int)StaticVars.Mode.oscilloscope]);
    }

    [Fact]
    public void CommandsWithAReplyQueueWhileBusyAndGiveUpAfterFiveResends()
    {
        App.Start();
        App.Online();
        App.Run(1);
        CommManager.sendDataToHardware(new byte[] { StaticVars.CMD_APP_SELECT_INPUT, 3 }, true);
        CommManager.sendDataToHardware(new byte[] { StaticVars.CMD_APP_SELECT_INPUT, 1 }, true);
        CommManager.sendDataToHardware(new byte[] { StaticVars.CMD_APP_SELECT_INPUT, 0 }, true);
        // Half a second in, only the first command has reached the unit, and the other two wait
        // behind it.
        App.Run(0.5f);
        Assert.Equal(3, App.unit.input);
        // Queued commands go oldest first, so the last one sent stays.
        App.Run(3);
        Assert.Equal(0, App.unit.input);

        // With the unit off the command is never answered, so eight seconds bring five resends, an
        // error and the wait cleared.
        App.unit.isOn = false;
        CommManager.sendDataToHardware(new byte[] { StaticVars.CMD_APP_SELECT_INPUT, 2 }, true);
        App.Run(8);
        Assert.Equal(5, App.log.Count(l => l == "COMM TIMEOUT! Resending cmd..."));
        Assert.Contains("ERROR!!! >> Cmd was not received!", App.log);
        Assert.False(CommManager.waitingForReplyFromHW);
    }

    [Fact]
    public void SilentUnitClosesTheLinkAfterFifteenSecondsAndIsScannedForAgain()
    {
        App.Start();
        App.Online();
        // UnitPower was on, so toggling it switches the unit off. Still alive at 14 s and gone by
        // 16 s brackets the fifteen-second limit.
        App.Do("toggle UnitPower", "wait 14");
        Assert.True(Persister.instance.hardwareIsAlive);

        App.Do("wait 2");
        Assert.False(Persister.instance.hardwareIsAlive);
        Assert.False(BluetoothManager.instance.isConnected());
        Assert.False(App.unit.online);
        Assert.Equal("Hardware is offline!", App.Find<Text>("Message").text);
        Assert.True(BluetoothLEHardwareInterface.isScanning);
        // After the left button and five more seconds, no active MessageBox remains.
        App.Do("click LeftButton", "wait 5");
        Assert.Null(GameObject.Find("MessageBox"));

        App.Do("toggle UnitPower");
        App.Online();
    }

    [Fact]
    public void FirmwareFileOfAnotherVersionIsOfferedAndSentOnYes()
    {
        // The folder four levels up from the test's working folder is taken as the project root.
        // Version 9.9.9 is meant to differ from the unit's, and the bytes include the delimiter
        // values 0x12 and 0x13.
        string file = Path.Combine("..", "..", "..", "..", "src", "ANALYSER_TIVA_9.9.9.bin");
        try
        {
            File.WriteAllBytes(file, new byte[] { 1, 0x12, 0x13, 0x7D, 5 });
            App.Start();
            App.Do("wait 1", "click OkButton", "wait 3");
            Assert.StartsWith("There's a new firmware version", App.Find<Text>("Message").text);
            // The left button declines the update, and only a reminder follows. The second run
            // takes the right button, after which the unit holds the file's bytes exactly.
            App.Do("click LeftButton");
            Assert.Equal("Please update the device firmware as soon as possible!", App.Find<Text>("Message").text);
            App.Do("click LeftButton", "wait 2");
            Assert.Equal("Hardware is now online!", App.Find<Text>("Message").text);

            App.Start();
            App.Do("wait 1", "click OkButton", "wait 3", "click RightButton", "wait 1");
            Assert.Equal(new byte[] { 1, 0x12, 0x13, 0x7D, 5 }, App.unit.firmwareImage);
        }
        finally
        {
            // The file is removed even when an assert fails, so later runs do not find it.
            File.Delete(file);
        }
    }
}
