// Stand-in for Steam (Steamworks.NET): the ID and handle structs, the enums and the callback structs.
using System;

namespace Steamworks {
	public struct CSteamID {
		public static readonly CSteamID Nil = new CSteamID(0);

		public ulong m_SteamID;

		public CSteamID(ulong id) { m_SteamID = id; }

		/// <summary>
		/// IsValid here only tests for a nonzero id, whereas Steamworks.NET also checks the account
		/// type and universe packed into it.
		/// </summary>
		public bool IsValid() { return m_SteamID != 0; }

		public AccountID_t GetAccountID() {
			AccountID_t account = new AccountID_t();
			account.m_AccountID = (uint)(m_SteamID & 0xFFFFFFFFUL);
			return account;
		}

		public override bool Equals(object other) { return other is CSteamID && ((CSteamID)other).m_SteamID == m_SteamID; }
		public override int GetHashCode() { return m_SteamID.GetHashCode(); }
		public override string ToString() { return m_SteamID.ToString(); }
		public static bool operator ==(CSteamID a, CSteamID b) { return a.m_SteamID == b.m_SteamID; }
		public static bool operator !=(CSteamID a, CSteamID b) { return a.m_SteamID != b.m_SteamID; }
	}

	public struct AccountID_t { public uint m_AccountID; }
	public struct HAuthTicket { public uint m_HAuthTicket; }
	public struct SteamAPICall_t { public ulong m_SteamAPICall; }
	public struct SteamLeaderboard_t { public ulong m_SteamLeaderboard; }

	/// <summary>
	/// The results are numbered one after another here, so from AccessDenied on their values differ
	/// from those in Steamworks, which has many more results.
	/// </summary>
	public enum EResult { k_EResultOK = 1, k_EResultFail, k_EResultNoConnection, k_EResultAccessDenied, k_EResultTimeout, k_EResultLimitExceeded }
	public enum ELobbyType { k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic }
	public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist, k_EChatRoomEnterResponseFull }
	[Flags]
	public enum EChatMemberStateChange {
		k_EChatMemberStateChangeEntered = 1,
		k_EChatMemberStateChangeLeft = 2,
		k_EChatMemberStateChangeDisconnected = 4,
		k_EChatMemberStateChangeKicked = 8
	}
	public enum EP2PSend { k_EP2PSendUnreliable, k_EP2PSendReliable }
	public enum EBeginAuthSessionResult { k_EBeginAuthSessionResultOK, k_EBeginAuthSessionResultInvalidTicket }
	public enum EAuthSessionResponse { k_EAuthSessionResponseOK, k_EAuthSessionResponseAuthTicketCanceled }
	public enum ELeaderboardUploadScoreMethod { k_ELeaderboardUploadScoreMethodKeepBest }

	// Callback and call result structs.
	public struct P2PSessionRequest_t { public CSteamID m_steamIDRemote; }
	public struct ValidateAuthTicketResponse_t { public CSteamID m_SteamID; public EAuthSessionResponse m_eAuthSessionResponse; }
	public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
	public struct LobbyDataUpdate_t { public byte m_bSuccess; }
	public struct LobbyChatUpdate_t { public ulong m_ulSteamIDUserChanged; public uint m_rgfChatMemberStateChange; }
	public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }
	public struct LobbyCreated_t { public EResult m_eResult; }
	public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby; }
	public struct LeaderboardFindResult_t { public SteamLeaderboard_t m_hSteamLeaderboard; public byte m_bLeaderboardFound; }
	public struct LeaderboardScoreUploaded_t { public byte m_bSuccess; public int m_nGlobalRankNew; }

	// Never raised by the stand-in.
	public struct P2PSessionConnectFail_t { public byte m_eP2PSessionError; }
	public struct SocketStatusCallback_t { public int m_eSNetSocketState; }
	public struct FavoritesListChanged_t { }
	public struct LobbyInvite_t { }
	public struct LobbyChatMsg_t { }
	public struct LobbyGameCreated_t { }
	public struct LobbyKicked_t { }
	public struct FavoritesListAccountsUpdated_t { }
}
