/*
 * Drives a real-time analyzer screen. At a fixed interval checked each frame, it turns the band
 * levels in Persister.instance.rtaData into heights for a row of live bars. A second row of bars
 * is drawn from one of the rows of Persister.instance.RecallMemory. Buttons wired in Start write
 * the response speed, dB scale and band resolution into Persister, then either send a one-byte
 * setting through CommManager or rebuild the bars, backgrounds and vertical labels. A dropdown
 * stores the current reading into a memory row after a confirmation box, and also recalls,
 * averages, deselects or clears rows. Start has to run its setup in order: bars are gathered
 * before any memory is recalled, and the dB multiplier is set before the first conversion in
 * Update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class RTAModifier : MonoBehaviour
{
	/// <summary>
	/// Set by the first Awake only; a later copy removes its own component, so every caller of
	/// instance reaches the first object.
	/// </summary>
	private static RTAModifier _instance;
    public static RTAModifier instance
    {
        get { return _instance; }
    }
    /// <summary>
    /// Instantiated once in Start into messageBox, which then asks for confirmation before a store
    /// or a clear.
    /// </summary>
    public MessageBox messageBoxPrefab;
    private MessageBox messageBox;

    /// <summary>
    /// Its children are the live bars. GetRTABars activates the first numRTABars of them and keeps
    /// their LayoutElements, so it must hold at least 120 children for the twelfth-octave mode.
    /// </summary>
    public Transform LiveRTABarsContainer;
    public Transform MemoryRTABarsContainer;
    /// <summary>
    /// The child order gives each dB button its ID (0, 1, 2...), which is stored in RTAScale and
    /// compared against the cScale constants.
    /// </summary>
    public Transform dBButtonsContainer;
    /// <summary>
    /// The child order gives each resolution button its ID, matching cThirdOctave, cSixthOctave and
    /// cTwelvethOctave.
    /// </summary>
    public Transform RTAResolutionButtonsContainer;
    public VerticalLayoutGroup VerticalScaleTextContainer;
    public Button FastSpeedButton;
    public Button MediumSpeedButton;
    public Button SlowSpeedButton;
    public Dropdown RTARecallDropdown;

    /// <summary>
    /// Interval between live redraws, about 28.6 ms, so at most 35 redraws per second.
    /// </summary>
    public float barsUpdateTime = 1 / 35f;
    private float _timer = 0f;
    /// <summary>
    /// Bar height that corresponds to the stored byte value 255. Storing uses 255*h/325 and
    /// recalling uses 325*v/255, so heights round-trip apart from truncation.
    /// </summary>
    private int maxBarSizeOutputRTA = 325;
    /// <summary>
    /// Set to 30, 60 or 120 by GetRTABars; it bounds the bar loops in UpdateRTA and
    /// recallRTAMemory.
    /// </summary>
    private int numRTABars = 30; //default to 1/3 octave
    private List<LayoutElement> _LiveRTAbars = new List<LayoutElement>();
    private List<LayoutElement> _MemoryRTAbars = new List<LayoutElement>();
    /// <summary>
    /// Multiplier applied to every dB value to give a bar height; updateVerticalScale overwrites it
    /// from the ToMCU constants.
    /// </summary>
    private byte actualScaledB = 12; // default to 70dB scale
    /// <summary>
    /// Scale IDs as stored in RTAScale; they equal the child index of the matching dB button.
    /// </summary>
    private const byte cScale50dB = 0;
    private const byte cScale60dB = 1;
    private const byte cScale70dB = 2;
    private const byte cScale80dB = 3;
    private const byte cScale90dB = 4;
    /// <summary>
    /// Height per dB for each scale. For a band 20 dB above the baseline, the 50 dB scale gives
    /// 20*48=960 (later clamped on store), while the 90 dB scale gives 20*3=60.
    /// </summary>
    private const byte cScale50dBToMCU = 48;
    private const byte cScale60dBToMCU = 24;
    private const byte cScale70dBToMCU = 12;
    private const byte cScale80dBToMCU = 6;
    private const byte cScale90dBToMCU = 3;
    /// <summary>
    /// Response speed IDs kept in RTAResponseTime; Update highlights the button whose ID matches.
    /// </summary>
    private const byte cRTAFast = 0;
    private const byte cRTAMedium = 1;
    private const byte cRTASlow = 2;
    private const byte cThirdOctave = 0;
    private const byte cSixthOctave = 1;
    private const byte cTwelvethOctave = 2;
    /// <summary>
    /// Memory row picked by the last Store entry in the dropdown; -1 means none has been picked,
    /// and storeRTAMemory then sends nothing.
    /// </summary>
    private int memoryToSave = -1;

    /// <summary>
    /// When set, Awake replaces the backgrounds array with every sprite loaded from this Resources
    /// path. ChangeBackground expects at least six sprites in the order described below.
    /// </summary>
    public string resourceName = "Backgrounds";
    /// <summary>
    /// All backgrounds. Memory view: 0=120bars, 1=30bars, 2=60bars. Live view: 3=120bars, 4=30bars, 5=60bars.
    /// </summary>
    public Sprite[] backgrounds;

    /// <summary>
    /// One offset per band. storeTargetCurve converts these into memory row 7, which is recalled as
    /// the target curve.
    /// </summary>
    private double[] TargetCurve =
    {
        2.25, 2.500, 2.750, 3.000, 3.250, 3.500, 3.750, 4.000, 4.125, 4.250, 4.375, 4.500, 4.625, 4.750, 4.850, 5.000, 5.125, 5.250, 5.375, 5.500, 5.375, 5.250, 5.125, 5.000, 4.800, 4.600, 4.400, 4.000, 3.750, 3.500, 3.250, 3.000, 2.750, 2.500, 2.250, 2.000, 1.750, 1.500, 1.250, 1.000, 0.750, 0.500, 0.250, 0.000, -0.125, -0.250, -0.365, -0.500, -0.625, -0.750, -0.875, -1.000, -1.000, -1.000, -1.000, -1.000, -1.000, -1.000, -1.000, -1.000, -1.125, -1.250, -1.365, -1.500, -1.625, -1.750, -1.875, -2.000, -1.750, -1.500, -1.250, -1.000, -0.750, -0.500, -0.250, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, 0.000, -0.125, -0.250, -0.365, -0.500, -0.625, -0.750, -0.875, -1.000, -1.000, -1.000, -1.000, -1.000, -1.250, -1.500, -1.750, -2.000, -2.250, -2.500, -2.750, -3.000
    };

	#region Unity functions
	void Awake()
	{
        // The first instance keeps itself and survives scene loads; any later one removes only its
        // own component, so its game object stays.
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
            if (resourceName != "")
            {
                backgrounds = Resources.LoadAll<Sprite>(resourceName);
            }
        }
        else
        {
            Destroy(this);
        }
    }
    
    public void Initialize()
    {
        // Turns the layout groups on so the bar heights set later are laid out.
        LiveRTABarsContainer.GetComponent<LayoutGroup>().enabled = true;
        MemoryRTABarsContainer.GetComponent<LayoutGroup>().enabled = true;
        // This call also sets actualScaledB through updateVerticalScale, so it has to run before
        // the live bars are converted.
        Update_dB_Visuals();
        Update_OctaveSelectionVisuals();
    }

    void Start()
	{
        // The message box is parented to the root with worldPositionStays false, so it takes the
        // root's local layout rather than keeping its prefab world position.
        messageBox = Instantiate(messageBoxPrefab);
        messageBox.gameObject.transform.SetParent(transform.root, false);

        // The background and bar set depend on RTAResolution, so both are chosen before any bar is
        // drawn.
        ChangeBackground();
        GetRTABars();

        // ---------- Listeners ---------- //
        //RTA Bars Delay
        FastSpeedButton.onClick.AddListener(() =>
        {
            // Each speed button stores its ID and sends a value that sendRTAResponseTimeToHW
            // divides by 10: Fast sends 6, Medium 3 and Slow 1.
            Persister.instance.RTAResponseTime = cRTAFast;
            sendRTAResponseTimeToHW(60);
        });
        MediumSpeedButton.onClick.AddListener(() =>
        {
            Persister.instance.RTAResponseTime = cRTAMedium;
            sendRTAResponseTimeToHW(30);
        });
        SlowSpeedButton.onClick.AddListener(() =>
        {
            Persister.instance.RTAResponseTime = cRTASlow;
            sendRTAResponseTimeToHW(10);
        });

        //dB sweep options
        byte btnId = 0;
        // Buttons get IDs from their child order, starting at 0.
        foreach(Transform t in dBButtonsContainer)
        {
            Button dB = t.GetComponent<Button>();
            // Copies the counter for each lambda. btnId is declared outside the loop, so capturing
            // it directly would give every button the final count.
            byte currentBtnId = btnId;
            dB.onClick.AddListener(() =>
            {
                Persister.instance.RTAScale = currentBtnId;
                Update_dB_Visuals();
            });
            btnId++;
        }
        //RTA resolution options
        btnId = 0;
        foreach (Transform t in RTAResolutionButtonsContainer)
        {
            Button fs = t.GetComponent<Button>();
            byte currentBtnId = btnId;
            // The steps run in order. GetRTABars changes numRTABars and the memory bar list, and
            // only then can recallRTAMemory redraw the memory bars with the new band mapping.
            fs.onClick.AddListener(() =>
            {
                Persister.instance.RTAResolution = currentBtnId;
                Update_OctaveSelectionVisuals();
                 ChangeBackground();
                GetRTABars();
                recallRTAMemory(Persister.instance.currentRecalledMemory);
            });
            btnId++;
        }

        //RTA recall memory dropdown
        storeTargetCurve();
        updateRTARecallDropdown();
        RTARecallDropdown.onValueChanged.AddListener(delegate {
            RTARecallDropdownOnChange();
        });
        Initialize();
        // Redraws whichever memory was selected before, which can be -1 (none) or a row from 0 to
        // 7.
        if (Persister.instance)
        {
            recallRTAMemory(Persister.instance.currentRecalledMemory);
        }
    }
    void Update()
    {
        // Elapsed time builds up across frames until one interval has passed.
        _timer += Time.deltaTime;

        if (_timer > barsUpdateTime)
        {
            UpdateRTA(true, -1);
            // Subtracting rather than zeroing keeps the leftover time, which holds the average
            // rate near 35 redraws per second. Only one redraw runs per frame, even after a long
            // frame.
            _timer -= barsUpdateTime;
        }

        if (Persister.instance)
        {
            // Recolors every frame, so a change to RTAResponseTime made anywhere shows up on the
            // next frame.
            FastSpeedButton.image.color = Persister.instance.RTAResponseTime == cRTAFast ? StaticVars.UI_BLUE : Color.black;
            MediumSpeedButton.image.color = Persister.instance.RTAResponseTime == cRTAMedium ? StaticVars.UI_BLUE : Color.black;
            SlowSpeedButton.image.color = Persister.instance.RTAResponseTime == cRTASlow ? StaticVars.UI_BLUE : Color.black;
        }
    }
    #endregion

    #region methods
    /// <summary>
    /// Looks objects up by the names "MemoryRTABarsContainer" and "RTA", which must be active in
    /// the scene. Indices follow the backgrounds summary: third octave uses 1 and 4, sixth uses 2
    /// and 5, twelfth uses 0 and 3. Any other resolution leaves the sprites as they are.
    /// </summary>
    void ChangeBackground()
    {
        if (Persister.instance)
        {
            if (Persister.instance.RTAResolution == cThirdOctave)
            {
                GameObject.Find("MemoryRTABarsContainer").GetComponent<Image>().sprite = backgrounds[1];
                GameObject.Find("RTA").GetComponent<Image>().sprite = backgrounds[4];
            }
            else if (Persister.instance.RTAResolution == cSixthOctave)
            {
                GameObject.Find("MemoryRTABarsContainer").GetComponent<Image>().sprite = backgrounds[2];
                GameObject.Find("RTA").GetComponent<Image>().sprite = backgrounds[5];
            }
            else if (Persister.instance.RTAResolution == cTwelvethOctave)
            {
                GameObject.Find("MemoryRTABarsContainer").GetComponent<Image>().sprite = backgrounds[0];
                GameObject.Find("RTA").GetComponent<Image>().sprite = backgrounds[3];
            }
        }
    }
         
    /// <summary>
    /// Rebuilds both bar lists for the current resolution. It sets the spacing and count (30 bars
    /// with spacing 5, 60 with 2, 120 with 1), activates the first numRTABars children and hides
    /// the rest. Without Persister, the previous count is kept.
    /// </summary>
    void GetRTABars()
    {
        // The lists are refilled from scratch, so the old entries are cleared first and indices
        // match child order again.
        _LiveRTAbars.Clear();
        _MemoryRTAbars.Clear();

        //Update the number of bars based on the octave
        if (Persister.instance)
        {
            if (Persister.instance.RTAResolution == cThirdOctave)
            {
                LiveRTABarsContainer.GetComponentInChildren<HorizontalLayoutGroup>().spacing = 5;
                MemoryRTABarsContainer.GetComponentInChildren<HorizontalLayoutGroup>().spacing = 5;
                numRTABars = 30;
            }
            else if (Persister.instance.RTAResolution == cSixthOctave)
            {
                LiveRTABarsContainer.GetComponentInChildren<HorizontalLayoutGroup>().spacing = 2;
                MemoryRTABarsContainer.GetComponentInChildren<HorizontalLayoutGroup>().spacing = 2;
                numRTABars = 60;
            }
            else if (Persister.instance.RTAResolution == cTwelvethOctave)
            {
                LiveRTABarsContainer.GetComponentInChildren<HorizontalLayoutGroup>().spacing = 1;
                MemoryRTABarsContainer.GetComponentInChildren<HorizontalLayoutGroup>().spacing = 1;
                numRTABars = 120;
            }
        }
        int j = 0;
        foreach (Transform t in LiveRTABarsContainer)
        {
            if (j >= numRTABars)
            {
                t.gameObject.SetActive(false);
            }
            else
            {
                t.gameObject.SetActive(true);
                _LiveRTAbars.Add(t.GetComponent<LayoutElement>());
            }
            // Every live bar, hidden ones included, drops to zero height, so no stale height shows
            // when the bar is shown again.
            t.GetComponent<LayoutElement>().preferredHeight = 0f;
            j++;
        }
        j = 0;
        foreach (Transform t in MemoryRTABarsContainer)
        {
            if (j >= numRTABars)
            {
                t.gameObject.SetActive(false);
            }
            else
            {
                t.gameObject.SetActive(true);
                _MemoryRTAbars.Add(t.GetComponent<LayoutElement>());
            }
            // Memory bar heights are left untouched here; recallRTAMemory sets them afterwards.
            j++;
        }
    }

    /// <summary>
    /// Converts rtaData into bar heights. Live mode (true) fills the visible live bars. Otherwise,
    /// all 120 bands are converted and written as 0..255 values into RecallMemory row memoryToSave.
    /// Both paths share the smoothing pass below.
    /// </summary>
    void UpdateRTA(bool _liveBars, int _memory)
    {
        // The shared flag makes any call that arrives while it is set do nothing, so a store can
        // find its row unchanged. The flag is cleared only at the end.
        if (Persister.instance && !Persister.instance.updatingRTAbars)
        {
            Persister.instance.updatingRTAbars = true;

            // Scale conversion by the selected dB scale
            float[] RTAOutputArray = new float[StaticVars.cMaxNumRTABands];
            float tmp_scaledConvertedData = 0;
            float tmp_scaledIniData = 0;
            float tmp_storedScaleData = 0;
            int tmp_lastStoredIndex = 0;
            int tmp_bandIndex = 0;
            int tmp_index3rdOctave = 0;

            //Initialize scaled array as 0
            for (int i = 0; i < StaticVars.cMaxNumRTABands; i++)
            {
                RTAOutputArray[i] = 0;
            }

            if (_liveBars)
            {
                // Live values are indexed by bar, not by band: bar i is written to
                // RTAOutputArray[i].
                for (int i = 0; i < numRTABars; i++)
                {
                    if (Persister.instance.RTAResolution == cThirdOctave)
                    {
                        // Third octave reads every fourth band from band 3: bar 0 reads band 3 and
                        // bar 29 reads band 119. Bands at zero or below leave their bar at 0,
                        // which also keeps Log10 away from zero.
                        if (Persister.instance.rtaData[(4 * i) + 3] > 0)
                        {
                            //Get first band (22Hz) from data (4th octave is used to capture 22Hz value as it is floor(22.39))
                            if (tmp_scaledIniData == 0)
                            {
                                // The baseline is a level of 22 in dB times the multiplier. It is
                                // the same for every band, so it is computed once per call.
                                tmp_scaledIniData = actualScaledB * (20f * (float)Math.Log10(22));
                            }
                            //Update scaled data
                            tmp_scaledConvertedData = actualScaledB * (20f * (float)Math.Log10(Persister.instance.rtaData[(4 * i) + 3])) - tmp_scaledIniData;
                            // Levels below 22 would give negative heights, so they are clamped to
                            // 0.
                            RTAOutputArray[i] = (tmp_scaledConvertedData >= 0) ? tmp_scaledConvertedData : 0;
                        }
                    }
                    else if (Persister.instance.RTAResolution == cSixthOctave)
                    {
                        // Sixth octave reads every second band from band 1: bar 0 reads band 1 and
                        // bar 59 reads band 119.
                        if (Persister.instance.rtaData[(2 * i) + 1] > 0)
                        {
                            //Get first band (22Hz) from data (2nd octave is used to capture 22Hz value as it is floor(22.45))
                            if (tmp_scaledIniData == 0)
                            {
                                tmp_scaledIniData = actualScaledB * (20f * (float)Math.Log10(22));
                            }
                            //Update scaled data
                            tmp_scaledConvertedData = actualScaledB * (20f * (float)Math.Log10(Persister.instance.rtaData[(2 * i) + 1])) - tmp_scaledIniData;
                            RTAOutputArray[i] = (tmp_scaledConvertedData >= 0) ? tmp_scaledConvertedData : 0;
                        }
                    }
                    else if (Persister.instance.RTAResolution == cTwelvethOctave)
                    {
                        // Twelfth octave maps bar i to band i directly.
                        if (Persister.instance.rtaData[i] > 0)
                        {
                            //Get first band (22Hz) from data
                            if (tmp_scaledIniData == 0)
                            {
                                tmp_scaledIniData = actualScaledB * (20f * (float)Math.Log10(22));
                            }
                            //Update scaled data
                            tmp_scaledConvertedData = actualScaledB * (20f * (float)Math.Log10(Persister.instance.rtaData[i])) - tmp_scaledIniData;
                            RTAOutputArray[i] = (tmp_scaledConvertedData >= 0) ? tmp_scaledConvertedData : 0;
                        }
                    }
                }
            }
            else
            {
                // Store mode ignores the resolution and converts all 120 bands in band order.
                for (int i = 0; i < StaticVars.cMaxNumRTABands; i++)
                {
                    if (Persister.instance.rtaData[i] > 0)
                    {
                        //Get first band (22Hz) from data
                        if (tmp_scaledIniData == 0)
                        {
                            tmp_scaledIniData = actualScaledB * (20f * (float)Math.Log10(22));
                        }
                        //Update scaled data
                        tmp_scaledConvertedData = actualScaledB * (20f * (float)Math.Log10(Persister.instance.rtaData[i])) - tmp_scaledIniData;
                        RTAOutputArray[i] = (tmp_scaledConvertedData >= 0) ? tmp_scaledConvertedData : 0;
                    }
                }
            }

            // Smoothing pass. For each run of equal values that starts at a band with positive
            // rtaData, the last positions before the next different value ramp toward it. The walk
            // then resumes at that value, so the index always moves forward.
            while (tmp_bandIndex < StaticVars.cMaxNumRTABands)
            {
                if (Persister.instance.rtaData[tmp_bandIndex] > 0)
                {
                    tmp_storedScaleData = RTAOutputArray[tmp_bandIndex];
                    tmp_lastStoredIndex = tmp_bandIndex;
                    bool found = false;
                    while (found == false)
                    {
                        // Skips ahead across values equal to the one at the start of the run,
                        // stopping at the first different value or the last band.
                        if ((tmp_storedScaleData == RTAOutputArray[tmp_bandIndex]) && (tmp_bandIndex + 1 < StaticVars.cMaxNumRTABands))
                        {
                            tmp_bandIndex++;
                        }
                        else
                        {
                            // On reaching the last band, the index moves past the end, so the
                            // check below skips the ramp and the outer loop ends.
                            if (tmp_bandIndex + 1 == StaticVars.cMaxNumRTABands)
                            {
                                tmp_bandIndex++;
                            }
                            found = true;
                            break;
                        }
                    }
                    if (tmp_bandIndex < StaticVars.cMaxNumRTABands)
                    {
                        // The span is at least 1 here, because the index moved past the start of
                        // the run, so the division below cannot be by zero.
                        tmp_index3rdOctave = tmp_bandIndex - tmp_lastStoredIndex;
                        // Spans of four or more bands use a fixed divisor of 4, so only the last
                        // three bands ramp and earlier ones copy the previous value.
                        if (tmp_index3rdOctave > 3)
                        {
                            tmp_index3rdOctave = 4;
                        }
                        float cscale;
                        // Example: values 10,10,10,10,10,30 from index 0. The span of 5 is capped
                        // at 4, so cscale is 5. Index 1 copies 10, while indices 2, 3 and 4 become
                        // 15, 20 and 25 before reaching 30.
                        cscale = (RTAOutputArray[tmp_bandIndex] - tmp_storedScaleData) / tmp_index3rdOctave;
                        for (int j = tmp_lastStoredIndex + 1; j < tmp_bandIndex; j++)
                        {
                            if (j < tmp_bandIndex - 3)
                            {
                                RTAOutputArray[j] = RTAOutputArray[j - 1];
                            }
                            else
                            {
                                RTAOutputArray[j] = RTAOutputArray[j - 1] + cscale;
                            }
                        }
                    }
                }
                else
                {
                    tmp_bandIndex++;
                }
            }

            if (_liveBars)
            {
                //Plot bars for live view
                for (int i = 0; i < numRTABars; i++)
                {
                    // Sets only the visible bars; GetRTABars must have collected at least
                    // numRTABars entries.
                    _LiveRTAbars[i].preferredHeight = RTAOutputArray[i];
                }               
            }
            else
            {
                for (int i = 0; i < StaticVars.cMaxNumRTABands; i++)
                {
                    //Heights are between 0 and 325(max bar height)
                    Persister.instance.RecallMemory[memoryToSave, i] = (255f * (RTAOutputArray[i] / maxBarSizeOutputRTA)) > 255f ? 255f : 255f * (RTAOutputArray[i] / maxBarSizeOutputRTA);
                }
            }
            Persister.instance.updatingRTAbars = false;
        }
    }

    /// <summary>
    /// Based on the Persister instance, sets the visuals accordingly
    /// </summary>
    void Update_dB_Visuals()
    {
        if (Persister.instance)
        {
            int i = 0;
            foreach (Transform t in dBButtonsContainer)
            {
                // Highlights the button whose child index equals RTAScale.
                t.GetComponent<Image>().color = Persister.instance.RTAScale == i ? StaticVars.UI_BLUE : Color.black;
                i++;
            }
            // Also refreshes actualScaledB, so any dB change affects the next live conversion.
            updateVerticalScale();
        }
    }
    void updateVerticalScale()
    {
        // Labels are filled in the order GetComponentsInChildren returns them, counting down from
        // the top value.
        Text[] txtArr = VerticalScaleTextContainer.GetComponentsInChildren<Text>();
        int i = 0;
        foreach (Text txt in txtArr)
        {
            // Each branch sets the multiplier and counts labels down by a fixed step. For example,
            // the 70 dB scale writes 70, 67, 64... and the 90 dB scale writes 90, 78, 66.... With
            // no Text children or an unknown scale, actualScaledB keeps its previous value.
            if (Persister.instance.RTAScale == cScale50dB)
            {
                actualScaledB = cScale50dBToMCU;
                txt.text = (50 + i).ToString();
                i -= 1;
            }
            else if (Persister.instance.RTAScale == cScale60dB)
            {
                actualScaledB = cScale60dBToMCU;
                txt.text = (60 + i).ToString();
                i -= 2;
            }
            else if (Persister.instance.RTAScale == cScale70dB)
            {
                actualScaledB = cScale70dBToMCU;
                txt.text = (70 + i).ToString();
                i -= 3;
            }
            else if (Persister.instance.RTAScale == cScale80dB)
            {
                actualScaledB = cScale80dBToMCU;
                txt.text = (80 + i).ToString();
                i -= 6;
            }
            else if (Persister.instance.RTAScale == cScale90dB)
            {
                actualScaledB = cScale90dBToMCU;
                txt.text = (90 + i).ToString();
                i -= 12;
            }
        }
    }

    /// <summary>
    /// Rebuilds the option list from scratch, in this order: a separator, Target curve, a
    /// separator, Average, Deselect, Clear, a separator, Store 1-6, a separator, Recall 1-6, and a
    /// final separator.
    /// </summary>
    void updateRTARecallDropdown()
    {
        if (Persister.instance)
        {
            RTARecallDropdown.ClearOptions();
            List<string> tmpList = new List<string>();
            tmpList.Add("--------");
            // A ">> " prefix marks the entry for the recalled memory: row 7 for the target curve,
            // row 6 for the average, and rows 0-5 for Recall 1-6. Store entries are never marked.
            if (Persister.instance.currentRecalledMemory == 7)
                tmpList.Add(">> " + JsonController.GetText(TextID.recall_target_curve, "WelneVan House Curve"));
            else
                tmpList.Add(JsonController.GetText(TextID.recall_target_curve, "WelneVan House Curve"));
            tmpList.Add("--------");
            if (Persister.instance.currentRecalledMemory == 6)
                tmpList.Add(">> " + JsonController.GetText(TextID.average_all_memories, "Average all memories"));
            else
                tmpList.Add(JsonController.GetText(TextID.average_all_memories, "Average all memories"));
            tmpList.Add(JsonController.GetText(TextID.deselect_current_memory, "Deselect current memory"));
            tmpList.Add(JsonController.GetText(TextID.clear_all_memories, "Clear all memories"));
            tmpList.Add("--------");

            // Store labels number slots from 1 for display, so "Store 1" writes row 0.
            for (int i = 0; i < 6; i++) tmpList.Add(JsonController.GetText(TextID.store, "Store") + " " + (i + 1));
            tmpList.Add("--------");
            for (int i = 0; i < 6; i++)
            {
                if (Persister.instance.currentRecalledMemory == i)
                    tmpList.Add(">> " + JsonController.GetText(TextID.recall, "Recall") + " " + (i + 1));
                else
                    tmpList.Add(JsonController.GetText(TextID.recall, "Recall") + " " + (i + 1));
            }
            tmpList.Add("--------");

            RTARecallDropdown.AddOptions(tmpList);
        }
    }
    /// <summary>
    /// Branches on the caption text, not the option index. A separator, or an entry shown with the
    /// "&gt;&gt; " prefix, matches no branch, so choosing it only rebuilds the list.
    /// </summary>
    void RTARecallDropdownOnChange()
    {
        if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.store, "Store") + " 1")
        {
            // Yes, the first label passed to Show, runs storeRTAMemory; No has no action.
            messageBox.setLeftBtnDelegate(storeRTAMemory);
            messageBox.setRightBtnDelegate(null);
            messageBox.Show(JsonController.GetText(TextID.store_current_rta_memory, "Would you like to store the current RTA reading to memory") + " 1?",
                JsonController.GetText(TextID.yes, "Yes"),
                JsonController.GetText(TextID.no, "No"));
            // Set just after Show. storeRTAMemory reads it only when Yes is pressed, so it must
            // hold the slot by then.
            memoryToSave = 0;
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.store, "Store") + " 2")
        {
            messageBox.setLeftBtnDelegate(storeRTAMemory);
            messageBox.setRightBtnDelegate(null);
            messageBox.Show(JsonController.GetText(TextID.store_current_rta_memory, "Would you like to store the current RTA reading to memory") + " 2?",
                JsonController.GetText(TextID.yes, "Yes"),
                JsonController.GetText(TextID.no, "No"));
            memoryToSave = 1;
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.store, "Store") + " 3")
        {
            messageBox.setLeftBtnDelegate(storeRTAMemory);
            messageBox.setRightBtnDelegate(null);
            messageBox.Show(JsonController.GetText(TextID.store_current_rta_memory, "Would you like to store the current RTA reading to memory") + " 3?",
                JsonController.GetText(TextID.yes, "Yes"),
                JsonController.GetText(TextID.no, "No"));
            memoryToSave = 2;
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.store, "Store") + " 4")
        {
            messageBox.setLeftBtnDelegate(storeRTAMemory);
            messageBox.setRightBtnDelegate(null);
            messageBox.Show(JsonController.GetText(TextID.store_current_rta_memory, "Would you like to store the current RTA reading to memory") + " 4?",
                JsonController.GetText(TextID.yes, "Yes"),
                JsonController.GetText(TextID.no, "No"));
            memoryToSave = 3;
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.store, "Store") + " 5")
        {
            messageBox.setLeftBtnDelegate(storeRTAMemory);
            messageBox.setRightBtnDelegate(null);
            messageBox.Show(JsonController.GetText(TextID.store_current_rta_memory, "Would you like to store the current RTA reading to memory") + " 5?",
                JsonController.GetText(TextID.yes, "Yes"),
                JsonController.GetText(TextID.no, "No"));
            memoryToSave = 4;
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.store, "Store") + " 6")
        {
            messageBox.setLeftBtnDelegate(storeRTAMemory);
            messageBox.setRightBtnDelegate(null);
            messageBox.Show(JsonController.GetText(TextID.store_current_rta_memory, "Would you like to store the current RTA reading to memory") + " 6?",
                JsonController.GetText(TextID.yes, "Yes"),
                JsonController.GetText(TextID.no, "No"));
            memoryToSave = 5;
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.recall, "Recall") + " 1")
        {
            recallRTAMemory(0);
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.recall, "Recall") + " 2")
        {
            recallRTAMemory(1);
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.recall, "Recall") + " 3")
        {
            recallRTAMemory(2);
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.recall, "Recall") + " 4")
        {
            recallRTAMemory(3);
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.recall, "Recall") + " 5")
        {
            recallRTAMemory(4);
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.recall, "Recall") + " 6")
        {
            recallRTAMemory(5);
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.average_all_memories, "Average all memories"))
        {
            // Row 6 becomes the per-band mean of rows 0-5, empty rows included. For example, if
            // only rows 0 and 1 hold 120, the mean is 40.
            for (int j = 0; j < StaticVars.cMaxNumRTABands; j++)
            {
                double accumulator = 0;
                for (int i = 0; i < 6; i++)
                {
                    accumulator += Persister.instance.RecallMemory[i, j];
                }
                accumulator = accumulator / 6;
                Persister.instance.RecallMemory[6, j] = accumulator;
            }
            recallRTAMemory(6);
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.deselect_current_memory, "Deselect current memory"))
        {
            // -1 empties the memory bars and marks no entry.
            recallRTAMemory(-1);
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.clear_all_memories, "Clear all memories"))
        {
            // Clearing runs only after Yes is pressed in the box.
            messageBox.setLeftBtnDelegate(clearAllMemories);
            messageBox.setRightBtnDelegate(null);
            messageBox.Show(JsonController.GetText(TextID.clear_all_memories_question, "Are you sure you want to clear all memories?"),
                JsonController.GetText(TextID.yes, "Yes"),
                JsonController.GetText(TextID.no, "No"));
        }
        else if (RTARecallDropdown.captionText.text == JsonController.GetText(TextID.recall_target_curve, "WelneVan House Curve"))
        {
            recallRTAMemory(7);
        }

        //Only recalculates the dropdown options after the operation is done
        updateRTARecallDropdown();
    }

    /// <summary>
    /// Zeroes stored rows 0-5 locally, tells the hardware to clear its copy, then empties the
    /// memory bars and unmarks the dropdown.
    /// </summary>
    public void clearAllMemories()
    {
        for (int j = 0; j < StaticVars.cMaxNumRTABands; j++)
        {
            for (int i = 0; i < 6; i++)
            {
                Persister.instance.RecallMemory[i, j] = 0;
            }
        }
        // The clear command is sent after the local rows 0..5 are zeroed; rows 6 and 7 are
        // left as they are.
        CommManager.sendDataToHardware(new byte[] { StaticVars.CMD_APP_CLEAR_RTA_MEMORY });
        recallRTAMemory(-1);
        updateRTARecallDropdown();
    }

	/// <summary>
	/// Runs from the confirmation box. It snapshots the current reading into row memoryToSave and
	/// sends that row to the hardware.
	/// </summary>
	private void storeRTAMemory()
	{
		// If the slot about to be overwritten is on screen, it is deselected first, so the memory
		// bars no longer show the old contents.
		if(Persister.instance.currentRecalledMemory == memoryToSave)
		{
			recallRTAMemory(-1);
		}
        if(memoryToSave >= 0)
        {
            Persister.instance.memStoredChange = true;

            // The send-memory command, then the slot index, then 120 bytes, one per band.
            List<byte> bytes = new List<byte>() { StaticVars.CMD_APP_SEND_RTA_MEMORY, (byte)memoryToSave };
            // Fills row memoryToSave from the current rtaData before the bytes are read out.
            UpdateRTA(false, memoryToSave);
            for (int i = 0; i < StaticVars.cMaxNumRTABands; i++)
            {
                // Values are held in 0..255, so the byte cast only drops the fraction: 188.3 is
                // sent as 188.
                bytes.Add((byte)(Persister.instance.RecallMemory[memoryToSave, i]));
            }
            CommManager.sendDataToHardware(bytes.ToArray());
        }
        updateRTARecallDropdown();
    }

    /// <summary>
    /// Fills row 7 with 200*log10(offset+4). Offsets of -3, 0 and 5.5 give 0, about 120.4 and about
    /// 195.5, which stay within the 0..255 range used by recall.
    /// </summary>
    private void storeTargetCurve()
    {
        if (Persister.instance)
        {
            for (int i = 0; i < StaticVars.cMaxNumRTABands; i++)
            {
                Persister.instance.RecallMemory[7, i] = 200f * (float)Math.Log10((float)TargetCurve[i] + 4f);
            }
        }
    }

    /// <summary>
    /// Records the choice, then draws the memory bars from the chosen row. Rows 0-5 are stores, 6
    /// is the average and 7 is the target curve.
    /// </summary>
    public void recallRTAMemory(int memory)
    {
        Persister.instance.currentRecalledMemory = memory;
        // Before any bars are collected, only the choice is recorded.
        if (_MemoryRTAbars.Count > 0)
        {
            //Plot bars for memory
            if (memory == -1) //this should deselect
            {
                for (int i = 0; i < numRTABars; i++)
                {
                    _MemoryRTAbars[i].preferredHeight = 0;
                }
            }
            else
            {
                // Uses the same band mapping as the live bars, so each memory bar lines up with
                // the live bar above the same band.
                for (int i = 0; i < numRTABars; i++)
                {
                    if (Persister.instance.RTAResolution == cThirdOctave)
                    {
                        // Converts a stored 0..255 value back to a height and truncates it. For
                        // example, 188.3 gives (int)(325*0.7384)=239.
                        _MemoryRTAbars[i].preferredHeight = (int)(maxBarSizeOutputRTA * (Persister.instance.RecallMemory[memory, (4 * i) + 3] / 255f));
                    } else if (Persister.instance.RTAResolution == cSixthOctave)
                    {
                        _MemoryRTAbars[i].preferredHeight = (int)(maxBarSizeOutputRTA * (Persister.instance.RecallMemory[memory, (2 * i) + 1] / 255f));
                    } else
                    {
                        _MemoryRTAbars[i].preferredHeight = (int)(maxBarSizeOutputRTA * (Persister.instance.RecallMemory[memory, i] / 255f));
                    }
                }
            }
		}
    }

    /// <summary>
    /// Updates octave selection visuals
    /// </summary>
    void Update_OctaveSelectionVisuals()
    {
        if (Persister.instance)
        {
            int i = 0;
            foreach (Transform t in RTAResolutionButtonsContainer)
            {
                // Highlights the button whose child index equals RTAResolution.
                t.GetComponent<Image>().color = Persister.instance.RTAResolution == i ? StaticVars.UI_BLUE : Color.black;
                i++;
            }
        }
    }

    /// <summary>
    /// Sends the RTA scale to the MCU.
    /// </summary>
    /// <param name="scale">Scale factor of the RTA data.</param>
    void sendRTAScaleToMCU(byte scale)
    {
		if(scale > 255) scale = 255; //overflow
		CommManager.sendDataToHardware(new byte[] { StaticVars.CMD_APP_SET_RTA_SCALE, scale });
    }

    /// <summary>
    /// Sets how quickly the RTA bars move
    /// </summary>
    /// <param name="RMS_TC">RTA time response; sent to the hardware divided by 10</param>
    public static void sendRTAResponseTimeToHW(byte RMS_TC)
    {
        byte tmp = 0; 

        tmp = (byte)(RMS_TC / 10);
        tmp = (tmp > 255) ? ((byte)255) : tmp;

        CommManager.sendDataToHardware(new byte[] { StaticVars.CMD_APP_SET_RTA_RMS_TC, tmp });
    }
#endregion
}
