/*
 * Feeds hand-built reply frames to CommManager.processCmd and checks what each reply leaves in
 * Persister and in the command state machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

public class CommManagerTests
{
    /// <summary>
    /// Appends one check byte, the integer average of the payload bytes, and passes the whole frame
    /// with its length; for a payload {2, 3} the byte is 5 / 2 = 2.
    /// </summary>
    static void Reply(params byte[] payload)
    {
        var frame = payload.Append((byte)(payload.Sum(b => b) / payload.Length)).ToList();
        CommManager.processCmd(frame.Count, frame);
    }

    [Fact]
    public void CalibrationReplyFillsTheNineLittleEndianValues()
    {
        App.Start();
        uint[] values = { 1, 0x01020304, 300000, 4, 5, 6, 7, 0xFFFFFFFF, 9 };
        // The frame is the command byte followed by 36 value bytes in host byte order; the first
        // four values land in the voltage meter data and the other five in the SPL data.
        Reply(new byte[] { StaticVars.CMD_MCU_DEVICE_DATA }.Concat(values.SelectMany(v => BitConverter.GetBytes(v))).ToArray());

        Assert.Equal(values.Take(4), Persister.voltageMeterCalibrationData);
        Assert.Equal(values.Skip(4), Persister.SPLCalibrationData);
        Assert.Equal(CommManager.States.GetFirmwareVersion, CommManager.currentState);
    }

    [Fact]
    public void FirmwareVersionReplySplitsProductAndVersionOrTakesABareVersion()
    {
        App.Start();
        Reply(new byte[] { StaticVars.CMD_MCU_SEND_FIRMWARE_VERSION }.Concat(Encoding.ASCII.GetBytes("ANALYSER/2.1.0\0")).ToArray());
        Assert.Equal("ANALYSER", Persister.instance.hardwareProduct);
        Assert.Equal("2.1.0", Persister.instance.hardwareFirmwareVersion);
        // No firmware file in the data folder: the memories are recalled next.
        Assert.Equal(CommManager.States.recallsMemories, CommManager.currentState);

        // A reply with no slash replaces only the version and keeps the product from the previous
        // reply.
        Reply(new byte[] { StaticVars.CMD_MCU_SEND_FIRMWARE_VERSION }.Concat(Encoding.ASCII.GetBytes("3.0\0")).ToArray());
        Assert.Equal("ANALYSER", Persister.instance.hardwareProduct);
        Assert.Equal("3.0", Persister.instance.hardwareFirmwareVersion);
    }
}
