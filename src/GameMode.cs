/// <summary>
/// Names the play mode: single player, local multiplayer or network multiplayer.
/// </summary>
public enum GameMode {
	SinglePlayer,
	LocalMultiplayer,
	NetworkMultiplayer
}
