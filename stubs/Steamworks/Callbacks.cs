// Stand-in for Steam (Steamworks.NET): Callback<T>, CallResult<T> and SteamAPI (Init, RunCallbacks, Shutdown).
using System;
using System.IO;
using System.Collections.Generic;

namespace Steamworks {
	public class Callback<T> {
		public delegate void DispatchDelegate(T param);

		static List<Callback<T>> s_callbacks = new List<Callback<T>>();

		DispatchDelegate m_func;

		/// <summary>
		/// Callbacks made here stay in the static list for the life of the process, as this stub
		/// has no Unregister or Dispose, unlike the Callback class of Steamworks.NET.
		/// </summary>
		public static Callback<T> Create(DispatchDelegate func) {
			Callback<T> callback = new Callback<T>();
			callback.m_func = func;
			s_callbacks.Add(callback);
			return callback;
		}

		internal static void Dispatch(T param) {
			List<Callback<T>> callbacks = new List<Callback<T>>(s_callbacks);
			foreach (Callback<T> callback in callbacks) {
				if (callback.m_func != null) {
					callback.m_func(param);
				}
			}
		}
	}

	public class CallResult<T> {
		public delegate void APIDispatchDelegate(T param, bool bIOFailure);

		// Which CallResult waits for which call handle.
		static Dictionary<ulong, CallResult<T>> s_waiting = new Dictionary<ulong, CallResult<T>>();

		APIDispatchDelegate m_func;
		ulong m_handle;

		public static CallResult<T> Create(APIDispatchDelegate func) {
			CallResult<T> result = new CallResult<T>();
			result.m_func = func;
			return result;
		}

		public void Set(SteamAPICall_t hAPICall) {
			CallResult<T> current;
			if (m_handle != 0 && s_waiting.TryGetValue(m_handle, out current) && current == this) {
				s_waiting.Remove(m_handle);
			}
			m_handle = hAPICall.m_SteamAPICall;
			s_waiting[m_handle] = this;
		}

		internal static void Dispatch(ulong handle, T result) {
			CallResult<T> target;
			if (!s_waiting.TryGetValue(handle, out target)) {
				return;
			}
			s_waiting.Remove(handle);
			target.m_handle = 0;
			if (target.m_func != null) {
				// The I/O failure flag is always false in this stub, whereas Steamworks.NET passes
				// true when a call's result could not be fetched.
				target.m_func(result, false);
			}
		}
	}

	public static class SteamAPI {
		static bool s_initialized;
		static bool s_hooked;
		static bool s_running;
		static int s_calls;

		/// <summary>
		/// Init here needs no Steam client: the user id, name and folder come from environment
		/// variables or defaults, and it fails only when the folder cannot be created, whereas
		/// Steamworks.NET's Init fails when no Steam client is running.
		/// </summary>
		public static bool Init() {
			if (s_initialized) {
				Shutdown();
			}
			ulong id;
			if (!ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_USER"), out id) || id == 0) {
				id = 76561197960265728UL + (ulong)Environment.ProcessId;
			}
			string name = Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME");
			if (string.IsNullOrEmpty(name)) {
				string digits = id.ToString();
				name = "Player" + digits.Substring(Math.Max(0, digits.Length - 4));
			}
			string dir = Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
			if (string.IsNullOrEmpty(dir)) {
				dir = Path.Combine(Path.GetTempPath(), "steam-standin");
			}
			try {
				Directory.CreateDirectory(dir);
			} catch (IOException) {
				return false;
			} catch (UnauthorizedAccessException) {
				return false;
			}
			Backend.Reset(dir, id, name);
			Backend.WriteUser(true);
			if (!s_hooked) {
				s_hooked = true;
				AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
			}
			s_initialized = true;
			return true;
		}

		public static void Shutdown() {
			if (!s_initialized) {
				return;
			}
			s_initialized = false;
			List<ulong> lobbies = new List<ulong>(Backend.Lobbies);
			foreach (ulong lobby in lobbies) {
				SteamMatchmaking.LeaveLobby(new CSteamID(lobby));
			}
			Backend.WriteUser(false);
			Backend.DeleteInbox();
		}

		static void OnProcessExit(object sender, EventArgs e) {
			Shutdown();
		}

		// Delivers the local events and the inbox files queued so far, merged by their keys (= send order).
		// Events caused by the handlers are queued anew and delivered at a later call.
		public static void RunCallbacks() {
			if (s_running) {
				return;
			}
			s_running = true;
			try {
				List<PendingEvent> events = Backend.Pending;
				Backend.Pending = new List<PendingEvent>();
				foreach (string file in Backend.List(Backend.InboxFolder())) {
					PendingEvent inboxEvent = new PendingEvent();
					inboxEvent.Key = Path.GetFileNameWithoutExtension(file);
					inboxEvent.File = file;
					events.Add(inboxEvent);
				}
				events.Sort(delegate(PendingEvent a, PendingEvent b) { return string.CompareOrdinal(a.Key, b.Key); });
				foreach (PendingEvent pending in events) {
					if (pending.File != null) {
						Deliver(pending.File);
					} else {
						Run(pending.Run);
					}
				}
				RequestSessions();
				// Every 30th call, members whose game is gone are taken out of this user's lobbies.
				if (++s_calls % 30 == 0 && Backend.Lock()) {
					foreach (ulong lobby in Backend.Lobbies) {
						SteamMatchmaking.LoadLiveLobby(lobby);
					}
					Backend.Unlock();
				}
			} finally {
				s_running = false;
			}
		}

		static void Run(Action handler) {
			try {
				handler();
			} catch (Exception e) {
				Console.WriteLine("Steam: a callback handler threw: " + e);
			}
		}

		static void Deliver(string file) {
			string folder = Backend.InboxFolder();
			byte[] bytes = Backend.Read(folder, file);
			Backend.Delete(folder, file);
			if (bytes == null) {
				return;
			}
			int kind = 0;
			ulong a = 0, b = 0;
			uint c = 0;
			byte[] data = null;
			BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
			bool read = Backend.Try(delegate() {
				kind = reader.ReadInt32();
				a = reader.ReadUInt64();
				b = reader.ReadUInt64();
				c = reader.ReadUInt32();
				data = reader.ReadBytes(reader.ReadInt32());
			});
			if (!read) {
				return;
			}
			if (kind == Backend.EventLobbyData) {
				LobbyDataUpdate_t update = new LobbyDataUpdate_t();
				update.m_bSuccess = (byte)c;
				Run(delegate() { Callback<LobbyDataUpdate_t>.Dispatch(update); });
			} else if (kind == Backend.EventLobbyChat) {
				LobbyChatUpdate_t chat = new LobbyChatUpdate_t();
				chat.m_ulSteamIDUserChanged = b;
				chat.m_rgfChatMemberStateChange = c;
				Run(delegate() { Callback<LobbyChatUpdate_t>.Dispatch(chat); });
			} else if (kind == Backend.EventJoinRequest) {
				GameLobbyJoinRequested_t request = new GameLobbyJoinRequested_t();
				request.m_steamIDLobby = new CSteamID(a);
				if (Backend.Lobbies.Count == 0 && !Backend.LeftLobbies.Contains(a)) {
					Run(delegate() { Callback<GameLobbyJoinRequested_t>.Dispatch(request); });
				}
			} else if (kind == Backend.EventPacket) {
				Packet packet = new Packet();
				packet.Sender = a;
				packet.Channel = (int)c;
				packet.Data = data;
				if (Backend.Sessions.Contains(a)) {
					Backend.Queued.Add(packet);
				} else {
					Backend.Waiting.Add(packet);
				}
			}
		}

		// Raises P2PSessionRequest_t once for every user whose packets wait for an accepted session.
		static void RequestSessions() {
			List<ulong> senders = new List<ulong>();
			foreach (Packet packet in Backend.Waiting) {
				if (!senders.Contains(packet.Sender)) {
					senders.Add(packet.Sender);
				}
			}
			foreach (ulong sender in senders) {
				P2PSessionRequest_t request = new P2PSessionRequest_t();
				request.m_steamIDRemote = new CSteamID(sender);
				Run(delegate() { Callback<P2PSessionRequest_t>.Dispatch(request); });
			}
		}
	}
}
