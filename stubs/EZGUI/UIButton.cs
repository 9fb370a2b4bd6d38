// Stand-in for the EZ GUI asset: a button's state and the method it invokes, as far as the game's code
// uses them.
using UnityEngine;

public class UIButton : MonoBehaviour {
	public enum CONTROL_STATE {
		NORMAL,
		DISABLED
	}

	public CONTROL_STATE controlState;
	public bool controlIsEnabled = true;
	public MonoBehaviour scriptWithMethodToInvoke;
	public string methodToInvoke;

	void Awake() {
		UIManager.instance.buttons.Add(this);
	}

	public void SetControlState(CONTROL_STATE state) {
		controlState = state;
	}
}
