/// <summary>
/// A tree's local update handed to its network client; the head-to-head mode reads nothing from it.
/// </summary>
public class MsgClientSendLocalUpdate_t {
}
