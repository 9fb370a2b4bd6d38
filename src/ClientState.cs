/// <summary>
/// Where MultiplayerManager stands in the lobby and match flow.
/// </summary>
public enum ClientState {
	None,
	SearchingLobby,
	SelectingLobby,
	CreatingLobby,
	CreatingPrivateLobby,
	EnteringLobby,
	WaitingForLoadScene,
	WaitingForOponent,
	Presentation,
	WaitingForReady,
	Connecting,
	Connected,
	WarmUp,
	Playing,
	Died,
	RestartingScene,
	RestartingConnection,
	LeavingLobby
}
