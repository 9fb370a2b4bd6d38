// Stand-in for the EZ GUI asset: the UI manager, which lets a click through only while input is not
// blocked.
using UnityEngine;

public class UIManager {
	static UIManager manager;

	public bool blockInputHard;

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
	/// False, and nothing called, while input is blocked.
	/// </summary>
	public bool Click(MonoBehaviour script, string method) {
		if (blockInputHard) {
			return false;
		}
		script.SendMessage(method);
		return true;
	}
}
