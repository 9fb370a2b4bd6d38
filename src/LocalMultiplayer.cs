using UnityEngine;

/// <summary>
/// Two players at one machine. A rematch starts the points again.
/// </summary>
public class LocalMultiplayer : MonoBehaviour {
	public void RestartGame() {
		GameEngine.Instance.ResetPoints();
	}
}
