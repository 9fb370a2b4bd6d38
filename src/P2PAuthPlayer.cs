using Steamworks;
using UnityEngine;

/// <summary>
/// Tracks the Steam ticket exchange with one remote player: our ticket sent to them, theirs
/// submitted to Steam, and Steam's validation answer.
/// </summary>
public class P2PAuthPlayer {
	protected Callback<ValidateAuthTicketResponse_t> m_BeginAuthResponse;
	/// <summary>
	/// Our ticket must fit in 1024 bytes; Steam writes the real length into ticketIGaveThisUser.
	/// </summary>
	byte[] arrTicketIGaveThisUser = new byte[1024];
	byte[] arrTicketHeGaveMe = new byte[1024];
	protected NetworkTransport networkTransport;

	EAuthSessionResponse authSessionResponse;
	float answerTime;
	bool haveAnswer;
	CSteamID steamID;
	bool sentTicket;
	bool submittedHisTicket;
	
	float connectTime;
	float ticketTime;
	
	uint ticketIGaveThisUser;
	uint ticketHeGaveMe;
	HAuthTicket authTicketIGaveThisUser;
	EBeginAuthSessionResult beginAuthSessionResult;
	
	
	public P2PAuthPlayer(NetworkTransport transport)
	{
		m_BeginAuthResponse = Callback<ValidateAuthTicketResponse_t>.Create(OnBeginAuthResponse);
		this.networkTransport = transport;
	}
	
	void OnDestroy() {
		DestroyPlayer();
	}
	
	public void DestroyPlayer() {
		EndGame();

		if(networkTransport != null)
		{
			// Closes the session with the local user's own ID; the remote session is closed by
			// EndGame.
			networkTransport.CloseConnection(SteamUser.GetSteamID());
			networkTransport = null;
		}
	}
	
	void OnBeginAuthResponse(ValidateAuthTicketResponse_t pCallback) {
		// see if this guy was trying to talk to us
		if (steamID == pCallback.m_SteamID) {
			// got a response
			Debug.Log(string.Format("P2P:: Received steam response for account={0}", steamID.GetAccountID().m_AccountID));
			answerTime = Time.unscaledTime;
			haveAnswer = true;
			authSessionResponse = pCallback.m_eAuthSessionResponse;
		}
	}
	
	public void InitPlayer(CSteamID steamID) {
		this.steamID = steamID;
		sentTicket = false;
		submittedHisTicket = false;
		haveAnswer = false;
		connectTime = Time.unscaledTime;
		ticketIGaveThisUser = 0;
		ticketHeGaveMe = 0;
	}
	
	public void StartAuthPlayer() {
		// fetch a auth key, and send it off the user
		if(ticketIGaveThisUser == 0) {
			authTicketIGaveThisUser = SteamUser.GetAuthSessionTicket(arrTicketIGaveThisUser, arrTicketIGaveThisUser.Length, out ticketIGaveThisUser);
		}
		byte[] ticket = new byte[ticketIGaveThisUser];
		System.Array.Copy(arrTicketIGaveThisUser, ticket, ticketIGaveThisUser);
		sentTicket = networkTransport.SendTicket(SteamUser.GetSteamID(), steamID, ticket);
		ticketTime = Time.unscaledTime;
	}
	
	bool BIsAuthOk() {
		// have to wait for the callback to come back before they're really AuthOk
		if (steamID.IsValid()) {
			// Checks run in order: silence for 30s after connect, a rejected BeginAuthSession, a
			// bad backend answer, then no ticket 30s after ours was sent. Before any of these
			// applies the player counts as OK.
			if (!sentTicket && !submittedHisTicket && (Time.unscaledTime - connectTime > 30.0)) {
				Debug.LogWarning(string.Format("P2P:: Nothing received for account={0}", steamID.GetAccountID().m_AccountID));
				return false;	// haven't heard anything
			}
			else if (submittedHisTicket && beginAuthSessionResult != EBeginAuthSessionResult.k_EBeginAuthSessionResultOK) {
				// this guy's ticket is no good
				Debug.Log(string.Format("P2P:: Ticket from account={0} was bad", steamID.GetAccountID().m_AccountID));
				return false;
			}
			else if (haveAnswer && authSessionResponse != EAuthSessionResponse.k_EAuthSessionResponseOK) {
				// the steam backend didn't like this guy
				Debug.Log(string.Format("P2P:: Steam response for account={0} was bad", steamID.GetAccountID().m_AccountID));
				return false;
			}
			else if (sentTicket && !submittedHisTicket && (Time.unscaledTime - ticketTime > 30.0)) {
				// we gave our ticket, but we never got one from the guy
				Debug.LogWarning(string.Format("P2P:: No ticket received for account={0}", steamID.GetAccountID().m_AccountID));
				return false;
			}
		}
		return true;
	}
	
	public void EndGame() {
		// A fetched ticket is cancelled whether or not it went out; his session is ended only if
		// it was begun, and its flag cleared so a second call does not end it again.
		if (ticketIGaveThisUser != 0) {
			SteamUser.CancelAuthTicket(authTicketIGaveThisUser);
			sentTicket = false;
		}
		
		if (submittedHisTicket) {
			SteamUser.EndAuthSession(steamID);
			submittedHisTicket = false;
		}
		
		if (steamID.IsValid()) {
			networkTransport.CloseConnection(steamID);
		}
	}
	
	public bool HandleMessage(EMessage eMsg, byte[] message) {
		switch (eMsg) {
		case EMessage.k_EMsgP2PSendingTicket:
			// our friend has sent us an auth app ticket
			// this is how we authenticate them
			MsgP2PSendingTicket_t msg = BaseMsgServer.ReadMessage<MsgP2PSendingTicket_t>(message);
			
			// make sure they're sending about the guy they said they are
				if (msg.GetSteamID() != steamID.m_SteamID)
				return false;
			
			//save the ticket, recompute our auth state
			ticketHeGaveMe = msg.GetTokenLen();
			// Copied so the stored ticket does not share the parsed message's buffer.
			arrTicketHeGaveMe = msg.GetTokenPtr().Clone() as byte[];
			beginAuthSessionResult = SteamUser.BeginAuthSession(arrTicketHeGaveMe, (int) ticketHeGaveMe, steamID);
			submittedHisTicket = true;
			
			Debug.Log(string.Format("P2P:: ReceivedTicket from account={0}", steamID.GetAccountID().m_AccountID));
			// see if this guy sent us a ticket after we already sent one to them
			// no harm in sending ticket back, and we probably want (re)authenticate quickly in that case
			if (!sentTicket)
				StartAuthPlayer();
			
			return true;
		}
		Debug.Log("P2P:: Received unknown message on our listen socket\n");
		
		return false;
	}
	
	CSteamID GetSteamID()
	{
		return steamID;
	}
}
