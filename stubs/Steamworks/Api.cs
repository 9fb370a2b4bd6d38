// Stand-in for Steam (Steamworks.NET): the static API classes SteamUser, SteamFriends, SteamUtils,
// SteamMatchmaking, SteamNetworking and SteamUserStats, working on the shared-folder backend.
using System;
using System.IO;
using System.Collections.Generic;

namespace Steamworks {
	public static class SteamUser {
		// A ticket is its 4-byte length, the issuer's 8-byte Steam ID and an 8-byte ticket id.
		const int TicketLength = 20;

		public static CSteamID GetSteamID() {
			return Backend.User;
		}

		/// <summary>
		/// Tickets here are a fixed 20-byte layout that BeginAuthSession reads back, not Steam's
		/// opaque signed tickets; a buffer under 20 bytes gives handle 0 and no ticket.
		/// </summary>
		public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket) {
			HAuthTicket handle = new HAuthTicket();
			pcbTicket = 0;
			if (pTicket == null || Math.Min(cbMaxTicket, pTicket.Length) < TicketLength) {
				return handle;
			}
			ulong ticket = (ulong)Backend.Rng.NextInt64(1, long.MaxValue);
			Backend.Write("tickets", Backend.User + "-" + ticket, new byte[] { 1 });
			BinaryWriter writer = new BinaryWriter(new MemoryStream(pTicket));
			writer.Write(TicketLength);
			writer.Write(Backend.User.m_SteamID);
			writer.Write(ticket);
			pcbTicket = TicketLength;
			handle.m_HAuthTicket = (uint)Backend.NextId();
			Backend.Tickets[handle.m_HAuthTicket] = ticket;
			return handle;
		}

		public static EBeginAuthSessionResult BeginAuthSession(byte[] pAuthTicket, int cbAuthTicket, CSteamID steamID) {
			if (pAuthTicket == null || Math.Min(cbAuthTicket, pAuthTicket.Length) < TicketLength
				|| cbAuthTicket < BitConverter.ToInt32(pAuthTicket, 0) || BitConverter.ToUInt64(pAuthTicket, 4) != steamID.m_SteamID) {
				return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
			}
			string ticketFile = steamID + "-" + BitConverter.ToUInt64(pAuthTicket, 12);
			if (Backend.Read("tickets", ticketFile) == null) {
				return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
			}
			// The response tells the ticket's state at delivery, unless the session has ended by then.
			ulong session = Backend.NextId();
			// A second BeginAuthSession for the same Steam ID replaces the session here, where
			// Steam returns k_EBeginAuthSessionResultDuplicateRequest.
			Backend.AuthSessions[steamID.m_SteamID] = session;
			Backend.QueueAction(delegate() {
				ulong current;
				if (Backend.AuthSessions.TryGetValue(steamID.m_SteamID, out current) && current == session) {
					byte[] state = Backend.Read("tickets", ticketFile);
					ValidateAuthTicketResponse_t response = new ValidateAuthTicketResponse_t();
					response.m_SteamID = steamID;
					response.m_eAuthSessionResponse = state != null && state.Length == 1 && state[0] == 1
						? EAuthSessionResponse.k_EAuthSessionResponseOK : EAuthSessionResponse.k_EAuthSessionResponseAuthTicketCanceled;
					Callback<ValidateAuthTicketResponse_t>.Dispatch(response);
				}
			});
			return EBeginAuthSessionResult.k_EBeginAuthSessionResultOK;
		}

		public static void CancelAuthTicket(HAuthTicket hAuthTicket) {
			ulong ticket;
			if (Backend.Tickets.TryGetValue(hAuthTicket.m_HAuthTicket, out ticket)) {
				Backend.Tickets.Remove(hAuthTicket.m_HAuthTicket);
				Backend.Write("tickets", Backend.User + "-" + ticket, new byte[] { 0 });
			}
		}

		public static void EndAuthSession(CSteamID steamID) {
			Backend.AuthSessions.Remove(steamID.m_SteamID);
		}
	}

	public static class SteamFriends {
		public static string GetPersonaName() {
			return Backend.Name;
		}

		// All other running users count as friends; each gets the invite in its inbox and takes it only
		// while in no lobby, and not to a lobby it has left.
		public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) {
			// Sends the invite straight to every running user, where Steam only opens the overlay
			// for the player to choose friends.
			foreach (ulong friend in Backend.RunningFriends()) {
				Backend.SendEvent(friend, Backend.EventJoinRequest, steamIDLobby.m_SteamID, 0, 0, null, 0);
			}
			Console.WriteLine("Steam: invited friends to lobby " + steamIDLobby + "; a friend who is not running joins with +connect_lobby " + steamIDLobby);
		}

		public static int GetMediumFriendAvatar(CSteamID steamIDFriend) {
			if (!steamIDFriend.IsValid()) {
				return 0;
			}
			// Any valid ID gets an image at once here; Steam can give 0 for a user without an
			// avatar or -1 while one loads.
			if (!Backend.Images.Contains(steamIDFriend.m_SteamID)) {
				Backend.Images.Add(steamIDFriend.m_SteamID);
			}
			return Backend.Images.IndexOf(steamIDFriend.m_SteamID) + 1;
		}
	}

	public static class SteamUtils {
		const int AvatarSize = 8;

		public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight) {
			bool known = iImage >= 1 && iImage <= Backend.Images.Count;
			// Every image is 8x8 here, where Steam's medium avatars are 64x64.
			pnWidth = known ? (uint)AvatarSize : 0;
			pnHeight = pnWidth;
			return known;
		}

		// An identicon: two colours and a left-right mirrored pattern, all from a hash of the user's id.
		public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize) {
			int size = AvatarSize * AvatarSize * 4;
			if (iImage < 1 || iImage > Backend.Images.Count || pubDest == null || Math.Min(nDestBufferSize, pubDest.Length) < size) {
				return false;
			}
			byte[] hash = BitConverter.GetBytes(Backend.Images[iImage - 1] * 0x9E3779B97F4A7C15UL);
			uint pattern = BitConverter.ToUInt32(hash, 4);
			for (int pixel = 0; pixel < AvatarSize * AvatarSize; pixel++) {
				int x = pixel % AvatarSize;
				int column = Math.Min(x, AvatarSize - 1 - x);
				bool set = ((pattern >> (pixel / AvatarSize * AvatarSize / 2 + column)) & 1) != 0;
				for (int channel = 0; channel < 3; channel++) {
					pubDest[pixel * 4 + channel] = set ? hash[channel] : (byte)(255 - hash[channel] / 4);
				}
				pubDest[pixel * 4 + 3] = 255;
			}
			return true;
		}
	}

	public static class SteamMatchmaking {
		public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) {
			SteamAPICall_t call = Backend.NextCall();
			LobbyCreated_t created = new LobbyCreated_t();
			created.m_eResult = EResult.k_EResultNoConnection;
			LobbyRecord lobby = new LobbyRecord();
			if (Backend.Lock()) {
				do {
					lobby.Id = 0x0186000000000000UL | (ulong)Backend.Rng.NextInt64(1, 0x100000000L);
				} while (Backend.Read("lobbies", lobby.Id.ToString()) != null);
				lobby.Owner = Backend.User.m_SteamID;
				lobby.Type = (int)eLobbyType;
				lobby.Max = cMaxMembers;
				lobby.Members.Add(lobby.Owner);
				lobby.MemberData[lobby.Owner] = new Dictionary<string, string>();
				if (Backend.SaveLobby(lobby)) {
					created.m_eResult = EResult.k_EResultOK;
				}
				Backend.Unlock();
			}
			Backend.QueueResult(call, created);
			if (created.m_eResult == EResult.k_EResultOK) {
				Backend.Lobbies.Add(lobby.Id);
				LobbyEnter_t enter = new LobbyEnter_t();
				enter.m_ulSteamIDLobby = lobby.Id;
				enter.m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
				Backend.QueueCallback(enter);
			}
			return call;
		}

		/// <summary>
		/// The returned call never gets a result in this stub; entry arrives only as the
		/// LobbyEnter_t callback, whereas Steam also delivers LobbyEnter_t as this call's result.
		/// </summary>
		public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) {
			SteamAPICall_t call = Backend.NextCall();
			ulong me = Backend.User.m_SteamID;
			EChatRoomEnterResponse response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
			if (Backend.Lock()) {
				LobbyRecord lobby = LoadLiveLobby(steamIDLobby.m_SteamID);
				if (lobby != null && lobby.Members.Contains(me)) {
					response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
				} else if (lobby != null && lobby.Members.Count >= lobby.Max) {
					response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
				} else if (lobby != null) {
					lobby.Members.Add(me);
					lobby.MemberData[me] = new Dictionary<string, string>();
					if (Backend.SaveLobby(lobby)) {
						response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
						NotifyMembers(lobby, Backend.EventLobbyChat, me, (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered, me);
					}
				}
				Backend.Unlock();
			}
			if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess && !Backend.Lobbies.Contains(steamIDLobby.m_SteamID)) {
				Backend.Lobbies.Add(steamIDLobby.m_SteamID);
			}
			LobbyEnter_t enter = new LobbyEnter_t();
			enter.m_ulSteamIDLobby = steamIDLobby.m_SteamID;
			enter.m_EChatRoomEnterResponse = (uint)response;
			Backend.QueueCallback(enter);
			return call;
		}

		public static void LeaveLobby(CSteamID steamIDLobby) {
			ulong me = Backend.User.m_SteamID;
			Backend.Lobbies.Remove(steamIDLobby.m_SteamID);
			Backend.LeftLobbies.Add(steamIDLobby.m_SteamID);
			if (!Backend.Lock()) {
				return;
			}
			LobbyRecord lobby = Backend.LoadLobby(steamIDLobby.m_SteamID);
			if (lobby != null && lobby.Members.Contains(me)) {
				RemoveMember(lobby, me, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
			}
			Backend.Unlock();
		}

		// Takes a member out: a member left becomes owner in the member's place and every member left
		// hears of the change; a lobby left empty is deleted.
		static void RemoveMember(LobbyRecord lobby, ulong member, EChatMemberStateChange change) {
			lobby.Members.Remove(member);
			lobby.MemberData.Remove(member);
			if (lobby.Members.Count == 0) {
				Backend.Delete("lobbies", lobby.Id.ToString());
			} else {
				lobby.Owner = lobby.Owner == member ? lobby.Members[0] : lobby.Owner;
				if (Backend.SaveLobby(lobby)) {
					NotifyMembers(lobby, Backend.EventLobbyChat, member, (uint)change, 0);
				}
			}
		}

		// A lobby, with the lock held, after the members whose game is gone have been disconnected from
		// it, as Steam drops a client that is gone; null when no member is left.
		internal static LobbyRecord LoadLiveLobby(ulong id) {
			LobbyRecord lobby = Backend.LoadLobby(id);
			foreach (ulong member in lobby == null ? new List<ulong>() : new List<ulong>(lobby.Members)) {
				if (!Backend.IsRunning(member)) {
					RemoveMember(lobby, member, EChatMemberStateChange.k_EChatMemberStateChangeDisconnected);
				}
			}
			return lobby == null || lobby.Members.Count == 0 ? null : lobby;
		}

		// Sends an event about the lobby to every member but skip.
		static void NotifyMembers(LobbyRecord lobby, int kind, ulong subject, uint value, ulong skip) {
			foreach (ulong member in lobby.Members) {
				if (member != skip) {
					Backend.SendEvent(member, kind, lobby.Id, subject, value, null, 0);
				}
			}
		}

		public static int GetNumLobbyMembers(CSteamID steamIDLobby) {
			LobbyRecord lobby = Backend.LoadLobby(steamIDLobby.m_SteamID);
			return lobby == null ? 0 : lobby.Members.Count;
		}

		public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) {
			LobbyRecord lobby = Backend.LoadLobby(steamIDLobby.m_SteamID);
			if (lobby == null || iMember < 0 || iMember >= lobby.Members.Count) {
				return CSteamID.Nil;
			}
			return new CSteamID(lobby.Members[iMember]);
		}

		public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) {
			LobbyRecord lobby = Backend.LoadLobby(steamIDLobby.m_SteamID);
			return lobby == null ? CSteamID.Nil : new CSteamID(lobby.Owner);
		}

		public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) {
			LobbyRecord lobby = Backend.LoadLobby(steamIDLobby.m_SteamID);
			return lobby == null ? "" : Lookup(lobby.Data, pchKey);
		}

		public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) {
			return SetData(steamIDLobby.m_SteamID, true, pchKey, pchValue);
		}

		public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey) {
			LobbyRecord lobby = Backend.LoadLobby(steamIDLobby.m_SteamID);
			Dictionary<string, string> data;
			if (lobby == null || !lobby.MemberData.TryGetValue(steamIDUser.m_SteamID, out data)) {
				return "";
			}
			return Lookup(data, pchKey);
		}

		public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue) {
			SetData(steamIDLobby.m_SteamID, false, pchKey, pchValue);
		}

		static string Lookup(Dictionary<string, string> data, string key) {
			string value;
			return key != null && data.TryGetValue(key, out value) ? value : "";
		}

		// Sets lobby data (owner only) or the caller's own member data; every member hears of a change.
		static bool SetData(ulong lobbyId, bool lobbyData, string key, string value) {
			ulong me = Backend.User.m_SteamID;
			if (key == null || !Backend.Lock()) {
				return false;
			}
			value = value == null ? "" : value;
			LobbyRecord lobby = Backend.LoadLobby(lobbyId);
			Dictionary<string, string> data = null;
			if (lobby != null && lobbyData && lobby.Owner == me) {
				data = lobby.Data;
			} else if (lobby != null && !lobbyData && lobby.Members.Contains(me)) {
				data = lobby.MemberData[me];
			}
			bool done = data != null && data.ContainsKey(key) && data[key] == value;
			if (data != null && !done) {
				data[key] = value;
				done = Backend.SaveLobby(lobby);
				if (done) {
					NotifyMembers(lobby, Backend.EventLobbyData, 0, 1, 0);
				}
			}
			Backend.Unlock();
			return done;
		}

		public static void AddRequestLobbyListNearValueFilter(string pchKeyToMatch, int nValueToBeCloseTo) {
			Backend.FilterKey = pchKeyToMatch;
			Backend.FilterValue = nValueToBeCloseTo;
		}

		public static SteamAPICall_t RequestLobbyList() {
			SteamAPICall_t call = Backend.NextCall();
			List<LobbyRecord> found = new List<LobbyRecord>();
			foreach (string name in Backend.Lock() ? Backend.List("lobbies") : new List<string>()) {
				ulong id;
				LobbyRecord lobby = ulong.TryParse(name, out id) ? LoadLiveLobby(id) : null;
				if (lobby != null && lobby.Type == (int)ELobbyType.k_ELobbyTypePublic && lobby.Members.Count < lobby.Max) {
					found.Add(lobby);
				}
			}
			Backend.Unlock();
			string key = Backend.FilterKey;
			int target = Backend.FilterValue;
			Backend.FilterKey = null;
			found.Sort(delegate(LobbyRecord a, LobbyRecord b) {
				int byDistance = Distance(a, key, target).CompareTo(Distance(b, key, target));
				return byDistance != 0 ? byDistance : a.Id.CompareTo(b.Id);
			});
			Backend.LobbyList = new List<ulong>();
			foreach (LobbyRecord lobby in found) {
				Backend.LobbyList.Add(lobby.Id);
			}
			LobbyMatchList_t list = new LobbyMatchList_t();
			list.m_nLobbiesMatching = (uint)found.Count;
			Backend.QueueResult(call, list);
			return call;
		}

		// |value - target| for the lobby's value of key; lobbies without a number sort last.
		static long Distance(LobbyRecord lobby, string key, int target) {
			int value;
			if (key == null || !int.TryParse(Lookup(lobby.Data, key), out value)) {
				return long.MaxValue;
			}
			return Math.Abs((long)value - target);
		}

		public static CSteamID GetLobbyByIndex(int iLobby) {
			if (iLobby < 0 || iLobby >= Backend.LobbyList.Count) {
				return CSteamID.Nil;
			}
			return new CSteamID(Backend.LobbyList[iLobby]);
		}
	}

	public static class SteamNetworking {
		public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel) {
			// eP2PSendType is ignored: every packet is delivered the same way, whatever
			// reliability Steam would give the chosen send type.
			if (pubData == null || cubData > pubData.Length) {
				return false;
			}
			Backend.Sessions.Add(steamIDRemote.m_SteamID);
			return Backend.SendEvent(steamIDRemote.m_SteamID, Backend.EventPacket, Backend.User.m_SteamID, 0, (uint)nChannel, pubData, (int)cubData);
		}

		public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote) {
			Backend.Sessions.Add(steamIDRemote.m_SteamID);
			Backend.Queued.AddRange(Backend.Waiting.FindAll(delegate(Packet p) { return p.Sender == steamIDRemote.m_SteamID; }));
			Backend.Waiting.RemoveAll(delegate(Packet p) { return p.Sender == steamIDRemote.m_SteamID; });
			return true;
		}

		public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote) {
			Backend.Sessions.Remove(steamIDRemote.m_SteamID);
			Backend.Waiting.RemoveAll(delegate(Packet p) { return p.Sender == steamIDRemote.m_SteamID; });
			Backend.Queued.RemoveAll(delegate(Packet p) { return p.Sender == steamIDRemote.m_SteamID; });
			return true;
		}

		public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel) {
			Packet packet = Backend.Queued.Find(delegate(Packet p) { return p.Channel == nChannel; });
			pcubMsgSize = packet == null ? 0 : (uint)packet.Data.Length;
			return packet != null;
		}

		public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel) {
			Packet packet = Backend.Queued.Find(delegate(Packet p) { return p.Channel == nChannel; });
			pcubMsgSize = 0;
			psteamIDRemote = CSteamID.Nil;
			if (packet == null || pubDest == null) {
				return false;
			}
			Backend.Queued.Remove(packet);
			pcubMsgSize = (uint)Math.Min(Math.Min(cubDest, (uint)pubDest.Length), (uint)packet.Data.Length);
			Array.Copy(packet.Data, pubDest, (int)pcubMsgSize);
			psteamIDRemote = new CSteamID(packet.Sender);
			return true;
		}
	}

	public static class SteamUserStats {
		/// <summary>
		/// Any name is accepted here, where Steam returns false for a stat not defined for the game
		/// or before RequestCurrentStats has completed.
		/// </summary>
		public static bool SetStat(string pchName, int nData) {
			if (pchName != null) {
				Backend.Stats[pchName] = nData;
			}
			return pchName != null;
		}

		/// <summary>
		/// Writes at once and posts no UserStatsStored_t, which Steam sends when storing finishes.
		/// </summary>
		public static bool StoreStats() {
			string text = "";
			foreach (KeyValuePair<string, int> stat in Backend.Stats) {
				text += stat.Key + " " + stat.Value + "\n";
			}
			return Backend.WriteText("stats", Backend.User.ToString(), text);
		}

		// A leaderboard's handle is a hash (FNV-1a) of its name.
		public static SteamAPICall_t FindLeaderboard(string pchLeaderboardName) {
			SteamAPICall_t call = Backend.NextCall();
			LeaderboardFindResult_t result = new LeaderboardFindResult_t();
			ulong handle = 14695981039346656037UL;
			foreach (char ch in pchLeaderboardName == null ? "" : pchLeaderboardName) {
				handle = (handle ^ ch) * 1099511628211UL;
			}
			// Any name is created on first lookup, so m_bLeaderboardFound is set whenever the
			// write succeeds; Steam's FindLeaderboard reports a missing leaderboard as not found.
			if (pchLeaderboardName != null && Backend.Lock()) {
				if (Backend.Read("leaderboards", handle.ToString()) != null || Backend.WriteText("leaderboards", handle.ToString(), pchLeaderboardName + "\n")) {
					result.m_hSteamLeaderboard.m_SteamLeaderboard = handle;
					result.m_bLeaderboardFound = 1;
				}
				Backend.Unlock();
			}
			Backend.QueueResult(call, result);
			return call;
		}

		// Keeps the user's best score; the rank is 1 + the number of users with a higher kept score.
		public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount) {
			// The upload method and score details are ignored, so ForceUpdate also keeps the
			// better score.
			SteamAPICall_t call = Backend.NextCall();
			LeaderboardScoreUploaded_t result = new LeaderboardScoreUploaded_t();
			string file = hSteamLeaderboard.m_SteamLeaderboard.ToString();
			string me = Backend.User.ToString();
			string text = Backend.Lock() ? Backend.ReadText("leaderboards", file) : null;
			if (text != null) {
				// The "<user> <score>" lines after the leaderboard's name.
				Dictionary<string, long> scores = Backend.ReadNumbers(text, 1);
				if (!scores.ContainsKey(me) || nScore > scores[me]) {
					scores[me] = nScore;
				}
				string board = text.Split('\n')[0] + "\n";
				int rank = 1;
				foreach (KeyValuePair<string, long> score in scores) {
					board += score.Key + " " + score.Value + "\n";
					rank += score.Value > scores[me] ? 1 : 0;
				}
				if (Backend.WriteText("leaderboards", file, board)) {
					result.m_bSuccess = 1;
					result.m_nGlobalRankNew = rank;
				}
			}
			Backend.Unlock();
			Backend.QueueResult(call, result);
			return call;
		}
	}
}
