/*
 * Sends messages to other Steam users over reliable peer-to-peer packets on channel 0, and accepts
 * every incoming session request. The callback fields hold the registrations made in the
 * constructor, so the handlers keep firing only as long as this object keeps them.
 */
using Steamworks;

public class NetworkTransport
{
	protected Callback<P2PSessionRequest_t> m_P2PSessionRequest;
	protected Callback<P2PSessionConnectFail_t> m_P2PSessionConnectFail;
	
	public NetworkTransport() {
		m_P2PSessionRequest = Callback<P2PSessionRequest_t>.Create(OnP2PSessionRequest);
		m_P2PSessionConnectFail = Callback<P2PSessionConnectFail_t>.Create(OnP2PSessionConnectFail);
	}
	
	public bool SendTicket(CSteamID steamIDFrom, CSteamID steamIDTo, byte[] ticket)
	{
		MsgP2PSendingTicket_t msg = new MsgP2PSendingTicket_t().SetToken(ticket).SetSteamID(steamIDFrom.m_SteamID);
		return SendNetMessage(steamIDTo, msg.ToBytes());
	}
	
	bool SendNetMessage(CSteamID steamIDTo, byte[] message)
	{
		// The full array is sent, so message.Length is the packet size. The return value reports
		// whether Steam queued the packet.
		return SteamNetworking.SendP2PPacket(steamIDTo, message, (uint) message.Length, EP2PSend.k_EP2PSendReliable, 0);
	}
	
	public void CloseConnection(CSteamID steamID)
	{
		SteamNetworking.CloseP2PSessionWithUser(steamID);
	}
	
	//-----------------------------------------------------------------------------
	// Purpose: Accept new connections and reject ones we cannot handle
	//-----------------------------------------------------------------------------
	void OnP2PSessionConnectFail(P2PSessionConnectFail_t param) {
	}
	
	void OnP2PSessionRequest(P2PSessionRequest_t p2pSessionRequest)
	{
		// Accepts every request, whoever sends it.
		SteamNetworking.AcceptP2PSessionWithUser(p2pSessionRequest.m_steamIDRemote);
	}
}
