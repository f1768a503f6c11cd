// Stand-in for the handheld analyser unit, which cannot be had here. It speaks the link's framing
// (start, end and escape bytes; the average of the payload bytes as checksum), answers the app's
// requests, keeps the memories it is sent and, once the app is online, streams real-time frames
// for its current mode about ten times a second. It is not the unit's firmware.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public class AnalyserUnit
{
    const byte StartByte = 0x12, EndByte = 0x13, EscByte = 0x7D;

    /// <summary>Its Bluetooth name, given by the host.</summary>
    public string name;
    public string address = "00:1A:7D:DA:71:13";
    public string serviceUUID = "0000FFE0-0000-1000-8000-00805F9B34FB";
    public string characteristicUUID = "0000FFE1-0000-1000-8000-00805F9B34FB";

    /// <summary>Switched off, it neither answers nor streams nor advertises.</summary>
    public bool isOn = true;
    /// <summary>"product/version", as the version request answers it.</summary>
    public string firmwareVersion = "ANALYSER/1.0.0";
    /// <summary>Four voltage meter values (mic, balanced, unbalanced, speaker), then five SPL mic values.</summary>
    public uint[] calibration = { 312000, 460000, 463000, 93000, 0, 12400, 24700, 1400, 23000 };
    public ushort[] bandLevels = Enumerable.Range(0, 120).Select(i => (ushort)(100 + 2 * i)).ToArray();
    public uint voltageReading = 1000000;
    public bool polarity = true;
    public byte signalHealth = 90;
    /// <summary>Low 7 bits the percentage, top bit set while charging.</summary>
    public byte battery = 80;
    public byte outputLevel = 200;
    public byte oscillator = 0;

    public byte mode, input;
    public bool online;
    public byte[][] memories = Enumerable.Range(0, 8).Select(_ => new byte[120]).ToArray();
    public byte[] firmwareImage;

    readonly List<byte> rx = new List<byte>();
    readonly List<byte> tx = new List<byte>();
    bool inFrame, escaped, pendingAck;
    float sinceLastFrame;

    internal void Disconnected()
    {
        online = false;
    }

    /// <summary>Bytes written by the app; each whole frame with a right checksum is a command.</summary>
    internal void Receive(byte[] bytes)
    {
        if (!isOn) return;
        foreach (byte b in bytes)
        {
            if (!inFrame)
            {
                inFrame = b == StartByte;
                escaped = false;
                rx.Clear();
            }
            else if (escaped || (b != EscByte && b != EndByte))
            {
                rx.Add(b);
                escaped = false;
            }
            else if (b == EscByte)
            {
                escaped = true;
            }
            else
            {
                inFrame = false;
                if (rx.Count > 1 && rx.Take(rx.Count - 1).Sum(x => x) / (rx.Count - 1) == rx[rx.Count - 1])
                    Command(rx.Take(rx.Count - 1).ToArray());
            }
        }
    }

    void Command(byte[] cmd)
    {
        switch (cmd[0])
        {
            case 0x00: // reset: alive
                online = false;
                Send(0x03, 0x80);
                return;
            case 0x83: // device data
                Send(new byte[] { 0x05 }.Concat(calibration.SelectMany(c => BitConverter.GetBytes(c))).ToArray());
                return;
            case 0x82: // firmware version, with a closing NUL
                Send(new byte[] { 0x01 }.Concat(Encoding.ASCII.GetBytes(firmwareVersion + "\0")).ToArray());
                return;
            case 0x84: // recall memory
                Send(new byte[] { 0x07, cmd[1] }.Concat(memories[cmd[1]]).ToArray());
                return;
            case 0x02: // app is online
                online = true;
                break;
            case 0x09: // mode and input
                mode = cmd[1];
                input = cmd[2];
                break;
            case 0x10: // input
                input = cmd[1];
                break;
            case 0x20: // store memory
                Array.Copy(cmd, 2, memories[cmd[1]], 0, 120);
                break;
            case 0x21: // clear memories
                foreach (var memory in memories) Array.Clear(memory);
                break;
            case 0x1F: // firmware image
                firmwareImage = cmd.Skip(1).ToArray();
                break;
        }
        // Other commands are acknowledged: in the next real-time frame while streaming, else at once.
        if (online) pendingAck = true;
        else Send(0x00);
    }

    /// <summary>Called each frame by the plugin: the bytes the unit sends over the air meanwhile.</summary>
    internal byte[] Tick(float deltaTime)
    {
        sinceLastFrame += deltaTime;
        if (isOn && online && sinceLastFrame >= 0.1f)
        {
            sinceLastFrame = 0;
            var frame = new List<byte> { 0x06 };
            if (mode == 1)
                frame.AddRange(bandLevels.SelectMany(level => new[] { (byte)(level >> 8), (byte)level }));
            else if (mode == 4)
                frame.AddRange(Enumerable.Range(0, 1024).Select(i => (byte)(128 + 100 * Math.Sin(i * Math.PI / 32))));
            else
                frame.AddRange(BitConverter.GetBytes(voltageReading).Reverse().Concat(new[] { (byte)(polarity ? 1 : 0), signalHealth }));
            frame.AddRange(new[] { battery, outputLevel, oscillator, (byte)(pendingAck ? 1 : 0) });
            pendingAck = false;
            Send(frame.ToArray());
        }
        var bytes = isOn ? tx.ToArray() : new byte[0];
        tx.Clear();
        return bytes;
    }

    void Send(params byte[] payload)
    {
        byte checksum = (byte)(payload.Sum(b => b) / payload.Length);
        tx.Add(StartByte);
        foreach (byte b in payload.Append(checksum))
        {
            if (b == StartByte || b == EndByte || b == EscByte) tx.Add(EscByte);
            tx.Add(b);
        }
        tx.Add(EndByte);
    }
}
