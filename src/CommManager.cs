/*
 * Runs the application protocol with the unit on top of BluetoothManager. Once BluetoothManager
 * subscribes and sets WaitingForHWAlive, Update walks a startup sequence: it resends a reset until
 * the unit answers alive, then asks for calibration data, then for the firmware version (checked
 * against local binaries), then recalls six RTA memories and announces that the app is online. It
 * then stays in CheckCommTimeout, watching the link timeout, resending unanswered commands and
 * sending queued ones. BluetoothManager calls processCmd for each verified frame; processCmd fills
 * Persister and moves currentState on. The send overloads, processCmd and Update coordinate
 * through static flags: Persister.instance.txInProgress, cmdReceivedSuccessfully and
 * waitingForReplyFromHW.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using UnityEngine;
using UnityEngine.SceneManagement;

public class CommManager : MonoBehaviour
{
	/// <summary>
	/// Listed in the order the startup sequence normally visits them; the waiting states are left
	/// only from processCmd or a timeout.
	/// </summary>
	public enum States
	{
		InitialState = 0,
		WaitingForHWAlive,
        RequestAppData,
        WaitingForAppData,
		GetFirmwareVersion,
		WaitingForFirmwareVersion,
		SendAppIsOnline,
		CheckCommTimeout,
		recallsMemories,
        WaitingForRecallsMemories
    }

	/// <summary>
	/// Payload of the last one-byte reply; WaitingForHWAlive compares it and sets it back to 0.
	/// </summary>
	[HideInInspector]
	public static byte rxOneByte = 0;
	[HideInInspector]
    public static byte[] rxTwoBytes = new byte[2];
	[HideInInspector]
	public static States currentState = States.InitialState;
	[HideInInspector]
	public static bool hardwareWentOffline = false;
	[HideInInspector]
    public static float commMainTimeout = 0;
	[HideInInspector]
    public static float sendingCmdTimeout = 0;
	[HideInInspector]
    public static float updateInProgressTimeout = 0;
	/// <summary>
	/// Set false by each send and true by processCmd when a reply or acknowledgement arrives;
	/// CheckCommTimeout resends while it stays false.
	/// </summary>
	[HideInInspector]
	public static bool cmdReceivedSuccessfully;
	/// <summary>
	/// The last payload handed to BluetoothManager, sent again on a timeout.
	/// </summary>
	[HideInInspector]
	public static byte[] dataToResend;

	public static int siteFileLoadedProgress = -1;
	public static bool firmwareUpgradeMode = false;
	public static bool waitingForReplyFromHW = false;
	public static bool mustCheckCommTimeOut = false;
    /// <summary>
    /// Read by BluetoothManager after a disconnect to decide whether to scan again.
    /// </summary>
    public static bool mustReconnectHardware = true;

    private float _waitingForHWAliveTimeout;
    /// <summary>
    /// Seconds since the last send, advanced every frame; waited commands need more than 0.8 s and
    /// other commands more than 0.025 s.
    /// </summary>
    private static float _lastTimeCmdWasSent = 0;
    /// <summary>
    /// Countdown shared by the two memory-recall states; 0.5 s before the first request.
    /// </summary>
    private static float _memoryRecallTimeout = 0.5f;
    private static byte _commRetries = 0;
    private static bool _hardwareJustConnected = true;
    /// <summary>
    /// Count of entries in _queuedCmds; slot 0 holds the oldest, which is sent next.
    /// </summary>
    private static byte _queuedCommandsIdx = 0;
    private static byte[][] _queuedCmds = new byte[cMaxNumQueuedCmds][];
	/// <summary>
	/// Time.time of the last battery update; together with mustUpdateBatteryLevel it limits updates
	/// to one a minute unless forced.
	/// </summary>
	private static float timeoutUpdateBattery = 0;
	private static bool mustUpdateBatteryLevel = true;
    /// <summary>
    /// Number of the next RTA memory to request; it already points past a request that is awaiting
    /// its reply.
    /// </summary>
    private static byte mIdx = 0;
    private static byte _inChNameIdx;
    private static byte _outChNameIdx;
    private static byte _memoryNameIdx;
    const byte cMaxNumQueuedCmds = 20;


    public MessageBox messageBoxPrefab;

    MessageBox hardwareDetectedMessage;
    static MessageBox genericMessageBox;

    // Use this for initialization
    void Start () 
	{
		// Both boxes are created under the root canvas. genericMessageBox is static so that the
		// static checkFirmwareVersion can show it, which needs Start to have run first.
		hardwareDetectedMessage = Instantiate(messageBoxPrefab);
		hardwareDetectedMessage.gameObject.transform.SetParent(transform.root, false);
		hardwareDetectedMessage.setLeftBtnDelegate(OKBtnHardwareDetectedMsg);

        genericMessageBox = Instantiate(messageBoxPrefab);
        genericMessageBox.gameObject.transform.SetParent(transform.root, false);
	}

	// Update is called once per frame
	void Update () 
	{
        _lastTimeCmdWasSent += Time.deltaTime;

        // The state machine does nothing until BluetoothManager has woken.
        if (BluetoothManager.instance != null)
        {
            switch (currentState)
            {
                case States.InitialState:
                    {
						// Keeps the alive-wait timer at zero, so the next WaitingForHWAlive starts
						// a fresh 0.5 s wait.
						_waitingForHWAliveTimeout = 0;
                    }
                    break;

                case States.WaitingForHWAlive:
                    {
                        if (rxOneByte == StaticVars.RESP_APP_HW_IS_ALIVE)
						{
							Persister.instance.hardwareIsAlive = true;
							currentState = States.RequestAppData;
							rxOneByte = 0;
                            _hardwareJustConnected = true;
						}
						else
						{
							// A reset goes out every 0.5 s until the alive byte arrives.
							// txInProgress is cleared first because the one-argument send refuses
							// while a transmission is flagged.
							_waitingForHWAliveTimeout += Time.deltaTime;
							if (_waitingForHWAliveTimeout > 0.5f) 
							{
								Debug.Log ("Response not received! Re-sending RESET command...");
								Persister.instance.txInProgress = false;
								sendResetHardwareCmd ();
								_waitingForHWAliveTimeout = 0;
							}
						}
                    }
                    break;
                
                case States.RequestAppData:
                    {
                        Debug.Log("States.RequestAppData");
                        // The request goes through the one-argument send, which does not need
                        // hardwareIsAlive, queue or wait gating.
                        getDeviceDataFromHW();
                        currentState = States.WaitingForAppData;
                    }
                    break;

                // Left only from processCmd, when calibration data arrives.
                case States.WaitingForAppData:
                    {
                        Debug.Log("States.WaitingForAppData");

                    }
                    break;

                case States.GetFirmwareVersion:
                    {
                        Debug.Log("States.GetFirmwareVersion");
                        getFirmwareVersionFromHW();
                        currentState = States.WaitingForFirmwareVersion;
                        // Memory recall that follows the firmware check starts at memory 0.
                        mIdx = 0;
                    }
                    break;

                case States.WaitingForFirmwareVersion:
                    {
                        Debug.Log("States.WaitingForFirmwareVersion");

                    }
                    break;

                // Waits _memoryRecallTimeout, then asks for memory mIdx and moves on; the reply
                // handler loops back here while mIdx is below 6, so memories 0 to 5 are fetched.
                case States.recallsMemories:
					// The first request waits 0.5 s, one that follows a reply waits 0.1 s, and a
					// retry after a lost reply waits 1 s.
					if (_memoryRecallTimeout > 0)
					{
						_memoryRecallTimeout -= Time.deltaTime;
						break;
					}
				    Debug.Log("CM- GET_APP_RECALL_RTA_MEMORY - memory: " + mIdx.ToString());
                    sendDataToHardware( new byte[] { StaticVars.GET_APP_RECALL_RTA_MEMORY, mIdx });
                    mIdx++;
					// WaitingForRecallsMemories counts these 3 s down before it asks again.
					_memoryRecallTimeout = 3f;
                    currentState = States.WaitingForRecallsMemories;
                    break;

                // With no reply by then, steps mIdx back one so the same memory is asked for again;
                // the lost request's transmission is over, so it no longer blocks the resend.
                case States.WaitingForRecallsMemories:
					if (_memoryRecallTimeout > 0)
					{
						_memoryRecallTimeout -= Time.deltaTime;
						break;
					}
					Persister.instance.txInProgress = false;
					// A one-second pause before the same memory is requested again.
					_memoryRecallTimeout = 1f;
					mIdx--;
				    currentState = States.recallsMemories;
                    break;

                case States.SendAppIsOnline:
                    {
                        Debug.Log("States.SendAppIsOnline");
						// Forces the battery percentage to update on the next real-time frame
						// instead of waiting for the 60-second interval.
						mustUpdateBatteryLevel = true;
						HeaderPanel.mustUpdateToolsMenu = true;
                        sendAppIsOnlineToHW();
                        // Arms the 15-second link timeout, counted from zero.
                        setCheckCommTimeout(true);
                        currentState = States.CheckCommTimeout;
                    }
                    break;

                case States.CheckCommTimeout:
                    {
                        // _hardwareJustConnected is set when the alive byte arrives, so the online
                        // message is shown once per connection.
                        if (_hardwareJustConnected)
                        {
                            _hardwareJustConnected = false;

                            Persister.instance.txInProgress = false;
							hardwareDetectedMessage.Show(JsonController.GetText(TextID.hardware_online, "Hardware is now online!"), JsonController.GetText(TextID.ok, "OK"), "");
                            HeaderPanel.mustShowHardwareOfflineMessage = true;
                        }

                        // While an update is flagged, retries are held back until
                        // updateInProgressTimeout runs out; then the flag is cleared.
                        if ((updateInProgressTimeout > 0) && (BaseChannelModifier.updateInProgress == true))
                        {
                            updateInProgressTimeout -= Time.deltaTime;
                        }
                        else
                        {
                            BaseChannelModifier.updateInProgress = false;
                        }

                        checkConnectionTimeOut();

                        // A command counts as unanswered while it is in flight, unacknowledged and
                        // awaited. Each second without a reply it is resent, up to cMaxCommRetries
                        // times. With a limit of 3 it is resent about 1, 2 and 3 s apart, and is
                        // dropped on the frame after the third resend.
                        if ((Persister.instance.txInProgress == true) && (!cmdReceivedSuccessfully) && (waitingForReplyFromHW) && (!BaseChannelModifier.updateInProgress))
                        {
                            if ((sendingCmdTimeout > 1) && (_commRetries < StaticVars.cMaxCommRetries))
                            {
                                Debug.Log("COMM TIMEOUT! Resending cmd...");
                                // Cleared so the one-argument send accepts the resend; that send
                                // sets it again.
                                Persister.instance.txInProgress = false;
                                sendDataToHardware(dataToResend);
                                sendingCmdTimeout = 0;
                                _commRetries++;
                            }
                            else if (_commRetries == StaticVars.cMaxCommRetries)
                            {
                                Debug.Log("ERROR!!! >> Cmd was not received!");
                                Persister.instance.txInProgress = false;
                                _commRetries = 0;
                                sendingCmdTimeout = 0;
                                waitingForReplyFromHW = false;
                            }
                            else
                            {
                                sendingCmdTimeout += Time.deltaTime;
                            }
                        }
                        else
                        {
                            // Nothing is pending, so the head of the queue is offered. If 0.8 s
                            // has not passed since the last send, it stays at the head and is
                            // offered again next frame.
                            Persister.instance.txInProgress = false;
                            sendingCmdTimeout = 0;
                            _commRetries = 0;

                            // If there are queued commands, send the next in the list:
                            if (_queuedCommandsIdx > 0)
                            {
                                sendDataToHardware(_queuedCmds[0], true, true);
                            }
                        }
                    }
                    break;

                default:
                    break;
            }
        }
    }

	/// <summary>
	/// Restarts the 15-second count from zero as well as switching the check on or off.
	/// </summary>
	public static void setCheckCommTimeout(bool checkComm)
	{
		commMainTimeout = 0;
		mustCheckCommTimeOut = checkComm;
	}

    /// <summary>
    /// Each real-time frame sets commMainTimeout back to zero. After more than 15 s without one
    /// while the unit is alive, the link is closed once and the check is switched off.
    /// </summary>
    private void checkConnectionTimeOut()
    {
		if (mustCheckCommTimeOut)
		{
			if ((commMainTimeout > 15) && (Persister.instance.hardwareIsAlive))
	        {
	            Debug.Log("Hardware link is now down >> Connection timed out.");
                closeHWConnection();
                mustCheckCommTimeOut = false;
	        }
	        commMainTimeout += Time.deltaTime;
		}
    }
    #region public functions
    #region USB/Bluetooth general methods
    private void OKBtnHardwareDetectedMsg()
    {
        // Nobody cares about this message for now. Do nothing.
    }

    /// <summary>
    /// Goes through the reply-awaiting path, so it may be queued instead of sent at once.
    /// </summary>
    public static void sendAppIsOnlineToHW()
    {
        sendDataToHardware(new byte[] { StaticVars.CMD_APP_MOBILE_APP_IS_ONLINE }, true);
    }

    /// <summary>
    /// _rxData is the frame's stored bytes with the checksum as its last byte and the command id at
    /// index 0; _rxDataLength counts them all.
    /// </summary>
    public static void processCmd(int _rxDataLength, 
                                    List<byte> _rxData)
    {
        if (_rxDataLength > 0)
        {
            byte cmdId = _rxData[0];

            switch (cmdId)
            {
                case StaticVars.CMD_MCU_RECEIVED_SUCCESS:
                    {
                        Debug.Log("CMD_MCU_RECEIVED_SUCCESS");
                        cmdReceivedSuccessfully = true;
                        Persister.instance.txInProgress = false;
                        waitingForReplyFromHW = false;
                    }
                    break;

                // Index 1 holds the single payload byte; the alive reply that WaitingForHWAlive
                // looks for arrives this way.
                case StaticVars.CMD_MCU_SEND_ONE_BYTE:
                    {
                        rxOneByte = _rxData[1];
                        Debug.Log("Received one byte: " + rxOneByte.ToString() + " - Uptime = " + Time.unscaledTime.ToString());
                        cmdReceivedSuccessfully = true;
                        Persister.instance.txInProgress = false;
                        waitingForReplyFromHW = false;
                    }
                    break;

                case StaticVars.CMD_MCU_REAL_TIME_DATA:
                    {
                        // Frames are ignored unless the link is connected and the unit has
                        // answered alive; each accepted frame restarts the link timeout.
                        if ((BluetoothManager.instance.isConnected()) && (Persister.instance.hardwareIsAlive))
                        {
                            commMainTimeout = 0;

                            try
                            {
                                // Layout after the id: a block that depends on the current mode,
                                // then battery, output level, oscillator byte and, when read, an
                                // acknowledgement byte.
                                int counter = 1;
                                int rxCounter = _rxData.Count;

                                if (Persister.instance.currentMode == StaticVars.Mode.RTA)
                                {
                                    if (_rxData.Count > 1024)
                                    {
                                        // This break leaves the whole switch, so the remaining
                                        // fields and the txInProgress reset below are skipped for
                                        // this frame.
                                        break;  // Potential overflow of buffer! Stop processing command!
                                    }

                                    for (int i = 0; i < StaticVars.cRTA_NUM_OF_BANDS; i++)
                                    {
                                        // Each band is two bytes, high byte first: 0x01 then 0x2C
                                        // gives 300.
                                        Persister.instance.rtaData[i] = (ushort)(_rxData[counter++] << 8);
                                        Persister.instance.rtaData[i] |= _rxData[counter++];
                                    }
                                }
                                else if (Persister.instance.currentMode == StaticVars.Mode.oscilloscope)
                                {
                                    // The whole list, id and checksum included, must hold at least
                                    // cOSC_DATA_SIZE bytes; that many bytes are then copied from
                                    // index 1.
                                    if (rxCounter < StaticVars.cOSC_DATA_SIZE)
                                    {
                                        break;  // Stop processing command!
                                    }

                                    for (int i = 0; i < StaticVars.cOSC_DATA_SIZE; i++)
                                    {
                                        Persister.instance.oscData[i] = _rxData[counter++];
                                    }
                                }
                                else if ((Persister.instance.currentMode == StaticVars.Mode.voltageMeter) ||
                                         (Persister.instance.currentMode == StaticVars.Mode.SPLMeter) ||
                                         (Persister.instance.currentMode == StaticVars.Mode.polarity))
                                {
                                    if (_rxData.Count > 1024)
                                    {
                                        break;  // Potential overflow of buffer! Stop processing command!
                                    }

                                    // A 32-bit reading, high byte first, followed by the polarity
                                    // flag and the signal-health byte.
                                    Persister.instance.voltageMeterReading = (uint)_rxData[counter++] << 24;
                                    Persister.instance.voltageMeterReading |= (uint)_rxData[counter++] << 16;
                                    Persister.instance.voltageMeterReading |= (uint)_rxData[counter++] << 8;
                                    Persister.instance.voltageMeterReading |= _rxData[counter++];

                                    Persister.instance.polarityStatus = Convert.ToBoolean(_rxData[counter++]);
                                    Persister.instance.polaritySignalHealth = _rxData[counter++];
                                }

								// Battery byte:
								byte bat = _rxData[counter++];
								// Send battery percentage:
								if ((Time.time - timeoutUpdateBattery > 60) || (mustUpdateBatteryLevel))
								{
									mustUpdateBatteryLevel = false;
									timeoutUpdateBattery = Time.time;
									// The low seven bits are the percentage and the top bit the
									// charging flag: 0xC5 gives 69 % and charging. The percentage
									// changes at most once a minute unless forced, while the
									// charging flag is set on every frame.
									Persister.instance.batteryPercent = (byte)(bat & 0x7F);
								}

								Persister.instance.batteryIsCharging = Convert.ToBoolean(bat & 0x80);
								
								// This is the level of the device, it is always updated by MCU taking into account current tool and MaxQ/MaxP
								Persister.instance.hardwareOutputLevel = _rxData[counter++];

								// This byte contains -> Oscillator freq | Oscillator mode
								byte osc = _rxData[counter++];
								// Low nibble is the frequency index, high nibble the mode: 0x32
								// gives index 2 and mode 3.
								Persister.instance.oscillatorFreqIdx = (byte)(osc & 0x0F);
								Persister.instance.oscillatorMode = (byte)((osc & 0xF0) >> 4);

								// Check if the commands were received successfully:
								if (!cmdReceivedSuccessfully)
								{
									// The acknowledgement byte is read only while a command is
									// still unacknowledged; once it is true, the reply wait ends
									// so queued commands can go out.
									cmdReceivedSuccessfully = Convert.ToBoolean(_rxData[counter++]);
								}
								
								if (cmdReceivedSuccessfully)
								{
									waitingForReplyFromHW = false;                // Important so queued commands can be sent
								}
                            }
                            catch (Exception error)
                            {
                                // A frame shorter than its layout throws while indexing and ends
                                // up here, so the fields read before that point keep their new
                                // values.
                                Debug.Log("Exception caught @ processCmd(): " + error.Message);
                            }

                            Persister.instance.txInProgress = false;
                        }
                    }
                    break;

				case StaticVars.CMD_MCU_SEND_FIRMWARE_VERSION:
					{
						Persister.instance.txInProgress = false;
						waitingForReplyFromHW = false;

						// Skips the id at the front and the checksum at the end; the last
						// character of the text is then dropped before the split. Text with one
						// "/" gives product and version, text without one gives the version only.
						int len = _rxData.Count - 2;
						byte[] incomingData = new byte[len];

						for (int i = 0; i < len; i++)
						{
							incomingData[i] = _rxData[i + 1];
						}

						string s = Encoding.ASCII.GetString(incomingData, 0, len);
						string[] firmwareVersionParts = (s.Remove(s.Length - 1)).Split(new string[] { "/" }, StringSplitOptions.None);

						if (firmwareVersionParts.Length == 1)
						{
							Persister.instance.hardwareFirmwareVersion = firmwareVersionParts[0];
						}
						else if(firmwareVersionParts.Length > 1)
						{
							Persister.instance.hardwareProduct = firmwareVersionParts[0];
							Persister.instance.hardwareFirmwareVersion = firmwareVersionParts[1];
						}
						else
						{
							Debug.LogError("CMD_MCU_SEND_FW_VERSION: wrong format of firmware version received!");
						}

						// When checkFirmwareVersion returns true it has shown the update prompt.
						// InitialState then only idles; the prompt's buttons decide what follows,
						// and "No" leads on to SendAppIsOnline without the memory recall.
						if (checkFirmwareVersion() == false)
						{
                            // No firmware update pending: recall the memories
							currentState = States.recallsMemories;
                        }
						else
						{
							// Firmware update pending ... Restart state machine!
							currentState = States.InitialState;
						}
						cmdReceivedSuccessfully = true;
					}
					break;

                case StaticVars.CMD_MCU_DEVICE_DATA:
                    {
                        Persister.instance.txInProgress = false;
                        waitingForReplyFromHW = false;

                        // Four voltage-meter values and then five SPL values, each 32 bits with
                        // the low byte first (unlike the real-time frame), taken from indices 1 to
                        // 36. The bytes 0x10, 0x27, 0, 0 give 10000.
                        int counter = 1;

						string[] voltageMeterCalibrationNames = { "Mic", "Bal line", "Unbal line", "Speaker" };
						for(int i=0;i<voltageMeterCalibrationNames.Length;i++)
						{
							Persister.voltageMeterCalibrationData[i] = (uint)_rxData[counter+3] << 24;
							Persister.voltageMeterCalibrationData[i] |= (uint)_rxData[counter+2] << 16;
							Persister.voltageMeterCalibrationData[i] |= (uint)_rxData[counter + 1] << 8;
							Persister.voltageMeterCalibrationData[i] |= _rxData[counter];
							Debug.Log(voltageMeterCalibrationNames[i] + " calibration: " + Persister.voltageMeterCalibrationData[i].ToString());
							counter += 4;
						}

						string[] SPLCalibrationNames = { "SPL Other mic", "SPL CM-10 mic", "SPL CM-20 mic", "SPL CM-145 mic", "SPL C-550H mic" };
						for(int i=0;i<SPLCalibrationNames.Length;i++)
						{
							Persister.SPLCalibrationData[i] = (uint)_rxData[counter+3] << 24;
							Persister.SPLCalibrationData[i] |= (uint)_rxData[counter+2] << 16;
							Persister.SPLCalibrationData[i] |= (uint)_rxData[counter + 1] << 8;
							Persister.SPLCalibrationData[i] |= _rxData[counter];
							Debug.Log(SPLCalibrationNames[i] + " calibration: " + Persister.SPLCalibrationData[i].ToString());
							counter += 4;
						}

                        // Ok... Lets do the actual work now:
                        currentState = States.GetFirmwareVersion;

                        cmdReceivedSuccessfully = true;
                    }
                    break;

                case StaticVars.CMD_MCU_SEND_RTA_MEMORY:
                    Debug.Log("CM- CMD_MCU_SEND_RTA_MEMORY\n\r _rxData.Count = " + _rxData.Count.ToString() + "\n\r RTAmemory = " + _rxData[1].ToString() + "\n\r");
                    // Layout: id, memory number, then one byte per band from index 2.
                    byte rtaMemory = _rxData[1];
                    // The frame must hold every band after the id and memory number, since band
                    // data starts at index 2.
                    if (StaticVars.cRTA_NUM_OF_BANDS + 2 > _rxData.Count)
                    {
                        Debug.Log("CM- CMD_RTA_MEMORY Error: Overflow _rxData -> size: " + _rxData.Count.ToString());
                    }
                    else if (Persister.instance == null)
                    {
                        Debug.Log("CM- CMD_RTA_MEMORY Error: Persister.instance == null");
                    }
                    else if (Persister.instance.RecallMemory == null)
                    {
                        Debug.Log("CM- CMD_RTA_MEMORY Error: Persister.instance.RecallMemory == null");
                    }
                    else if ((rtaMemory < 0) || (rtaMemory >= StaticVars.cMaxNumRTAMemories))
                    {
                        Debug.Log("CM- CMD_RTA_MEMORY Error: RTAmemory (" + rtaMemory.ToString() + ") out of range: [0 - " + StaticVars.cMaxNumRTAMemories.ToString() + "] ");
                    }
                    else
                    {
                        // Store the recalled memory:
                        for (int i = 0; i < StaticVars.cRTA_NUM_OF_BANDS; i++)
                        {
                            Persister.instance.RecallMemory[rtaMemory, i] = _rxData[i + 2];
                        }
                    }
					// mIdx was already advanced when the request went out, so the reply to memory
					// 5 leaves it at 6 and ends the recall. This runs even when the data was
					// rejected above, so the recall always moves on.
					if (mIdx < 6)
					{
						currentState = States.recallsMemories;
						_memoryRecallTimeout = 0.1f;
					}
					else
					{
                    	currentState = States.SendAppIsOnline;
					}
                    cmdReceivedSuccessfully = true;
                    Persister.instance.txInProgress = false;
                    break;
            }
        }
    }

    /// <summary>
    /// Sends a command that is never taken from the queue.
    /// </summary>
    public static void sendDataToHardware(byte[] data,
                                            bool mustWaitForReply)
    {
        sendDataToHardware(data, mustWaitForReply, false);
    }

    /// <summary>
    /// Does nothing unless the unit has answered alive. An awaited command is sent when more than
    /// 0.8 s has passed and nothing is in flight; otherwise a new command is queued (at most 20,
    /// later ones are discarded), while the queue head stays where it is. A command that needs no
    /// reply is sent after more than 0.025 s, or else dropped with a log line.
    /// </summary>
    public static void sendDataToHardware(byte[] data, bool mustWaitForReply, bool sendingQueuedCmd)
    {
        if (Persister.instance == null)
        {
            return;
        }

        if (Persister.instance.hardwareIsAlive)
        {
            if (mustWaitForReply)
            {
                cmdReceivedSuccessfully = false;
                waitingForReplyFromHW = true;

                if ((_lastTimeCmdWasSent > 0.8f) && (!Persister.instance.txInProgress))
                {
                    if (sendingQueuedCmd)
                    {
                        Debug.Log("Sending QUEUED command >> Cmd idx: " + data[0].ToString());

                        if (_queuedCommandsIdx > 0)
                        {
                            // A queued command leaves the queue only once it is actually sent;
                            // the rest move up so the oldest goes next.
                            _queuedCommandsIdx--;
                            // With three entries, the count becomes 2 and slots 1 and 2 move to 0
                            // and 1; slot 2 keeps a stale reference that lies past the count.
                            Array.Copy(_queuedCmds, 1, _queuedCmds, 0, _queuedCommandsIdx);
                        }
                    }
                    else
                    {
                        Debug.Log("Sending new command (long wait) >> Cmd idx: " + data[0].ToString());
                    }
                    sendDataToHardware(data);
                    _lastTimeCmdWasSent = 0;
                }
                else
                {
                    if (!sendingQueuedCmd)
                    {
                        Debug.Log("Queueing command! >> Cmd idx: " + data[0].ToString());

                        if (_queuedCommandsIdx < cMaxNumQueuedCmds)
                        {
                            _queuedCmds[_queuedCommandsIdx++] = data;
                        }
                        else
                        {
                            Debug.Log("Max number of queued cmds reached >> Cmd not queued and discarded.");
                        }
                    }
                }
            }
            else
            {
                if (_lastTimeCmdWasSent > 0.025f)
                {
                    Debug.Log("Sending command (short wait) >> Cmd idx: " + data[0].ToString());
                    sendDataToHardware(data);
                    _lastTimeCmdWasSent = 0;
                }
                else
                {
                    Debug.Log("LOST command: " + DateTime.Now.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Allows one transmission in flight: it records the payload for resending, marks it in
    /// progress and hands it to BluetoothManager to frame. It does not check hardwareIsAlive, so
    /// the reset and startup requests sent before the unit answers go through this overload.
    /// </summary>
    public static void sendDataToHardware(byte[] data)
    {
        if (Persister.instance == null)
        {
            return;
        }

        if (!Persister.instance.txInProgress)
        {
            dataToResend = data;
            cmdReceivedSuccessfully = false;
            Persister.instance.txInProgress = true;
            BluetoothManager.instance.sendDataToHardware(data);
        }
        else
        {
            if (Persister.instance.hardwareIsAlive)
            {
                Debug.Log("ERROR!!! >> Trying to send a command when a Tx is already in progress! >> Cmd ID: " + data[0].ToString());
            }
        }
    }

    /// <summary>
    /// Clears the alive flag and the stored replies, starts BluetoothManager's unsubscribe and
    /// disconnect, reports the drop and returns the state machine to its start.
    /// </summary>
    public void closeHWConnection()
    {
        Persister.instance.hardwareIsAlive = false;

        rxOneByte = 0;
        rxTwoBytes[0] = 0;
        rxTwoBytes[1] = 0;

        BluetoothManager.instance.closeHWConnection();
        hardwareWentOffline = true;
        currentState = States.InitialState;
    }

    /// <summary>
    /// Read-and-clear, so each drop is reported to only one caller, once.
    /// </summary>
    public static bool didHardwareGoOffline()
    {
        bool status = hardwareWentOffline;  // copy status
        hardwareWentOffline = false;        // re-arm status
        return status;
    }

    public static void sendResetHardwareCmd()
    {
        sendDataToHardware(new byte[1]{StaticVars.CMD_APP_RESET_CONNECTION});
    }

    private void getFirmwareVersionFromHW()
    {
        sendDataToHardware(new byte[1] { StaticVars.GET_APP_FIRMWARE_VERSION });
    }

    private void getDeviceDataFromHW()
    {
        sendDataToHardware(new byte[1] { StaticVars.GET_APP_DEVICE_DATA });
    }

    /// <summary>
    /// Looks in the data folder for "*.bin" files named "product_..."; the first one for the unit's
    /// product is compared with "RENRITIA-RTA_TIVA_&lt;version&gt;.bin".
    /// </summary>
    private static bool checkFirmwareVersion()
    {
        try 
		{
			string appDir = Application.dataPath;

			Debug.Log("checkFirmwareVersion() >> appDir: " + appDir);
			
			// Only the top level of the data folder is searched.
			string[] files = Directory.GetFiles(appDir, "*.bin");

			bool firmwareFileFound = false;		// Found bin file with the same product
			bool mustUpdateFirmware = false;	// The binary is different from the one in the HW

			foreach (var binaryFullPath in files)
			{
                Debug.Log("checkFirmwareVersion() >> binaryFullPath: " + binaryFullPath);

				// Now on binaryFullPath we have the full path, lets check if it matches the firmware version:
				string[] splittedFileName = binaryFullPath.Split(new string[] { "\\", "/" }, StringSplitOptions.None);
                
				// Get the last line:
				string[] splittedFirmwareVersion = splittedFileName[splittedFileName.Length - 1].Split(new string[] { "_" }, StringSplitOptions.None);

                string localFirmwareProduct = splittedFirmwareVersion[0];

                Debug.Log("checkFirmwareVersion() >> localFirmwareProduct: " + localFirmwareProduct);

                // Construct a string with the HW firmware version to compare against the file name:
                string fullHW_FirmwareVersion = "RENRITIA-RTA_TIVA_" + Persister.instance.hardwareFirmwareVersion + ".bin";
                
                Debug.Log("checkFirmwareVersion() >> fullHW_FirmwareVersion: " + fullHW_FirmwareVersion);

				// Is it the same product?
                if (localFirmwareProduct == Persister.instance.hardwareProduct)
				{
                    firmwareFileFound = true;

                    string localBinaryPath = splittedFileName[splittedFileName.Length - 1];
					
                    if (fullHW_FirmwareVersion != localBinaryPath)
					{
                        Debug.Log("checkFirmwareVersion() >> Found binary: " + localBinaryPath);

                        // It is a another version, perform upgrade...
                        genericMessageBox.setLeftBtnDelegate(updateFirmwareNoMessageBox);
                        genericMessageBox.setRightBtnDelegate(updateFirmwareYesMessageBox);
                        genericMessageBox.Show(JsonController.GetText(TextID.new_firmware_version_ready, "There's a new firmware version ready to be loaded into your processor.\n\nWould you like to continue?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));

                        // Store the new file path in "firmwarePath", in case the user wants to update procceed.
                        FWBinaryManager.firmwarePath = binaryFullPath;
											
						mustUpdateFirmware = true;
					}

					// The first file whose product matches decides the result: true only when its
					// name differs from the expected one and the prompt has been shown.
					return mustUpdateFirmware;
				}
			}

			if (firmwareFileFound == false)
			{
				// Alert! Firmware version not found!
				Debug.Log("checkFirmwareVersion() >> Firmware binary not found!");
			}
		}
		catch (Exception error)
		{
            Debug.Log("Exception @ checkFirmwareVersion(): " + error.Message);
        }
		
		// No matching file, or an exception, means no update and no prompt.
		return false;
    }

	private static void updateFirmwareYesMessageBox()
	{
		// "Yes" passes control to FWBinaryManager, which uses the firmwarePath stored above;
		// currentState stays where it is.
		FWBinaryManager.state = FWBinaryManager.UpdateState.sendUpdateCmd;
	}

	private static void updateFirmwareNoMessageBox()
	{
		// "No" shows a reminder whose OK button resumes the startup at SendAppIsOnline.
		genericMessageBox.setLeftBtnDelegate(updateFirmwareOkMessageBox);
		genericMessageBox.setRightBtnDelegate(null);
		genericMessageBox.Show(JsonController.GetText(TextID.please_update_firmware, "Please update the device firmware as soon as possible!"), JsonController.GetText(TextID.ok, "OK"), "");
	}

	private static void updateFirmwareOkMessageBox()
	{
		currentState = States.SendAppIsOnline;
	}

    #endregion General methods
    #endregion Public functions
}
