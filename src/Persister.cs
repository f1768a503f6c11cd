/*
 * Holds the app's shared state as a single Unity singleton that survives scene loads, so panels
 * elsewhere read and write its public fields through Persister.instance. Awake claims the
 * instance. Start restores a saved flag from PlayerPrefs, allocates the RTA buffer and loads
 * default inputs and calibration. OnApplicationQuit saves that flag back. readXMLFile and
 * writeXMLFile move the RTA recall memories between site files and RecallMemory.
 */
using UnityEngine;
using System;
using System.Xml;
using System.IO;
using UnityEngine.UI;

public class Persister : MonoBehaviour {
	static Persister _instance = null;

	[HideInInspector]
	public StaticVars.Input[] currentInput = new StaticVars.Input[(byte)StaticVars.Mode.maxNumModes];
	[HideInInspector]
	public StaticVars.Mode currentMode;
	[HideInInspector]
	public byte[] oscData = new byte[StaticVars.cMaxNumScopePoints];
	[HideInInspector]
	public string hardwareFirmwareVersion = "";
	[HideInInspector]
	public string hardwareProduct = "";
	[HideInInspector]
	public string siteFileProduct = "";
	[HideInInspector]
	public string currentFileName = "";
	[HideInInspector]
	public bool txInProgress = false;
	[HideInInspector]
	public bool hardwareIsAlive = false;
	[HideInInspector]
	public byte hardwareOutputLevel = 255;
	[HideInInspector]
	public float toneFreqSliderCurrent = 0.6f;
	[HideInInspector]
	public StaticVars.ActiveView currentView = StaticVars.ActiveView.voltageMeter;
	/// <summary>
	/// Starts at maxNumModes, which matches no real mode.
	/// </summary>
	[HideInInspector]
	public StaticVars.Mode prevMode = StaticVars.Mode.maxNumModes;
	[HideInInspector]
	public bool mustSetDefaultValues = false;
	/// <summary>
	/// Stays null until Start allocates its 120 entries.
	/// </summary>
	[HideInInspector]
	public int[] rtaData;
	[HideInInspector]
	static public uint [] voltageMeterCalibrationData = new uint [(byte)StaticVars.Input.maxNumInputs];
	[HideInInspector]
	public uint voltageMeterReading = 0;
	[HideInInspector]
	public bool polarityStatus = false;
	[HideInInspector]
	public byte polaritySignalHealth = 0;
	[HideInInspector]
	public byte batteryPercent = 0;
	[HideInInspector]
	public bool batteryIsCharging = false;
	[HideInInspector]
	public bool sendingLoadedFileToHW = false;
	[HideInInspector]
	public float lineLevel = 1;
	[HideInInspector]
	static public uint [] SPLCalibrationData = new uint [(byte)StaticVars.SPLMics.maxNumSPLMics];
	[HideInInspector]
	public bool currentRefMicIsOther = true;
	[HideInInspector]
	public bool memStoredChange = false;
	[HideInInspector]
	public byte currentTimeBase = 1;
	[HideInInspector]
	public bool isOSCRunning = true;
	[HideInInspector]
	public byte RTAScale = 2;
	/// <summary>
	/// -1 matches no memory index.
	/// </summary>
	[HideInInspector]
	public int currentRecalledMemory = -1;
	[HideInInspector]
	public double[,] RecallMemory = new double[StaticVars.cMaxNumRTAMemories, StaticVars.cMaxNumRTABands];
	[HideInInspector]
	public byte prevOscillatorFreqIdx = 0;
	[HideInInspector]
	public byte oscillatorFreqIdx;
	[HideInInspector]
	public byte oscillatorMode;
	[HideInInspector]
	public float micGain;
	[HideInInspector]
	public bool _48VState = false;
	[HideInInspector]
	public bool InputMonitorState = false;
	[HideInInspector]
	public bool currentGainCheckBoxState = false;
	[HideInInspector]
	public bool muteState = false;
	[HideInInspector]
	public int currentRefMicDropdownIndex;
	[HideInInspector]
	public byte currentSPLSpeed = 0;
	[HideInInspector]
	public bool isHoldEnabled = false;
	[HideInInspector]
	public byte currentVerticalIdx;
	[HideInInspector]
	public byte RTAResponseTime = 0;
	[HideInInspector]
	public byte RTAResolution = 0;
	[HideInInspector]
	public bool updatingRTAbars = false;
	public static Persister instance
	{
		get  { 
			return _instance;
		}
	}

	void Awake ()
	{
		if (_instance == null) {
			_instance = this;
			DontDestroyOnLoad (this.gameObject);
		} else {
			// Destroys only this duplicate component; its GameObject stays.
			Destroy (this);
		}
	}

	void Start ()
	{
		// Start runs after Awake, so instance is already this object here.
		instance.memStoredChange = PlayerPrefs.GetInt("prevMemStoredChange") == 1;
		rtaData = new int[StaticVars.cMaxNumRTABands];
		resetDeviceSettings();
	}//from startup

	void Update ()
	{
	}

	/// <summary>
	/// Static, but it works through instance, so it throws if called before any Persister's Awake
	/// has run.
	/// </summary>
	public static void resetDeviceSettings() {
		instance.currentInput[(byte)StaticVars.Mode.voltageMeter] = StaticVars.Input.unbalLine;
		instance.currentInput[(byte)StaticVars.Mode.SPLMeter] = StaticVars.Input.mic;
		instance.currentInput[(byte)StaticVars.Mode.polarity] = StaticVars.Input.mic;
		instance.currentInput[(byte)StaticVars.Mode.RTA] = StaticVars.Input.unbalLine;
		instance.currentInput[(byte)StaticVars.Mode.oscilloscope] = StaticVars.Input.unbalLine;
		voltageMeterCalibrationData[(byte)StaticVars.Input.balLine] = 460223;
		voltageMeterCalibrationData[(byte)StaticVars.Input.mic] = 312987;
		voltageMeterCalibrationData[(byte)StaticVars.Input.speaker] = 93029;
		voltageMeterCalibrationData[(byte)StaticVars.Input.unbalLine] = 463806;
		SPLCalibrationData[(byte)StaticVars.SPLMics.Other] = 0;
		SPLCalibrationData[(byte)StaticVars.SPLMics.CM_10] = 12451;
		SPLCalibrationData[(byte)StaticVars.SPLMics.CM_20] = 24794;
		SPLCalibrationData[(byte)StaticVars.SPLMics.CM_145] = 1419;
		SPLCalibrationData[(byte)StaticVars.SPLMics.C_550H] = 23046;
	}//from startup

	/// <summary>
	/// Needs Start to have run first, since rtaData is null before then.
	/// </summary>
	public void InitOutputRTAValues() {
		for( byte bandIdx = 0; bandIdx < StaticVars.cMaxNumRTABands; ++bandIdx) {
			instance.rtaData[bandIdx] = 0;
		}
	}

	public void readXMLFile(Stream fileToLoad) {
		XmlDocument xmlDocument = new XmlDocument();
		// With no resolver, external DTDs and entities referenced by the file are not fetched.
		xmlDocument.XmlResolver = null;
		xmlDocument.Load(fileToLoad);
		XmlNodeList productNode = xmlDocument.GetElementsByTagName("Audio_Control_Site_File");
		// Throws if the root element or its product attribute is absent. Any product other than
		// the two below leaves RecallMemory unchanged, though siteFileProduct is still updated.
		siteFileProduct = productNode[0].Attributes["product"].Value;
		if (siteFileProduct == "DM-RTA" || siteFileProduct == "DM Series"){
			// Band elements are taken flat, in document order, across all memories, so band i of
			// memory m is element i + m*120. For example, memory 2 band 5 is element 245. Six
			// memories need 720 band elements.
			XmlNodeList bandList = xmlDocument.GetElementsByTagName("band");
			for (byte memoryNum = 0; memoryNum < 6; memoryNum++) {
				if (siteFileProduct == "DM Series"){
					float bandValue = 0;
					float endBandValue = 0;
					float stepSize = 0;
					for (int i = 0; i < StaticVars.cMaxNumRTABands; i++) {
						int indx = i + memoryNum * StaticVars.cMaxNumRTABands;
						// "DM Series" files carry values only every fourth band; the three between
						// are linearly interpolated. Example: 10 and 18 give step 2, yielding 10,
						// 12, 14, 16, then 18 at the next anchor.
						if (i % 4 == 0) {
							bandValue = (float)Convert.ToDouble (bandList[indx].Attributes["value"].Value);
							// Band 116 is the last anchor. endBandValue keeps the value it read at
							// band 112, which is band 116's own value, so the step is 0 and bands
							// 117 to 119 repeat band 116.
							if (i < 116) {
								endBandValue = (float)Convert.ToDouble (bandList[indx+4].Attributes["value"].Value);
							}
							stepSize = (endBandValue - bandValue)/4;
							instance.RecallMemory [memoryNum, i] = bandValue;
						}
						else {
							bandValue += stepSize;
							instance.RecallMemory [memoryNum, i] = bandValue;
						}
					}
				}
				else {
					for (int i = 0; i < StaticVars.cMaxNumRTABands; i++) {
						int indx = i + memoryNum * StaticVars.cMaxNumRTABands;
						instance.RecallMemory [memoryNum, i] = (float)Convert.ToDouble (bandList[indx].Attributes["value"].Value);
					}
				}
			}
		}
		
	}

	/// <summary>
	/// Writes all six memories under product DM-RTA, so reading the file back takes the
	/// uninterpolated path. freq holds ISOBands[j], which is 0 for the bands between anchors.
	/// </summary>
	public void writeXMLFile(FileStream fs) {
		XmlDocument xmlDocument = new XmlDocument();
		XmlNode xmlNode = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
		xmlDocument.AppendChild(xmlNode);
		XmlNode rootElement = xmlDocument.CreateElement("Audio_Control_Site_File");
		XmlAttribute productAttr = xmlDocument.CreateAttribute("product");
		productAttr.Value = "DM-RTA";
		rootElement.Attributes.Append(productAttr);
		xmlDocument.AppendChild(rootElement);
		// Memory elements hold a bands element of band elements, which readXMLFile's tag search
		// flattens back into the order written here.
		for (int i = 0; i < 6; i++) {
			XmlNode memoryNode = xmlDocument.CreateElement("memory");
			XmlAttribute presetAttr = xmlDocument.CreateAttribute("preset");
			presetAttr.Value = i.ToString();
			memoryNode.Attributes.Append(presetAttr);
			rootElement.AppendChild(memoryNode);
			XmlNode bandsNode = xmlDocument.CreateElement("bands");
			for (int j = 0; j < StaticVars.cMaxNumRTABands; j++) {
				XmlNode bandNode = xmlDocument.CreateElement("band");
				XmlAttribute numberAttr = xmlDocument.CreateAttribute("number");
				numberAttr.Value = j.ToString();
				bandNode.Attributes.Append(numberAttr);
				XmlAttribute freqAttr = xmlDocument.CreateAttribute("freq");
				freqAttr.Value = StaticVars.ISOBands[j].ToString();
				bandNode.Attributes.Append(freqAttr);
				XmlAttribute valueAttr = xmlDocument.CreateAttribute("value");
				valueAttr.Value = instance.RecallMemory[i, j].ToString();
				bandNode.Attributes.Append(valueAttr);
				bandsNode.AppendChild(bandNode);
			}
			memoryNode.AppendChild(bandsNode);
		}
		xmlDocument.Save(fs);
		// Closes the caller's stream.
		fs.Close();
	}

	void OnApplicationQuit() {
		// Uses the same key Start reads, stored as 1 or 0.
		PlayerPrefs.SetInt("prevMemStoredChange", instance.memStoredChange ? 1 : 0);
		PlayerPrefs.Save();

	}
}
