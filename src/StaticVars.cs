/*
 * Gathers the constants, enums and tables shared across the app. These cover speed-of-sound unit
 * conversions, input, mode and view enums whose ordinals serve as array indices and protocol
 * bytes, gain and level ranges, RTA band frequencies, and the command bytes exchanged with the
 * hardware.
 */
using UnityEngine;
using System.Collections.Generic;

public class StaticVars {
	const float cMetersPerFeet = 0.3048f;
	const float cInchesPerFeet = 12;
	const float cMetersPerInches = 0.0254f;
	const float cSpeedOfSound_feet_sec = 1127;
	/// <summary>
	/// The metric speed is the imperial one converted: 1127 ft/s × 0.3048 = 343.5096 m/s.
	/// </summary>
	const float cSpeedOfSound_meter_sec = 343.50960625000003f;
	const float cSpeedOfSound_feet_mS = cSpeedOfSound_feet_sec / 1000;
	/// <summary>
	/// 1127 × 12 / 1000 gives 13.524 inches per millisecond.
	/// </summary>
	const float cSpeedOfSound_inches_mS = cSpeedOfSound_feet_sec * cInchesPerFeet / 1000;
	const float cSpeedOfSound_meter_mS = cSpeedOfSound_meter_sec / 1000;
	/// <summary>
	/// Divides m/s by 10, because m/s ÷ 1000 × 100 gives centimetres per millisecond: about 34.35.
	/// </summary>
	const float cSpeedOfSound_centimeter_mS = cSpeedOfSound_meter_sec / 10;
	/// <summary>
	/// The mS_ constants are reciprocals, time per distance: 1000 / 1127 ≈ 0.887 ms per foot.
	/// </summary>
	const float cSpeedOfSound_mS_feet = 1000 / cSpeedOfSound_feet_sec;
	const float cSpeedOfSound_mS_inches = 1000 / (cSpeedOfSound_feet_sec * cInchesPerFeet);
	const float cSpeedOfSound_mS_meter = 1000 / cSpeedOfSound_meter_sec;
	/// <summary>
	/// 10 / 343.51 ≈ 0.0291 ms per centimetre.
	/// </summary>
	const float cSpeedOfSound_mS_centimeter = 10 / cSpeedOfSound_meter_sec;
	/// <summary>
	/// Each maxNum member equals the count of members before it and sizes per-value arrays: 4 for
	/// Input, 5 for Mode.
	/// </summary>
	public enum Input {
		mic,
		balLine,
		unbalLine,
		speaker,
		maxNumInputs
	};
	/// <summary>
	/// These ordinals are sent to the hardware as the device-mode byte, so their order matters.
	/// </summary>
	public enum Mode {
		voltageMeter,
		RTA,
		SPLMeter,
		polarity,
		oscilloscope,
		maxNumModes
	};
	/// <summary>
	/// None shifts these ordinals by one against Mode, so views map to modes case by case rather
	/// than by cast.
	/// </summary>
	public enum ActiveView {
		None,
		voltageMeter,
		RTAMeter,
		SPLMeter,
		polarityChecker,
		oscilloscope
	};
	public static float updateTimeout = 0.5f;//seconds

	public const byte cMaxCommRetries = 5;
	public const float cMinMicGain = 0f;
	public const float cMaxMicGain = 60f;
	public const float cMinLineGain = -60f;
	public const float cMaxLineGain = 0f;
	public const float cMinOutputLevel = -48;
	public const float cMaxOutputLevel = 0;
	/// <summary>
	/// Equals cMaxOutputLevel − cMinOutputLevel: 0 − (−48).
	/// </summary>
	public const float cOutputLevelRange = 48;

	//Colors for Bar Graphs
	public static Color UI_GRAY = new Color(0.4f, 0.4f, 0.4f, 1);
	public static Color UI_DARK_GRAY = new Color(0.25f, 0.25f, 0.25f, 1);
	public static Color UI_DARK = new Color(0.133f, 0.133f, 0.133f, 1);
	public static Color UI_BLUE = new Color(0.333f, 0.349f, 0.667f, 1);
	public static Color UI_DARK_GREEN = new Color(0, 0.75f, 0, 1);

	//RTA
	public const int cMaxNumRTAMemories = 8;
	/// <summary>
	/// 120 bands, four per frequency in ISOBands.
	/// </summary>
	public const int cMaxNumRTABands = 120;
	public const int cRTA_NUM_OF_BANDS = cMaxNumRTABands;
	/// <summary>
	/// 30 frequencies from 25 to 20000, each followed by three zero slots, so every band index
	/// divisible by four holds a frequency; index 64 is 1000.
	/// </summary>
	public static double[] ISOBands = {
		25,0,0,0,
		31.5,0,0,0,
		40,0,0,0,
		50,0,0,0,
		63,0,0,0,
		80,0,0,0,
		100,0,0,0,
		125,0,0,0,
		160,0,0,0,
		200,0,0,0,
		250,0,0,0,
		315,0,0,0,
		400,0,0,0,
		500,0,0,0,
		630,0,0,0,
		800,0,0,0,
		1000,0,0,0,
		1250,0,0,0,
		1600,0,0,0,
		2000,0,0,0,
		2500,0,0,0,
		3150,0,0,0,
		4000,0,0,0,
		5000,0,0,0,
		6300,0,0,0,
		8000,0,0,0,
		10000,0,0,0,
		12500,0,0,0,
		16000,0,0,0,
		20000,0,0,0
	};

	//Oscilloscope
	public const int cMaxNumScopePoints = 1024;
	public const int cOSC_DATA_SIZE = cMaxNumScopePoints;

	//Oscillator
	public const float cOscillatorMaxFreq = 20000f;
	public const float cOscillatorMinFreq = 25f;

	public enum OscillatorStates {
		None,
		SineTone,
		PinkNoise,
		SquareWave
	};

	//SPL Meter
	public enum SPLMics {
		/// <summary>
		/// Other is 0 and the named mics follow from 1, so maxNumSPLMics is 5.
		/// </summary>
		Other = 0,
		CM_10 = 1, 
		CM_20, 
		CM_145, 
		C_550H, 
		maxNumSPLMics
	};

	public const double cSPLMeterScale = 262657.07;

	//Commands
	public const byte CMD_APP_RESET_CONNECTION = 0x00;
	public const byte CMD_APP_DESKTOP_APP_IS_ONLINE = 0x01;
	public const byte CMD_APP_MOBILE_APP_IS_ONLINE = 0x02;
	public const byte CMD_APP_SET_LINE_INPUT_GAIN = 0x03;
	public const byte CMD_APP_SET_OSCILLATOR_FREQ = 0x04;
	public const byte CMD_APP_SET_MIC_GAIN = 0x05;
	public const byte CMD_APP_SET_PHANTOM_STATE = 0x06;
	public const byte CMD_APP_SET_RTA_SCALE = 0x07;
	public const byte CMD_APP_SET_INPUT_MONITOR_STATE = 0x08;
	public const byte CMD_APP_SET_DEVICE_MODE = 0x09;
	public const byte CMD_APP_SET_RTA_RMS_TC = 0x0A;
	public const byte CMD_APP_SET_OSC_STATE = 0x0B;
	public const byte CMD_APP_SET_OUTPUT_LEVEL = 0x0C;
	public const byte CMD_APP_SET_OUTPUT_MUTE = 0x0D;
	public const byte CMD_APP_SET_SPL_METER_SPEED = 0x0E;
	public const byte CMD_APP_SET_POLARITY_METER_STATE = 0x0F;
	public const byte CMD_APP_SELECT_INPUT = 0x10;
	public const byte CMD_APP_SET_OSC_TIME_BASE = 0x11;
	public const byte CMD_APP_SET_SCOPE_VERTICAL_SCALE = 0x12;
	public const byte CMD_APP_SET_VOLTAGE_METER_CALIBRATION = 0x13;
	public const byte CMD_APP_RESET_HW_SETTINGS = 0x14;
	public const byte CMD_APP_SET_SPL_MIC_CALIBRATION = 0x15;
	public const byte CMD_APP_UPDATE_FIRMWARE = 0x1F;
	public const byte CMD_APP_SEND_RTA_MEMORY = 0x20;
	public const byte CMD_APP_CLEAR_RTA_MEMORY = 0x21;

	/// <summary>
	/// These start at 0x80, above every CMD_APP value.
	/// </summary>
	public const byte RESP_APP_HW_IS_ALIVE = 0x80;
	public const byte GET_APP_FIRMWARE_BUILD_DATE = 0x81;
	public const byte GET_APP_FIRMWARE_VERSION = 0x82;
	public const byte GET_APP_DEVICE_DATA = 0x83;
	public const byte GET_APP_RECALL_RTA_MEMORY = 0x84;

	/// <summary>
	/// The CMD_MCU values reuse 0x00 to 0x07, overlapping CMD_APP codes, so a byte's meaning
	/// depends on which set it is read against.
	/// </summary>
	public const byte CMD_MCU_RECEIVED_SUCCESS = 0x00;
	public const byte CMD_MCU_SEND_FIRMWARE_VERSION = 0x01;
	public const byte CMD_MCU_SEND_ONE_BYTE = 0x03;
	public const byte CMD_MCU_DEVICE_DATA = 0x05;
	public const byte CMD_MCU_REAL_TIME_DATA = 0x06;
	public const byte CMD_MCU_SEND_RTA_MEMORY = 0x07;

	/// <summary>
	/// ScanCode and Device are mutable statics holding one DM-RTA entry each.
	/// </summary>
	public static Dictionary <string, char> ScanCode = new Dictionary<string, char> {
		{"DM-RTA", (char)0x46}
	};

	public static List<string> Device = new List<string> {
		{"DM-RTA"}
	};

}
