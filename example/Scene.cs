// The host's part: builds in code the scene the engine would load, and wires it as the scene would.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class Scene
{
    static readonly string[] inputs = { "Mic", "Bal line", "Unbal line", "Speaker" };

    /// <summary>Ends any earlier run, then builds and wakes the scene; frames start it.</summary>
    public static GameObject Build()
    {
        // Unloading first destroys the previous run's objects, zeroes Time and drops the cached
        // PlayerPrefs. This way Find cannot hit a stale object and every Build starts fresh.
        Engine.Unload();
        // The project's src/ folder stands where the engine's Assets folder would be.
        var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "App.slnx"))) dir = dir.Parent;
        // The loop climbs from the binary's folder to the first ancestor that holds App.slnx, so
        // such a folder must exist. Resources.Load reads under the dataPath set here.
        Application.dataPath = Path.Combine(dir.FullName, "src");

        // Built first, inactive and with no parent, so neither it nor its MessageBox is awoken.
        // Every messageBoxPrefab field below gets this one object.
        var prefab = MessageBoxPrefab();
        var canvas = new GameObject("Canvas");

        var managers = Child(canvas, "Managers");
        // AddComponent runs Awake at once on this active object, so the Awake calls happen in this
        // order and before the fields assigned after each call. Those fields are set by the time
        // Start runs on the first frame.
        managers.AddComponent<Persister>();
        managers.AddComponent<CommManager>().messageBoxPrefab = prefab;
        var bluetooth = managers.AddComponent<BluetoothManager>();
        bluetooth.DeviceName = StaticVars.Device[0];
        // The service and both characteristics use these UUIDs. The device name is the same one
        // the peripheral is given further down.
        bluetooth.ServiceUUID = "FFE0";
        bluetooth.SubscribeCharacteristic = "FFE1";
        bluetooth.WriteCharacteristic = "FFE1";
        managers.AddComponent<FWBinaryManager>();

        var header = Child(canvas, "Header").AddComponent<HeaderPanel>();
        header.messageBoxPrefab = prefab;
        header.micControls = Child(header.gameObject, "MicControls");
        header.gainCheckBox = Child(header.gameObject, "GainCheckBox").AddComponent<Toggle>();
        header.inputDropdown = Dropdown(header.gameObject, "InputDropdown", inputs.ToList());

        var selector = Child(canvas, "ViewSelector").AddComponent<ViewSelectorPanel>();
        selector.voltageMeterSelector = Button(selector.gameObject, "VoltageMeterSelector");
        selector.RTASelector = Button(selector.gameObject, "RTASelector");
        selector.SPLMeterSelector = Button(selector.gameObject, "SPLMeterSelector");
        selector.polarityCheckerSelector = Button(selector.gameObject, "PolarityCheckerSelector");
        selector.oscilloscopeSelector = Button(selector.gameObject, "OscilloscopeSelector");
        // The panels are children of the canvas, not of the selector, which only holds references
        // to them.
        selector.voltageMeterPanel = Child(canvas, "VoltageMeter").AddComponent<VoltageMeterPanel>();
        selector.RTAPanel = RTAPanel(canvas, prefab);
        selector.SPLMeterPanel = Child(canvas, "SPLMeter").AddComponent<SPLMeterPanel>();
        selector.polarityCheckerPanel = Child(canvas, "PolarityChecker").AddComponent<PolarityCheckerPanel>();
        selector.oscilloscopePanel = Child(canvas, "Oscilloscope").AddComponent<OscilloscopePanel>();

        var devices = Child(canvas, "BluetoothDeviceList").AddComponent<BluetoothDeviceList>();
        devices.messageBoxPrefab = prefab;
        // OK and Cancel sit inside ContainerBox, while the autoconnect toggle sits outside it, so
        // the toggle stays when the box is gone.
        devices.ContainerBox = Child(devices.gameObject, "ContainerBox");
        devices.DevicesList = Dropdown(devices.ContainerBox, "DevicesList", new List<string>());
        devices.DeviceCountText = Text(devices.ContainerBox, "DeviceCountText");
        devices.OkButton = Button(devices.ContainerBox, "OkButton", "OK");
        devices.CancelButton = Button(devices.ContainerBox, "CancelButton", "Cancel");
        devices.AutoconnectToggle = Child(devices.gameObject, "AutoconnectToggle").AddComponent<Toggle>();

        Text(canvas, "BuildDate").gameObject.AddComponent<BuildDate>();

        // Not the app's: the host's power switch of the stand-in unit.
        BluetoothLEHardwareInterface.peripheral.name = StaticVars.Device[0];
        var power = Child(canvas, "UnitPower").AddComponent<Toggle>();
        // The toggle's state is set before its listener is added, so this first assignment does
        // not write to the peripheral.
        power.isOn = BluetoothLEHardwareInterface.peripheral.isOn;
        power.onValueChanged.AddListener(on => BluetoothLEHardwareInterface.peripheral.isOn = on);
        return canvas;
    }

    /// <summary>
    /// Builds the RTA object with its Image, its panel and an RTAModifier, then fills the
    /// modifier's containers and buttons.
    /// </summary>
    static RTAMeterPanel RTAPanel(GameObject canvas, MessageBox prefab)
    {
        var rta = Child(canvas, "RTA");
        rta.AddComponent<Image>();
        var panel = rta.AddComponent<RTAMeterPanel>();
        var modifier = rta.AddComponent<RTAModifier>();
        modifier.messageBoxPrefab = prefab;
        modifier.LiveRTABarsContainer = Bars(rta, "LiveRTABarsContainer");
        modifier.MemoryRTABarsContainer = Bars(rta, "MemoryRTABarsContainer");
        // Only the memory bars container gets an Image; the live one has none.
        modifier.MemoryRTABarsContainer.gameObject.AddComponent<Image>();
        modifier.dBButtonsContainer = Child(rta, "dBButtons").transform;
        foreach (var scale in new[] { "50dB", "60dB", "70dB", "80dB", "90dB" })
            Button(modifier.dBButtonsContainer.gameObject, scale, scale);
        modifier.RTAResolutionButtonsContainer = Child(rta, "ResolutionButtons").transform;
        foreach (var resolution in new[] { "ThirdOctave", "SixthOctave", "TwelfthOctave" })
            Button(modifier.RTAResolutionButtonsContainer.gameObject, resolution);
        modifier.VerticalScaleTextContainer = Child(rta, "VerticalScale").AddComponent<VerticalLayoutGroup>();
        // Eleven empty ScaleLabel texts make up the vertical scale.
        for (int i = 0; i < 11; i++)
            Text(modifier.VerticalScaleTextContainer.gameObject, "ScaleLabel");
        modifier.FastSpeedButton = Button(rta, "Fast", "Fast");
        modifier.MediumSpeedButton = Button(rta, "Medium", "Medium");
        modifier.SlowSpeedButton = Button(rta, "Slow", "Slow");
        modifier.RTARecallDropdown = Dropdown(rta, "RecallDropdown", new List<string>());
        return panel;
    }

    /// <summary>
    /// Builds one HorizontalLayoutGroup holding StaticVars.cMaxNumRTABands children named Bar, each
    /// with a LayoutElement whose height Host.Show prints.
    /// </summary>
    static Transform Bars(GameObject parent, string name)
    {
        var container = Child(parent, name);
        container.AddComponent<HorizontalLayoutGroup>();
        for (int i = 0; i < StaticVars.cMaxNumRTABands; i++)
            Child(container, "Bar").AddComponent<LayoutElement>();
        return container.transform;
    }

    /// <summary>The one inactive MessageBox that every messageBoxPrefab field is handed.</summary>
    static MessageBox MessageBoxPrefab()
    {
        var go = new GameObject("MessageBox");
        // Deactivated before the MessageBox is added, so AddComponent's awake pass skips it. An
        // Instantiate copy also starts inactive and is awoken only when SetActive(true) is called
        // on it.
        go.SetActive(false);
        var box = go.AddComponent<MessageBox>();
        box.messageToShow = Text(go, "Message");
        box.leftButton = Button(go, "LeftButton", "");
        box.rightButton = Button(go, "RightButton", "");
        // Instantiate rebinds persistent listeners to the copy's own MessageBox. Runtime listeners
        // start empty in a copy.
        box.leftButton.onClick.AddPersistentListener(box.LeftButtonOnPointerUp);
        box.rightButton.onClick.AddPersistentListener(box.RightButtonOnPointerUp);
        box.background = go.AddComponent<Image>();
        return box;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        // SetParent also runs the awake pass on the child.
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static Text Text(GameObject parent, string name, string text = "")
    {
        var label = Child(parent, name).AddComponent<Text>();
        label.text = text;
        return label;
    }

    static Button Button(GameObject parent, string name, string label = null)
    {
        var button = Child(parent, name).AddComponent<Button>();
        button.gameObject.AddComponent<Image>();
        // A null label adds no text child, but an empty string still adds one, as the message box
        // buttons get.
        if (label != null) Text(button.gameObject, name + "Label", label);
        return button;
    }

    static Dropdown Dropdown(GameObject parent, string name, List<string> options)
    {
        var dropdown = Child(parent, name).AddComponent<Dropdown>();
        // The caption is set before AddOptions, so the first option's text lands in it. With no
        // options it stays empty.
        dropdown.captionText = Text(dropdown.gameObject, name + "Caption");
        dropdown.AddOptions(options);
        return dropdown;
    }
}
