/*
 * Switches between five measurement panels when a selector button is clicked and tells the
 * hardware the matching mode. Start wires each button to OnViewSelected and replays the view
 * stored in Persister, which outlives scene loads, so the last view returns. OnViewSelected
 * records the view, rebuilds the selector sprites, shows one panel and sets HeaderPanel's static
 * visibility flags. It then derives currentMode, sends a set-device-mode command carrying that
 * mode's input, and refreshes the header's input dropdown.
 */
using UnityEngine;
using UnityEngine.UI;

public class ViewSelectorPanel : MonoBehaviour {
	public Button voltageMeterSelector;
	public Button RTASelector;
	public Button SPLMeterSelector;
	public Button polarityCheckerSelector;
	public Button oscilloscopeSelector;
	public VoltageMeterPanel voltageMeterPanel;
	public RTAMeterPanel RTAPanel;
	public SPLMeterPanel SPLMeterPanel;
	public PolarityCheckerPanel polarityCheckerPanel;
	public OscilloscopePanel oscilloscopePanel;
	public static bool mustUpdateSelectedDevice = false;
	public static bool mustUpdateChsNames = false;
	// The ten selector sprites made by the last selection; destroyed once the next ones replace them.
	Sprite[] selectorSprites = new Sprite[0];
	
	// Use this for initialization
	void Start () {
		// Each listener passes a fixed view, so one handler serves all five buttons.
		voltageMeterSelector.onClick.AddListener (delegate {
			OnViewSelected (StaticVars.ActiveView.voltageMeter);
		});

		RTASelector.onClick.AddListener (delegate {
			OnViewSelected (StaticVars.ActiveView.RTAMeter);
		});

		SPLMeterSelector.onClick.AddListener (delegate {
			OnViewSelected (StaticVars.ActiveView.SPLMeter);
		});

		polarityCheckerSelector.onClick.AddListener (delegate {
			OnViewSelected (StaticVars.ActiveView.polarityChecker);
		});

		oscilloscopeSelector.onClick.AddListener (delegate {
			OnViewSelected (StaticVars.ActiveView.oscilloscope);
		});

		// Unity's object test: without a Persister the initial selection is skipped and the panels
		// keep their scene state.
		if(Persister.instance)
			OnViewSelected(Persister.instance.currentView);
	}

	/// <summary>
	/// Dereferences Persister.instance throughout, so it needs one to exist; a click before then
	/// would throw.
	/// </summary>
	void OnViewSelected(StaticVars.ActiveView newView) {
		// Stored before the sprites are chosen, since every comparison below reads the view back
		// from Persister.
		Persister.instance.currentView = newView;

		//Update button images
		Texture2D tempTexture = Resources.Load ("voltageMeterSelectorOff") as Texture2D;
		// Sprites are rebuilt from Resources on every selection, and the last selection's destroyed;
		// a missing texture makes tempTexture null and throws here.
		Sprite selectorOffImage = Sprite.Create (tempTexture, new Rect (0, 0, tempTexture.width, tempTexture.height), Vector2.zero);

		tempTexture = Resources.Load ("voltageMeterSelectorOn") as Texture2D;
		Sprite selectorOnImage = Sprite.Create (tempTexture, new Rect (0, 0, tempTexture.width, tempTexture.height), Vector2.zero);

		// Each button gets its On sprite only if it matches the stored view, so exactly one is lit
		// for the five views and none for None.
		voltageMeterSelector.image.sprite = (Persister.instance.currentView == StaticVars.ActiveView.voltageMeter) ? selectorOnImage : selectorOffImage;

		tempTexture = Resources.Load ("RTASelectorOff") as Texture2D;
		Sprite selectorOffRTAImage = Sprite.Create (tempTexture, new Rect (0, 0, tempTexture.width, tempTexture.height), Vector2.zero);

		tempTexture = Resources.Load ("RTASelectorOn") as Texture2D;
		Sprite selectorOnRTAImage = Sprite.Create (tempTexture, new Rect (0, 0, tempTexture.width, tempTexture.height), Vector2.zero);

		RTASelector.image.sprite = (Persister.instance.currentView == StaticVars.ActiveView.RTAMeter) ? selectorOnRTAImage : selectorOffRTAImage;

		tempTexture = Resources.Load ("SPLMeterSelectorOff") as Texture2D;
		Sprite selectorOffSPLImage = Sprite.Create (tempTexture, new Rect (0, 0, tempTexture.width, tempTexture.height), Vector2.zero);

		tempTexture = Resources.Load ("SPLMeterSelectorOn") as Texture2D;
		Sprite selectorOnSPLImage = Sprite.Create (tempTexture, new Rect (0, 0, tempTexture.width, tempTexture.height), Vector2.zero);

		SPLMeterSelector.image.sprite = (Persister.instance.currentView == StaticVars.ActiveView.SPLMeter) ? selectorOnSPLImage : selectorOffSPLImage;

		tempTexture = Resources.Load ("polarityCheckerSelectorOff") as Texture2D;
		Sprite selectorOffPolarityImage = Sprite.Create (tempTexture, new Rect (0, 0, tempTexture.width, tempTexture.height), Vector2.zero);

		tempTexture = Resources.Load ("polarityCheckerSelectorOn") as Texture2D;
		Sprite selectorOnPolarityImage = Sprite.Create (tempTexture, new Rect (0, 0, tempTexture.width, tempTexture.height), Vector2.zero);

		polarityCheckerSelector.image.sprite = (Persister.instance.currentView == StaticVars.ActiveView.polarityChecker) ? selectorOnPolarityImage : selectorOffPolarityImage;

		tempTexture = Resources.Load ("oscilloscopeSelectorOff") as Texture2D;
		Sprite selectorOffOscImage = Sprite.Create (tempTexture, new Rect (0, 0, tempTexture.width, tempTexture.height), Vector2.zero);

		tempTexture = Resources.Load ("oscilloscopeSelectorOn") as Texture2D;
		Sprite selectorOnOscImage = Sprite.Create (tempTexture, new Rect (0, 0, tempTexture.width, tempTexture.height), Vector2.zero);

		oscilloscopeSelector.image.sprite = (Persister.instance.currentView == StaticVars.ActiveView.oscilloscope) ? selectorOnOscImage : selectorOffOscImage;

		// Old sprites are destroyed only after the buttons point at the new ones, so no button
		// keeps a destroyed sprite. The first call finds an empty array.
		foreach (Sprite oldSprite in selectorSprites)
			Destroy (oldSprite);
		// Order follows creation; only the set matters for the next destroy.
		selectorSprites = new Sprite[] { selectorOffImage, selectorOnImage, selectorOffRTAImage, selectorOnRTAImage, selectorOffSPLImage, selectorOnSPLImage, selectorOffPolarityImage, selectorOnPolarityImage, selectorOffOscImage, selectorOnOscImage };

		//Update selected view panel
		switch(Persister.instance.currentView) {
			case StaticVars.ActiveView.voltageMeter: 
			{
				HeaderPanel.mustHideMicControls = true;
				HeaderPanel.mustHideGainCheckBox = true;
				// Every case activates its own panel and deactivates the other four, so the result
				// does not depend on the previous view.
				voltageMeterPanel.gameObject.SetActive(true);
				RTAPanel.gameObject.SetActive(false);
				this.SPLMeterPanel.gameObject.SetActive(false);
				polarityCheckerPanel.gameObject.SetActive(false);
				oscilloscopePanel.gameObject.SetActive(false);
				// currentMode selects the input slot and the mode byte sent below.
				Persister.instance.currentMode = StaticVars.Mode.voltageMeter;
			}
			break;

			case StaticVars.ActiveView.RTAMeter: 
			{
				HeaderPanel.mustHideMicControls = false;
				HeaderPanel.mustHideGainCheckBox = true;
				voltageMeterPanel.gameObject.SetActive(false);
				RTAPanel.gameObject.SetActive(true);
				this.SPLMeterPanel.gameObject.SetActive(false);
				polarityCheckerPanel.gameObject.SetActive(false);
				oscilloscopePanel.gameObject.SetActive(false);
				Persister.instance.currentMode = StaticVars.Mode.RTA;
			}
			break;

			case StaticVars.ActiveView.SPLMeter:
			{
				HeaderPanel.mustHideMicControls = false;
				HeaderPanel.mustHideGainCheckBox = false;
				voltageMeterPanel.gameObject.SetActive(false);
				RTAPanel.gameObject.SetActive(false);
				this.SPLMeterPanel.gameObject.SetActive(true);
				polarityCheckerPanel.gameObject.SetActive(false);
				oscilloscopePanel.gameObject.SetActive(false);
				Persister.instance.currentMode = StaticVars.Mode.SPLMeter;
			}
			break;

			case StaticVars.ActiveView.polarityChecker:
			{
				HeaderPanel.mustHideMicControls = false;
				HeaderPanel.mustHideGainCheckBox = true;
				voltageMeterPanel.gameObject.SetActive(false);
				RTAPanel.gameObject.SetActive(false);
				this.SPLMeterPanel.gameObject.SetActive(false);
				polarityCheckerPanel.gameObject.SetActive(true);
				oscilloscopePanel.gameObject.SetActive(false);
				Persister.instance.currentMode = StaticVars.Mode.polarity;
			}
			break;

			case StaticVars.ActiveView.oscilloscope:
			{
				HeaderPanel.mustHideMicControls = true;
				HeaderPanel.mustHideGainCheckBox = true;
				voltageMeterPanel.gameObject.SetActive(false);
				RTAPanel.gameObject.SetActive(false);
				this.SPLMeterPanel.gameObject.SetActive(false);
				polarityCheckerPanel.gameObject.SetActive(false);
				oscilloscopePanel.gameObject.SetActive(true);
				Persister.instance.currentMode = StaticVars.Mode.oscilloscope;
			}
			break;
		}

		// Example with the defaults from resetDeviceSettings: RTA is mode 1 with input unbalLine,
		// ordinal 2, so the command is {0x09, 1, 2}.
		byte inputIdx = (byte)Persister.instance.currentInput[(int)Persister.instance.currentMode];
		// Sent on every selection, including a reselection of the current view and the replay from
		// Start.
		sendDeviceModeToHW((byte)Persister.instance.currentMode, inputIdx);
		// Runs last, after currentMode and the hardware command are set.
		HeaderPanel.updateInputSelectionDropdown();
	}

	/// <summary>
	/// Sends three bytes: the set-device-mode command, the Mode ordinal and the Input ordinal.
	/// </summary>
	void sendDeviceModeToHW(byte deviceMode, byte inputIdx) {
		byte[] command = { StaticVars.CMD_APP_SET_DEVICE_MODE, deviceMode, inputIdx };
		CommManager.sendDataToHardware(command, true);
	}
}
