/*
 * Drives the app's screens through App.Do scripts and timed App.Run steps, then checks panels,
 * sprites, colours, bar heights and Persister state. Each test begins with App.Start, so its
 * assertions read only the state left by its own clicks and picks. Heights and Sprite look objects
 * up by scene name, so the tests rely on those names.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ScreenTests
{
    /// <summary>
    /// Returns the preferred height of every LayoutElement under the named container, in hierarchy
    /// order.
    /// </summary>
    static float[] Heights(string container)
    {
        return App.Find<Transform>(container).GetComponentsInChildren<LayoutElement>().Select(b => b.preferredHeight).ToArray();
    }

    static string Sprite(string name)
    {
        return App.Find<Image>(name).sprite.name;
    }

    [Fact]
    public void StartShowsVoltageMeterBuildDateAndScans()
    {
        App.Start();
        App.Run(0.5f);

        Assert.NotNull(GameObject.Find("VoltageMeter"));
        Assert.Null(GameObject.Find("RTA"));
        Assert.Equal(StaticVars.Input.unbalLine, Persister.instance.currentInput[(int)StaticVars.Mode.RTA]);
        Assert.Equal(460223u, Persister.voltageMeterCalibrationData[(int)StaticVars.Input.balLine]);
        // The label uses the current culture's general short date and time format.
        Assert.Equal(BuildDate.Date().ToString("g"), App.Find<Text>("BuildDate").text);
        Assert.True(BuildDate.Date() > new DateTime(2026, 1, 1));
        Assert.True(BluetoothLEHardwareInterface.isScanning);
    }

    [Fact]
    public void ViewSelectorSwitchesPanelsSpritesHeaderAndInput()
    {
        App.Start();
        App.Do("pick InputDropdown 3", "click SPLMeterSelector");

        Assert.NotNull(GameObject.Find("SPLMeter"));
        Assert.Null(GameObject.Find("VoltageMeter"));
        Assert.Equal("SPLMeterSelectorOn", Sprite("SPLMeterSelector"));
        Assert.Equal("voltageMeterSelectorOff", Sprite("VoltageMeterSelector"));
        // The mic controls are checked only after a tenth of a second has run, not straight after
        // the click.
        App.Run(0.1f);
        Assert.NotNull(GameObject.Find("MicControls"));
        Assert.NotNull(GameObject.Find("GainCheckBox"));
        Assert.Equal("Mic", App.Find<Dropdown>("InputDropdown").captionText.text);

        App.Do("click OscilloscopeSelector", "wait 0.1");
        Assert.Null(GameObject.Find("MicControls"));
        Assert.Null(GameObject.Find("GainCheckBox"));
        Assert.Equal(StaticVars.Mode.oscilloscope, Persister.instance.currentMode);

        // The voltage meter's input picked earlier is kept for it.
        App.Do("click VoltageMeterSelector");
        Assert.Equal("Speaker", App.Find<Dropdown>("InputDropdown").captionText.text);
    }

    [Fact]
    public void RTAResolutionAndScaleDriveBarsBackgroundsAndLabels()
    {
        App.Start();
        App.Do("click RTASelector", "wait 0.5");
        Assert.Equal(30, Heights("LiveRTABarsContainer").Length);
        Assert.Equal("4_live30bars", Sprite("RTA"));

        App.Do("click SixthOctave");
        Assert.Equal(60, Heights("MemoryRTABarsContainer").Length);
        // After the sixth-octave pick, the live container also uses a spacing of 2.
        Assert.Equal(2, App.Find<HorizontalLayoutGroup>("LiveRTABarsContainer").spacing);
        Assert.Equal("2_memory60bars", Sprite("MemoryRTABarsContainer"));
        Assert.Equal(StaticVars.UI_BLUE, App.Find<Image>("SixthOctave").color);

        App.Do("click TwelfthOctave");
        Assert.Equal(120, Heights("LiveRTABarsContainer").Length);
        Assert.Equal("3_live120bars", Sprite("RTA"));

        Persister.instance.rtaData[5] = 220;
        App.Do("click 90dB", "wait 0.1");
        var labels = App.Find<VerticalLayoutGroup>("VerticalScale").GetComponentsInChildren<Text>().Select(t => t.text);
        // At 90 dB the scale labels step down by 12 from the top.
        Assert.Equal(new[] { "90", "78", "66" }, labels.Take(3));
        Assert.Equal(StaticVars.UI_BLUE, App.Find<Image>("90dB").color);
        // At 90 dB a raw 220 is 3 * 20 * log10(220 / 22) = 60 high.
        Assert.Equal(60, Heights("LiveRTABarsContainer")[5], 2);
        App.Do("click 50dB", "wait 0.1");
        // At 50 dB the same raw 220 gives 960, sixteen times its height at 90 dB.
        Assert.Equal(960, Heights("LiveRTABarsContainer")[5], 2);
    }

    [Fact]
    public void MessageBoxShowsOneThenTwoButtonsEachWithItsCallback()
    {
        App.Start();
        var box = UnityEngine.Object.Instantiate(App.Find<CommManager>("Managers").messageBoxPrefab);
        string called = "";
        box.setLeftBtnDelegate(() => called += "left ");
        box.setRightBtnDelegate(() => called += "right");

        box.leftButton.transform.position = new Vector3(300, 100);
        box.Show("One", "OK", "");
        Assert.Null(GameObject.Find("RightButton"));
        // With one button the left button is centred horizontally and the right one is gone.
        Assert.Equal(Screen.width / 2, box.leftButton.transform.position.x);
        App.Do("click LeftButton");
        box.Show("Two", "No", "Yes");
        // With two buttons the left one goes back to where it stood before the one-button call.
        Assert.Equal(new Vector3(300, 100), box.leftButton.transform.position);
        Assert.Equal("No", box.leftButton.GetComponentInChildren<Text>().text);
        Assert.Equal("Yes", box.rightButton.GetComponentInChildren<Text>().text);
        App.Do("click RightButton");

        // Both callbacks ran, left first, and the last click closed the box.
        Assert.Equal("left right", called);
        Assert.Null(GameObject.Find("MessageBox"));
    }

    [Fact]
    public void SpeedButtonsHighlightTheOneChosen()
    {
        App.Start();
        App.Do("click RTASelector", "wait 0.1", "click Medium", "wait 0.1");

        Assert.Equal(1, Persister.instance.RTAResponseTime);
        Assert.Equal(StaticVars.UI_BLUE, App.Find<Image>("Medium").color);
        Assert.Equal(Color.black, App.Find<Image>("Fast").color);
    }

    [Fact]
    public void RecallDropdownStoresRecallsAveragesDeselectsAndClears()
    {
        App.Start();
        App.Do("click RTASelector", "wait 0.1", "click TwelfthOctave");
        var persister = Persister.instance;
        // Every twelfth-octave band reads a raw 220, ten times the 22 that the level calculation
        // divides by.
        for (int i = 0; i < 120; i++) persister.rtaData[i] = 22 * 10;

        // Store 2 asks first; No stores nothing, Yes stores the live reading.
        App.Do("pick RecallDropdown 8");
        Assert.Equal("Would you like to store the current RTA reading to memory 2?", App.Find<Text>("Message").text);
        App.Do("click RightButton");
        Assert.Equal(0, persister.RecallMemory[1, 0]);
        App.Do("pick RecallDropdown 8", "click LeftButton");
        // 12 * 20 * log10(10) = 240 of 325, as 0..255.
        Assert.Equal(255 * 240 / 325f, persister.RecallMemory[1, 0], 2);
        Assert.True(persister.memStoredChange);

        App.Do("pick RecallDropdown 15");
        Assert.Equal(1, persister.currentRecalledMemory);
        // The stored value maps back to 255 * 240 / 325 * 325 / 255 = 240 bars high.
        Assert.Equal(240, Heights("MemoryRTABarsContainer")[0]);
        // Option 15 recalls memory 2, which is stored at index 1, and its text gains a leading
        // marker.
        Assert.Equal(">> Recall 2", App.Find<Dropdown>("RecallDropdown").options[15].text);

        App.Do("pick RecallDropdown 3");
        // Option 3 averages the six memories into index 6; only memory 2 is non-zero, so the
        // result is a sixth of it.
        Assert.Equal(persister.RecallMemory[1, 0] / 6, persister.RecallMemory[6, 0], 6);
        Assert.Equal(6, persister.currentRecalledMemory);

        App.Do("pick RecallDropdown 1");
        Assert.Equal(7, persister.currentRecalledMemory);
        // Option 1 selects index 7; log10(6.25) is about 0.796, so the height is 325 * 200 * 0.796
        // / 255, about 202.9, truncated to 202.
        Assert.Equal((int)(325 * 200 * Math.Log10(6.25) / 255), Heights("MemoryRTABarsContainer")[0]);

        App.Do("pick RecallDropdown 4");
        // Option 4 deselects: no memory is recalled and every memory bar drops to zero.
        Assert.Equal(-1, persister.currentRecalledMemory);
        Assert.All(Heights("MemoryRTABarsContainer"), h => Assert.Equal(0, h));

        App.Do("pick RecallDropdown 5");
        Assert.Equal("Are you sure you want to clear all memories?", App.Find<Text>("Message").text);
        App.Do("click LeftButton");
        // Option 5 asks first, and confirming with the left button wipes the stored memory.
        Assert.Equal(0, persister.RecallMemory[1, 0]);
    }

    [Fact]
    public void MemoryChangedFlagOutlastsARun()
    {
        App.Start();
        // A set flag must come back after quitting and starting again, and a cleared flag must
        // stay cleared, so the flag is saved across runs rather than reset at start.
        Persister.instance.memStoredChange = true;
        App.Do("quit");
        App.Start();
        Assert.True(Persister.instance.memStoredChange);

        Persister.instance.memStoredChange = false;
        App.Do("quit");
        App.Start();
        Assert.False(Persister.instance.memStoredChange);
    }
}
