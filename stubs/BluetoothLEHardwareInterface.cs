// Stand-in for the Bluetooth LE plugin's static class BluetoothLEHardwareInterface, which cannot run
// here: only the members that BluetoothManager calls. Its one peripheral is the stand-in unit
// (AnalyserUnit). Callbacks and notifications come during frames, from a receiver object the plugin
// adds to the scene, notifications at most 20 bytes each, as over the air.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class BluetoothLEHardwareInterface
{
    /// <summary>The unit in radio range; it outlasts the app's runs, as a device would.</summary>
    public static AnalyserUnit peripheral = new AnalyserUnit();
    public static bool isScanning { get; private set; }

    static readonly Queue<Action> callbacks = new Queue<Action>();
    static Action<string, string> scanAction;
    static Action<string, string, byte[]> notifyAction;
    static bool reported;

    public static void Initialize(bool asCentral, bool asPeripheral, Action action, Action<string> errorAction)
    {
        callbacks.Clear();
        isScanning = false;
        notifyAction = null;
        new GameObject("BluetoothLEReceiver").AddComponent<Receiver>();
        callbacks.Enqueue(action);
    }

    public static void ScanForPeripheralsWithServices(string[] serviceUUIDs, Action<string, string> action)
    {
        scanAction = action;
        isScanning = true;
        reported = false;
    }

    public static void StopScan()
    {
        isScanning = false;
    }

    public static void ConnectToPeripheral(string name, Action<string> connectAction, Action<string, string> serviceAction, Action<string, string, string> characteristicAction, Action<string> disconnectAction = null)
    {
        var unit = peripheral;
        if (name != unit.address || !unit.isOn) return;
        callbacks.Enqueue(() =>
        {
            connectAction?.Invoke(name);
            serviceAction?.Invoke(name, unit.serviceUUID);
            characteristicAction?.Invoke(name, unit.serviceUUID, unit.characteristicUUID);
        });
    }

    public static void SubscribeCharacteristicWithDeviceAddress(string name, string service, string characteristic, Action<string, string> notificationAction, Action<string, string, byte[]> action)
    {
        if (name == peripheral.address) notifyAction = action;
    }

    public static void UnSubscribeCharacteristic(string name, string service, string characteristic, Action<string> action)
    {
        if (name == peripheral.address) notifyAction = null;
        callbacks.Enqueue(() => action?.Invoke(characteristic));
    }

    public static void DisconnectPeripheral(string name, Action<string> action)
    {
        if (name == peripheral.address) peripheral.Disconnected();
        callbacks.Enqueue(() => action?.Invoke(name));
    }

    public static void WriteCharacteristic(string name, string service, string characteristic, byte[] data, int length, bool withResponse, Action<string> action)
    {
        if (name == peripheral.address && notifyAction != null) peripheral.Receive(data.Take(length).ToArray());
        if (action != null) callbacks.Enqueue(() => action(characteristic));
    }

    /// <summary>The plugin's receiver: delivers what the radio brought since the last frame.</summary>
    class Receiver : MonoBehaviour
    {
        void Update()
        {
            var unit = peripheral;
            while (callbacks.Count > 0) callbacks.Dequeue()?.Invoke();
            if (isScanning && unit.isOn && !reported)
            {
                reported = true;
                scanAction?.Invoke(unit.address, unit.name);
            }
            else if (!unit.isOn)
            {
                reported = false;
            }
            byte[] outgoing = unit.Tick(Time.deltaTime);
            for (int i = 0; i < outgoing.Length && notifyAction != null; i += 20)
                notifyAction(unit.address, unit.characteristicUUID, outgoing.Skip(i).Take(20).ToArray());
        }
    }
}
