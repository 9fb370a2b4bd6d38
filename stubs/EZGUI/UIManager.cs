// Stand-in for the EZ GUI asset: the UI manager, which lets a click through only while input is not
// blocked and the button is enabled.
using System.Collections.Generic;
using UnityEngine;

public class UIManager {
	static UIManager manager;

	public bool blockInputHard;
	internal List<UIButton> buttons = new List<UIButton>();

	public static UIManager instance {
		get {
			if (manager == null) {
				manager = new UIManager();
			}
			return manager;
		}
	}

	/// <summary>
	/// Not EZ GUI API: this stand-in's entry for a click on a control that invokes a script's method.
	/// False, and nothing called, while input is blocked or a disabled button invokes the method.
	/// </summary>
	public bool Click(MonoBehaviour script, string method) {
		if (blockInputHard) {
			return false;
		}
		foreach (UIButton button in buttons) {
			if (!button.controlIsEnabled && button.scriptWithMethodToInvoke == script && button.methodToInvoke == method) {
				return false;
			}
		}
		script.SendMessage(method);
		return true;
	}
}
