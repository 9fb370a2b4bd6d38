/*
 * Wraps Steam's static matchmaking, friends, utils and networking calls around one current lobby,
 * kept in a field and passed to every lobby call so callers never handle its id. The constructor
 * registers every callback and call result at once, each forwarding to whatever receiver the field
 * holds when the event arrives, so SetReceiver must have run before Steam delivers any event and
 * may later swap the receiver. Only lobby entry is handled here first, to record the lobby;
 * LeaveLobby clears it back to Nil.
 */
using Steamworks;
using UnityEngine;

/// <summary>
/// The head-to-head mode's way to Steam lobbies and P2P: keeps the lobby this player is in and hands
/// Steam's callbacks and call results to the receiver.
/// </summary>
public class SteamNetwork {
	// Callback objects must stay referenced in these fields or they stop receiving events.
	protected Callback<FavoritesListChanged_t> m_FavoritesListChanged;
	protected Callback<LobbyInvite_t> m_LobbyInvite;
	protected Callback<LobbyEnter_t> m_LobbyEnter;
	protected Callback<LobbyDataUpdate_t> m_LobbyDataUpdate;
	protected Callback<LobbyChatUpdate_t> m_LobbyChatUpdate;
	protected Callback<LobbyChatMsg_t> m_LobbyChatMsg;
	protected Callback<LobbyGameCreated_t> m_LobbyGameCreated;
	protected Callback<LobbyKicked_t> m_LobbyKicked;
	protected Callback<FavoritesListAccountsUpdated_t> m_FavoritesListAccountsUpdated;
	protected Callback<GameLobbyJoinRequested_t> m_GameLobbyJoinRequested;
	protected Callback<P2PSessionRequest_t> m_P2PSessionRequest;
	protected Callback<P2PSessionConnectFail_t> m_P2PSessionConnectFail;
	protected Callback<SocketStatusCallback_t> m_SocketStatusCallback;
	/// <summary>
	/// A CallResult tracks one pending call at a time: a second CreateLobby before the first
	/// answers leaves only the newer call tracked.
	/// </summary>
	protected CallResult<LobbyCreated_t> m_LobbyCreated;
	protected CallResult<LobbyMatchList_t> m_LobbyMatchList;

	INetworkReceiver receiver;
	/// <summary>
	/// Nil until a successful LobbyEnter_t and again after LeaveLobby; every lobby call below
	/// passes this value.
	/// </summary>
	CSteamID lobby = CSteamID.Nil;

	public SteamNetwork() {
		m_FavoritesListChanged = Callback<FavoritesListChanged_t>.Create(p => receiver.OnFavoritesListChanged(p));
		m_LobbyInvite = Callback<LobbyInvite_t>.Create(p => receiver.OnLobbyInvite(p));
		m_LobbyEnter = Callback<LobbyEnter_t>.Create(OnLobbyEnter);
		m_LobbyDataUpdate = Callback<LobbyDataUpdate_t>.Create(p => receiver.OnLobbyDataUpdate(p));
		m_LobbyChatUpdate = Callback<LobbyChatUpdate_t>.Create(p => receiver.OnLobbyChatUpdate(p));
		m_LobbyChatMsg = Callback<LobbyChatMsg_t>.Create(p => receiver.OnLobbyChatMsg(p));
		m_LobbyGameCreated = Callback<LobbyGameCreated_t>.Create(p => receiver.OnLobbyGameCreated(p));
		m_LobbyKicked = Callback<LobbyKicked_t>.Create(p => receiver.OnLobbyKicked(p));
		m_FavoritesListAccountsUpdated = Callback<FavoritesListAccountsUpdated_t>.Create(p => receiver.OnFavoritesListAccountsUpdated(p));
		m_GameLobbyJoinRequested = Callback<GameLobbyJoinRequested_t>.Create(p => receiver.OnGameLobbyJoinRequested(p));
		m_P2PSessionRequest = Callback<P2PSessionRequest_t>.Create(p => receiver.OnP2PSessionRequest(p));
		m_P2PSessionConnectFail = Callback<P2PSessionConnectFail_t>.Create(p => receiver.OnP2PSessionConnectFail(p));
		m_SocketStatusCallback = Callback<SocketStatusCallback_t>.Create(p => receiver.OnSocketStatusCallback(p));
		m_LobbyCreated = CallResult<LobbyCreated_t>.Create((p, bIOFailure) => receiver.OnLobbyCreated(p, bIOFailure));
		m_LobbyMatchList = CallResult<LobbyMatchList_t>.Create((p, bIOFailure) => receiver.OnLobbyMatchList(p, bIOFailure));
	}

	public void SetReceiver(INetworkReceiver receiver) {
		this.receiver = receiver;
	}

	/// <summary>
	/// The lobby is kept from a successful entry, before the receiver hears of it.
	/// </summary>
	void OnLobbyEnter(LobbyEnter_t pCallback) {
		// A failed entry leaves the field as it was, so any earlier lobby stays the current one,
		// and the receiver still gets the failure response.
		EChatRoomEnterResponse response = (EChatRoomEnterResponse)pCallback.m_EChatRoomEnterResponse;
		if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) {
			lobby = new CSteamID(pCallback.m_ulSteamIDLobby);
		}
		receiver.OnLobbyEnter(pCallback, response);
	}

	public bool IamLobbyOwner {
		get {
			// Asked of Steam on every read, not cached, so a change of owner after the owner
			// leaves shows at the next read.
			return SteamMatchmaking.GetLobbyOwner(lobby) == SteamUser.GetSteamID();
		}
	}

	public bool IsLobbyExist {
		get {
			return lobby.IsValid();
		}
	}

	public CSteamID Lobby {
		get {
			return lobby;
		}
	}

	public int GetNumLobbyMembers() {
		return SteamMatchmaking.GetNumLobbyMembers(lobby);
	}

	public string GetLobbyData(string key) {
		return SteamMatchmaking.GetLobbyData(lobby, key);
	}

	/// <summary>
	/// Reads a lobby other than the current one, such as one found through GetLobbyByIndex.
	/// </summary>
	public string GetLobbyData(CSteamID lobbyId, string key) {
		return SteamMatchmaking.GetLobbyData(lobbyId, key);
	}

	public bool SetLobbyData(string key, string value) {
		return SteamMatchmaking.SetLobbyData(lobby, key, value);
	}

	public string GetLobbyMemberData(CSteamID member, string key) {
		return SteamMatchmaking.GetLobbyMemberData(lobby, member, key);
	}

	public void SetLobbyMemberData(string key, string value) {
		SteamMatchmaking.SetLobbyMemberData(lobby, key, value);
	}

	/// <summary>
	/// A head-to-head lobby holds two players.
	/// </summary>
	public void CreateLobby(ELobbyType type) {
		// The CallResult delivers LobbyCreated_t; the lobby field is set only when the
		// LobbyEnter_t callback for the new lobby arrives.
		m_LobbyCreated.Set(SteamMatchmaking.CreateLobby(type, 2));
	}

	public void JoinLobby(CSteamID lobbyId) {
		SteamMatchmaking.JoinLobby(lobbyId);
	}

	public void LeaveLobby() {
		SteamMatchmaking.LeaveLobby(lobby);
		// Cleared locally whatever Steam does, so IsLobbyExist turns false at once.
		lobby = CSteamID.Nil;
	}

	public void AddRequestLobbyListNearValueFilter(string key, int value) {
		// Steam applies filters to the next RequestLobbyList only and then clears them, so this
		// must be called before each request.
		SteamMatchmaking.AddRequestLobbyListNearValueFilter(key, value);
	}

	public void RequestLobbyList() {
		m_LobbyMatchList.Set(SteamMatchmaking.RequestLobbyList());
	}

	public CSteamID GetLobbyByIndex(int index) {
		// Indexes the list from the last RequestLobbyList answer, valid from 0 to its
		// m_nLobbiesMatching minus one.
		return SteamMatchmaking.GetLobbyByIndex(index);
	}

	public void InviteFriendToLobby() {
		SteamFriends.ActivateGameOverlayInviteDialog(lobby);
	}

	/// <summary>
	/// The member's Steam avatar as a texture; null without a member or an avatar.
	/// </summary>
	public Texture2D GetLobbyMemberAvatar(LobbyMember member) {
		if (member == null) {
			return null;
		}
		// Steam gives 0 for no avatar and -1 while it is still loading; both return null here, and
		// a later call may then succeed.
		int image = SteamFriends.GetMediumFriendAvatar(member.steamID);
		uint width;
		uint height;
		if (image <= 0 || !SteamUtils.GetImageSize(image, out width, out height)) {
			return null;
		}
		// Four bytes, RGBA, per pixel: a 64x64 medium avatar needs 64*64*4 = 16384 bytes.
		byte[] pixels = new byte[width * height * 4];
		if (!SteamUtils.GetImageRGBA(image, pixels, pixels.Length)) {
			return null;
		}
		Texture2D texture = new Texture2D((int)width, (int)height);
		texture.LoadRawTextureData(pixels);
		return texture;
	}

	public bool AcceptP2PSessionWithUser(CSteamID user) {
		return SteamNetworking.AcceptP2PSessionWithUser(user);
	}

	public bool CloseP2PSessionWithUser(CSteamID user) {
		return SteamNetworking.CloseP2PSessionWithUser(user);
	}
}
