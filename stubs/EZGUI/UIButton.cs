// Stand-in for the EZ GUI asset: a button's state, as far as the game's code uses it.
using UnityEngine;

public class UIButton : MonoBehaviour {
	public enum CONTROL_STATE {
		NORMAL,
		OVER,
		ACTIVE,
		DISABLED
	}

	public CONTROL_STATE controlState;
	public bool controlIsEnabled = true;

	public void SetControlState(CONTROL_STATE state) {
		controlState = state;
	}
}
