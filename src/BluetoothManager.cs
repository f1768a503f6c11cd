/*
 * Runs the Bluetooth LE link to the unit through BluetoothLEHardwareInterface. A small timed state
 * machine (scan, connect, subscribe, unsubscribe, disconnect) is driven from Update: SetState
 * schedules one step after a delay, and steps or plugin callbacks schedule the next. Outgoing
 * payloads are framed with start and end bytes, escape bytes and an average checksum, queued in
 * dataToTransmit and written in 20-byte pieces. Incoming notifications are unframed byte by byte
 * in processRxData, and each frame whose checksum matches is handed to CommManager.processCmd. The
 * receive state is static and kept between calls, so one frame may arrive split over several
 * notifications.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BluetoothManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; callers in other components must not use it before this component has woken.
    /// </summary>
    public static BluetoothManager instance => _instance;

    public string DeviceName;
    public string ServiceUUID;
    public string SubscribeCharacteristic;
    public string WriteCharacteristic;
    
    /// <summary>
    /// Filled by the scan callback and cleared when each new scan starts; the device list popup
    /// reads this same list object.
    /// </summary>
    private List<string> _devicesAddresses = new List<string>();
    /// <summary>
    /// Chosen by connectToPeripheral and used by every later step; Reset sets it back to null once
    /// a disconnect completes.
    /// </summary>
    private static string _deviceAddress;


    private static bool _isConnected = false;
    private static bool _rxInProgress = false;
    /// <summary>
    /// True while the next byte must be stored as data even if it equals a control byte.
    /// </summary>
    private static bool _previousWasESC = false;
    private static bool _rxSuccessful = false;
    private static int _rxDataIndex = 0;
    /// <summary>
    /// Number of bytes stored for the current frame, checksum byte included; -1 until the first
    /// start byte is seen.
    /// </summary>
    private static int _rxDataLength = -1;
    private static List<byte> _rxBluetooth;
    /// <summary>
    /// Framed bytes waiting to go out: appended by sendDataToHardware, drained by Update.
    /// </summary>
    private List<byte> dataToTransmit = new List<byte>();
    private static States _state = States.None;
    /// <summary>
    /// Seconds left before _state runs; counted down in Update.
    /// </summary>
    private static float _timeout = 0f;

    enum commEscapeChars
    {
        startByte = 0x12,
        endByte = 0x13,
        escByte = 0x7D,
    };

    enum States
    {
        None,
        Scan,
        ScanRSSI,
        Connect,
        Subscribe,
        Unsubscribe,
        Disconnect,
    }

    // Use this for initialization
    void Awake () {
        _instance = this;
    }

    /// <summary>
    /// Also replaces the receive buffer, so it must run before any notification arrives, since
    /// processRxData adds to _rxBluetooth.
    /// </summary>
    static void Reset()
    {
        _isConnected = false;
        _deviceAddress = null;
        _rxBluetooth = new List<byte>();
        _rxInProgress = false;
        _previousWasESC = false;
        _rxSuccessful = false;
        _rxDataIndex = 0;
        _rxDataLength = -1;
    }

    /// <summary>
    /// Only one step can be pending: a new call replaces any step still waiting.
    /// </summary>
    static void SetState(States newState, float timeout)
    {
        _state = newState;
        _timeout = timeout;
    }

    public void StartProcess()
    {
        Reset();
        BluetoothLEHardwareInterface.Initialize(true, false, () =>
        {
            // The scan starts 0.1 s after the plugin reports it is ready; on an error only a log
            // line is written and no step is scheduled.
            SetState(States.Scan, 0.1f);
        }, (error) =>
        {
            Debug.Log("Bluetooth manager >> Error: " + error);
        });
    }

    void Start()
    {
        StartProcess();
    }

    // Update is called once per frame
    void Update()
    {
        // A state runs once, when its timeout has run out.
        if (_state != States.None)
        {
            _timeout -= Time.deltaTime;
            if (_timeout <= 0f)
            {
                // _state is cleared before runState, so a step that runState schedules
                // (Unsubscribe scheduling Disconnect) is not wiped out.
                States state = _state;
                _state = States.None;
                runState(state);
            }
        }

        // Pending frames go out in pieces of at most 20 bytes, the size of one write.
        while (dataToTransmit.Count > 0)
        {
            // Every pending piece goes out in the same Update call, oldest first; a 45-byte
            // backlog becomes writes of 20, 20 and 5 bytes.
            int length = Math.Min(20, dataToTransmit.Count);
            byte[] piece = dataToTransmit.GetRange(0, length).ToArray();
            dataToTransmit.RemoveRange(0, length);
            BluetoothLEHardwareInterface.WriteCharacteristic(_deviceAddress, ServiceUUID, WriteCharacteristic, piece, length, true, null);
        }
    }

    void runState(States state)
    {
        switch (state)
        {
            case States.Scan:
                _devicesAddresses.Clear();
                // No service filter is passed: units are kept by name match only, and an address
                // already in the list is not added twice.
                BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(null, (address, name) =>
                {
                    if (name == DeviceName && !_devicesAddresses.Contains(address))
                        _devicesAddresses.Add(address);
                });
                break;

            case States.Connect:
                // Subscribe is scheduled only when the discovered characteristic matches both the
                // configured service and the subscribe characteristic; other discoveries are
                // ignored.
                BluetoothLEHardwareInterface.ConnectToPeripheral(_deviceAddress, null, null, (address, serviceUUID, characteristicUUID) =>
                {
                    if (IsEqual(serviceUUID, ServiceUUID) && IsEqual(characteristicUUID, SubscribeCharacteristic))
                        SetState(States.Subscribe, 0.1f);
                });
                break;

            case States.Subscribe:
                BluetoothLEHardwareInterface.SubscribeCharacteristicWithDeviceAddress(_deviceAddress, ServiceUUID, SubscribeCharacteristic, null, (address, characteristic, bytes) =>
                {
                    processRxData(bytes);
                });
                // The link counts as connected as soon as the subscription is requested, before
                // any data has arrived.
                _isConnected = true;
                // CommManager resets the unit until it answers alive.
                CommManager.currentState = CommManager.States.WaitingForHWAlive;
                break;

            case States.Unsubscribe:
                BluetoothLEHardwareInterface.UnSubscribeCharacteristic(_deviceAddress, ServiceUUID, SubscribeCharacteristic, null);
                SetState(States.Disconnect, 0.1f);
                break;

            case States.Disconnect:
                BluetoothLEHardwareInterface.DisconnectPeripheral(_deviceAddress, (address) =>
                {
                    // Once the unit reports the disconnect, the receive state is reset and a new
                    // scan follows 0.5 s later, but only while CommManager.mustReconnectHardware
                    // is true.
                    Reset();
                    if (CommManager.mustReconnectHardware)
                        SetState(States.Scan, 0.5f);
                });
                break;
        }
    }

    /// <summary>
    /// Addresses of the units found by the last scan.
    /// </summary>
    public List<string> devicesAddresses()
    {
        return _devicesAddresses;
    }

    public bool isConnected()
    {
        return _isConnected;
    }

    #region Private functions

    static BluetoothManager _instance = null;

    /// <summary>
    /// Pads a short 16-bit UUID into the full 128-bit Bluetooth base UUID form, so "abcd" becomes
    /// "0000abcd-0000-1000-8000-00805f9b34fb".
    /// </summary>
    string FullUUID(string uuid)
    {
        return "0000" + uuid + "-0000-1000-8000-00805f9b34fb";
    }

    /// <summary>
    /// Either side may be in short or full form; after expansion they are compared ignoring case
    /// through ToUpper.
    /// </summary>
    bool IsEqual(string uuid1, string uuid2)
    {
        if (uuid1.Length == 4)
            uuid1 = FullUUID(uuid1);
        if (uuid2.Length == 4)
            uuid2 = FullUUID(uuid2);

        return (uuid1.ToUpper().CompareTo(uuid2.ToUpper()) == 0);
    }
    #endregion

    /// <summary>
    /// Bytes outside a frame are dropped until a start byte arrives. Inside a frame an escape byte
    /// marks the next byte as literal data, an end byte closes the frame, and any other byte is
    /// stored.
    /// </summary>
    void processRxData(byte[] bytesToRead)
    {
        foreach (var byteToRead in bytesToRead)
        {
            if (_rxInProgress && !_previousWasESC)
            {
                if (byteToRead == (byte)commEscapeChars.escByte)
                {
                    _previousWasESC = true;
                }
                else if (byteToRead == (byte)commEscapeChars.endByte)
                {
                    _rxInProgress = false;
                    _rxSuccessful = true;
                }
                else
                {
                    _rxBluetooth.Add(byteToRead);
                    _rxDataIndex++;
                    _rxDataLength++;
                    _previousWasESC = false;
                }
            }
            else if (_rxInProgress && _previousWasESC)
            {
                _rxBluetooth.Add(byteToRead);
                _rxDataIndex++;
                _rxDataLength++;
                _previousWasESC = false;
            }
            else if (!_rxInProgress && (byteToRead == (byte)commEscapeChars.startByte))
            {
                _rxInProgress = true;
                _previousWasESC = false;
                _rxDataIndex = 0;
                _rxDataLength = 0;
                _rxBluetooth.Clear();
            }

            // Do the checksum here, as each frame ends, so a frame that follows in the
            // same buffer cannot clear it before it is dispatched:
            if (_rxSuccessful)
            {
                int i = 0;
                int checksum = 0;
                // The last stored byte is the checksum, so only the bytes before it are summed and
                // averaged with integer division. For the stored bytes 10, 20, 15 the sum of 10
                // and 20 is 30, 30 / 2 = 15, which matches the last byte, so the frame is
                // dispatched.
                for (i = 0; i < _rxDataLength-1; i++)
                {
                    checksum += _rxBluetooth[i];
                }

                // A frame holding one byte or none has no data besides the checksum and is
                // rejected as a wrong checksum.
                if (_rxDataLength > 1)
                {
                    checksum /= (_rxDataLength - 1);
                }
                else
                {
                    checksum = 0;
                }

                if ( (_rxDataLength > 1) && (checksum == _rxBluetooth[_rxDataLength - 1]) )
                {
                    CommManager.processCmd(_rxDataLength, _rxBluetooth);
                }
                else
                {
                    Debug.Log("Bluetooth manager >> Wrong checksum.");
                }
                // Cleared so the same frame is not dispatched again.
                _rxSuccessful = false;
            }
        }
    }

    /// <summary>
    /// data must hold at least one byte, since the checksum divides by its length. The frame is:
    /// start byte, escaped data, escaped checksum, end byte; for data 10, 20 that is start, 10, 20,
    /// 15, end.
    /// </summary>
    public void sendDataToHardware(byte[] data)
    {
        int checksum = 0;
        dataToTransmit.Add((byte)commEscapeChars.startByte);
        foreach (byte dataByte in data)
        {
            addEscaped(dataByte);
            checksum += dataByte;
        }
        // The checksum is the average of the data bytes, as processRxData checks it.
        addEscaped((byte)(checksum / data.Length));
        dataToTransmit.Add((byte)commEscapeChars.endByte);
    }

    /// <summary>
    /// A byte equal to any of the three control bytes is sent behind an escape byte, so a data byte
    /// equal to escByte goes out as escByte twice.
    /// </summary>
    void addEscaped(byte dataByte)
    {
        if (dataByte == (byte)commEscapeChars.startByte || dataByte == (byte)commEscapeChars.endByte || dataByte == (byte)commEscapeChars.escByte)
            dataToTransmit.Add((byte)commEscapeChars.escByte);
        dataToTransmit.Add(dataByte);
    }

    /// <summary>
    /// Zeroes the RTA band values, then schedules unsubscribe and, through it, the disconnect.
    /// </summary>
    public void closeHWConnection()
    {
        int i = 0;
        for(i=0;i< StaticVars.cRTA_NUM_OF_BANDS;i++)
        {
            Persister.instance.rtaData[i] = 0;
        }

        // The address is cleared by Reset once the disconnect has reached the unit.
        SetState(States.Unsubscribe, 0.1f);

        // Cleared at once, so CommManager stops accepting real-time data before the unsubscribe
        // step even runs.
        _isConnected = false;
    }

    /// <summary>
    /// index must lie within the current scan list. Scanning stops and the connect runs 0.5 s
    /// later.
    /// </summary>
    public void connectToPeripheral(int index)
    {
        BluetoothLEHardwareInterface.StopScan();
        _deviceAddress = _devicesAddresses[index];
        SetState(States.Connect, 0.5f);
    }
    #region Public functions

    public void mustReconnectBluetoothInterface(bool state)
    {
        CommManager.mustReconnectHardware = state;
    }

    /// <summary>
    /// Cancels any pending step; nothing runs again until another SetState call.
    /// </summary>
    public void restartStateMachine()
    {
        SetState(States.None, 0);
    }

    #endregion
}
