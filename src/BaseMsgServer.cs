/// <summary>
/// Base of the auth part's messages: an EMessage type byte, written and read back as
/// BaseServerMessage does.
/// </summary>
public class BaseMsgServer : BaseServerMessage {
	protected BaseMsgServer(EMessage type) : base((byte)type) {
	}
}
