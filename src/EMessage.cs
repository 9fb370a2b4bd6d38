/// <summary>
/// The type byte of the auth part's messages; apart from TimbermanNetworkMessage's values, as both
/// travel on channel 0.
/// </summary>
public enum EMessage : byte {
	k_EMsgP2PSendingTicket = 64
}
