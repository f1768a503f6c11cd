/*
 * Shows a modal message with up to two buttons and runs the matching callback when a button is
 * released. Show activates the box, sets the text, and hides any button whose label is empty while
 * centring the other. The pointer-up handlers hide the box before invoking the callback registered
 * through the set methods.
 */
using UnityEngine;
using UnityEngine.UI;

public class MessageBox : MonoBehaviour {
	public delegate void callbackFncs();
	public Text messageToShow;
	public Button rightButton;
	public Button leftButton;
	public Image background;

	protected callbackFncs rightBtnCallback;
	protected callbackFncs leftBtnCallback;
	bool callLeftCallback;
	bool callRightCallback;
	// Where the buttons stood at the first Show; each Show starts from there, so a button centred
	// for a one-button box is back in place for a two-button one.
	Vector3[] buttonPositions;
	

	/// <summary>
	/// If both labels are empty, both buttons are hidden. A null label counts as non-empty and
	/// reaches the Text assignment.
	/// </summary>
	public void Show(string message, string leftBtnText, string rightBtnText) {
		gameObject.SetActive(true);
		messageToShow.text = message;
		if (buttonPositions == null)
			buttonPositions = new Vector3[] { leftButton.transform.position, rightButton.transform.position };
		leftButton.transform.position = buttonPositions[0];
		rightButton.transform.position = buttonPositions[1];

		if (rightBtnText != "") {
			rightButton.gameObject.SetActive(true);
			rightButton.GetComponentInChildren<Text>().text = rightBtnText;
		}
		else {
			rightButton.gameObject.SetActive(false);
			leftButton.transform.position = new Vector3(Screen.width / 2, leftButton.transform.position.y);
		}

		if (leftBtnText != "") {
			leftButton.gameObject.SetActive(true);
			leftButton.GetComponentInChildren<Text>().text = leftBtnText;
		}
		else {
			leftButton.gameObject.SetActive(false);
			rightButton.transform.position = new Vector3(Screen.width / 2, leftButton.transform.position.y);
		}

	}

	public void RightButtonOnPointerUp() {
		// Hiding first lets a callback call Show again and leave the box open.
		Hide();
		if (callRightCallback && rightBtnCallback != null)
			rightBtnCallback();
	}

	 public void LeftButtonOnPointerUp() {
		Hide();
		if (callLeftCallback && leftBtnCallback != null)
			leftBtnCallback ();
	}

	 public void Hide() {
		gameObject.SetActive(false);
	}

	 /// <summary>
	 /// The callback stays registered for every later Show until it is replaced, and a null
	 /// callback is skipped at pointer-up.
	 /// </summary>
	 public void setRightBtnDelegate(callbackFncs callback) {
		rightBtnCallback = callback;
		callRightCallback = true;
	}

	 public void setLeftBtnDelegate(callbackFncs callback) {
		leftBtnCallback = callback;
		callLeftCallback = true;
	}
}
