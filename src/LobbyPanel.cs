using UnityEngine;

/// <summary>
/// The lobby's panel; buttonToHover takes the gamepad's focus once the player is ready.
/// </summary>
public class LobbyPanel : MonoBehaviour {
	public UIButton buttonToHover;
}
