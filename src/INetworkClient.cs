/// <summary>
/// What a tree reports to the network game through TreeManager.networkClient. Player ids are the
/// trees' indexes: 0 the local player, 1 the opponent.
/// </summary>
public interface INetworkClient {
	bool IsLocalPlayer(int playerId);
	void TreeHitted(int playerId, bool left, int strength);
	void TreeCutted(int playerId);
	void LuberjackDied(int playerId, bool dieByStripe);
	string GetLocalPlayerName();
	void OnNetworkClientUpdate(MsgClientSendLocalUpdate_t msg);
}
