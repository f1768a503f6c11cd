using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Top bar: the mic controls, the gain checkbox and the input of the current mode, and the message
/// shown when the hardware goes offline.
/// </summary>
public class HeaderPanel : MonoBehaviour
{
	public GameObject micControls;
	public Toggle gainCheckBox;
	public Dropdown inputDropdown;
	public MessageBox messageBoxPrefab;

	public static bool mustHideMicControls = false;
	public static bool mustHideGainCheckBox = false;
	public static bool mustShowHardwareOfflineMessage = false;
	/// <summary>
	/// Set when the hardware comes online; there is no tools menu here to update.
	/// </summary>
	public static bool mustUpdateToolsMenu = false;

	static HeaderPanel _instance = null;
	MessageBox offlineMessage;

	void Awake()
	{
		_instance = this;
	}

	void Start()
	{
		offlineMessage = Instantiate(messageBoxPrefab);
		offlineMessage.gameObject.transform.SetParent(transform.root, false);
		inputDropdown.onValueChanged.AddListener(delegate {
			OnInputSelected();
		});
	}

	void Update()
	{
		micControls.SetActive(!mustHideMicControls);
		gainCheckBox.gameObject.SetActive(!mustHideGainCheckBox);

		// didHardwareGoOffline clears the event it reports, so the message shows once.
		if (mustShowHardwareOfflineMessage && CommManager.didHardwareGoOffline())
		{
			mustShowHardwareOfflineMessage = false;
			offlineMessage.Show(JsonController.GetText(TextID.hardware_offline, "Hardware is offline!"), JsonController.GetText(TextID.ok, "OK"), "");
		}
	}

	/// <summary>
	/// Shows the current mode's input without sending it again.
	/// </summary>
	public static void updateInputSelectionDropdown()
	{
		if (_instance && Persister.instance)
		{
			_instance.inputDropdown.SetValueWithoutNotify((int)Persister.instance.currentInput[(int)Persister.instance.currentMode]);
		}
	}

	void OnInputSelected()
	{
		Persister.instance.currentInput[(int)Persister.instance.currentMode] = (StaticVars.Input)inputDropdown.value;
		CommManager.sendDataToHardware(new byte[] { StaticVars.CMD_APP_SELECT_INPUT, (byte)inputDropdown.value }, true);
	}
}
