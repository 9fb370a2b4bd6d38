using UnityEngine;

/// <summary>
/// The lumberjack shop. Restoring puts the chosen lumberjack, GameEngine.CurrentLumber, back on player
/// One's tree.
/// </summary>
public class Shop : MonoBehaviour {
	public void RestoreTimber() {
		GameEngine.Instance.initCurrentTimber(GameEngine.Instance.CurrentLumber, true, PlayerId.One);
	}
}
