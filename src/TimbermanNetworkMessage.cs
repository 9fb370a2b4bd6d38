/// <summary>
/// The type byte that starts every P2P message of a match.
/// </summary>
public enum TimbermanNetworkMessage : byte {
	Connect,
	StartGame,
	Ping,
	PlayerUpdate,
	Ready
}
