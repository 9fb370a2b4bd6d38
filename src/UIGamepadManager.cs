using UnityEngine;

/// <summary>
/// Keeps which button has the gamepad's focus.
/// </summary>
public class UIGamepadManager : MonoBehaviour {
	public static UIGamepadManager instance;

	public UIButton focusedButton;

	void Awake() {
		instance = this;
	}

	public void HoverFocusTo(UIButton button, bool focus) {
		focusedButton = focus ? button : null;
	}
}
