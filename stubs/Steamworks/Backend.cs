// Stand-in for Steam (Steamworks.NET): the shared-folder backend and this user's local state.
// Users meet through one shared folder (STEAM_STANDIN_DIR); everything shared lives there:
//   lock                     held (FileShare.None) around every read-modify-write of shared files
//   users/<id>               a known user: "<process id> <1 running|0> <persona name>"
//   inbox/<id>/<key>.evt     events for a user; sorting the names gives the send order
//   lobbies/<id>             a lobby (binary): owner, type, max members, data, members in join order with their data
//   tickets/<issuer>-<id>    an auth ticket: one byte, 1 valid / 0 cancelled
//   stats/<id>               the stats a user stored: "<name> <value>" lines
//   leaderboards/<handle>    a leaderboard: its name, then "<user> <kept score>" lines
// Files are written atomically (temp file, then move), so readers without the lock never see half files.
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Steamworks {
	internal class LobbyRecord {
		public ulong Id;
		public ulong Owner;
		public int Type;
		public int Max;
		public Dictionary<string, string> Data = new Dictionary<string, string>();
		public List<ulong> Members = new List<ulong>();
		public Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
	}

	internal class Packet {
		public ulong Sender;
		public int Channel;
		public byte[] Data;
	}

	// An event waiting for RunCallbacks: an inbox file, or a local action when File is null.
	internal class PendingEvent {
		public string Key;
		public string File;
		public Action Run;
	}

	internal static class Backend {
		public const int EventLobbyData = 1;
		public const int EventLobbyChat = 2;
		public const int EventJoinRequest = 3;
		public const int EventPacket = 4;

		// This user's local state; Reset starts it afresh.
		public static string Dir;
		public static CSteamID User;
		public static string Name;
		public static List<PendingEvent> Pending = new List<PendingEvent>();
		public static List<ulong> Lobbies = new List<ulong>();
		public static HashSet<ulong> LeftLobbies = new HashSet<ulong>();
		public static HashSet<ulong> Sessions = new HashSet<ulong>();
		public static List<Packet> Waiting = new List<Packet>();
		public static List<Packet> Queued = new List<Packet>();
		public static Dictionary<ulong, ulong> AuthSessions = new Dictionary<ulong, ulong>();
		public static Dictionary<uint, ulong> Tickets = new Dictionary<uint, ulong>();
		public static List<ulong> Images = new List<ulong>();
		public static List<ulong> LobbyList = new List<ulong>();
		public static string FilterKey;
		public static int FilterValue;
		public static Dictionary<string, int> Stats = new Dictionary<string, int>();
		public static Random Rng = new Random();

		static ulong s_counter;
		static long s_lastTicks;
		static FileStream s_lock;
		static int s_lockDepth;

		public static void Reset(string dir, ulong user, string name) {
			Dir = dir;
			User = new CSteamID(user);
			Name = name;
			Pending = new List<PendingEvent>();
			Lobbies = new List<ulong>();
			LeftLobbies = new HashSet<ulong>();
			Sessions = new HashSet<ulong>();
			Waiting = new List<Packet>();
			Queued = new List<Packet>();
			AuthSessions = new Dictionary<ulong, ulong>();
			Tickets = new Dictionary<uint, ulong>();
			Images = new List<ulong>();
			LobbyList = new List<ulong>();
			FilterKey = null;
			Stats = new Dictionary<string, int>();
			foreach (KeyValuePair<string, long> stat in ReadNumbers(ReadText("stats", User.ToString()) ?? "", 0)) {
				Stats[stat.Key] = (int)stat.Value;
			}
		}

		// The "<name> <number>" lines of a text, from line first on.
		public static Dictionary<string, long> ReadNumbers(string text, int first) {
			Dictionary<string, long> numbers = new Dictionary<string, long>();
			string[] lines = text.Split('\n');
			for (int i = first; i < lines.Length; i++) {
				string[] parts = lines[i].Split(' ');
				long number;
				if (parts.Length == 2 && long.TryParse(parts[1], out number)) {
					numbers[parts[0]] = number;
				}
			}
			return numbers;
		}

		public static ulong NextId() {
			s_counter++;
			return s_counter;
		}

		public static SteamAPICall_t NextCall() {
			SteamAPICall_t call = new SteamAPICall_t();
			call.m_SteamAPICall = NextId();
			return call;
		}

		// Event keys sort in send order: UTC ticks (kept increasing), a sequence number, the sender.
		public static string NextKey() {
			long ticks = Math.Max(DateTime.UtcNow.Ticks, s_lastTicks + 1);
			s_lastTicks = ticks;
			return ticks.ToString("D19") + "-" + NextId().ToString("D10") + "-" + User.m_SteamID.ToString("D20");
		}

		public static void QueueAction(Action action) {
			PendingEvent pending = new PendingEvent();
			pending.Key = NextKey();
			pending.Run = action;
			Pending.Add(pending);
		}

		public static void QueueCallback<T>(T param) {
			QueueAction(delegate() { Callback<T>.Dispatch(param); });
		}

		public static void QueueResult<T>(SteamAPICall_t call, T result) {
			QueueAction(delegate() { CallResult<T>.Dispatch(call.m_SteamAPICall, result); });
		}

		// Takes the folder's lock file, retrying while another user holds it (nested calls just count).
		public static bool Lock() {
			if (s_lockDepth > 0) {
				s_lockDepth++;
				return true;
			}
			for (int attempt = 0; Dir != null && attempt < 2000; attempt++) {
				try {
					s_lock = new FileStream(Path.Combine(Dir, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
					s_lockDepth = 1;
					return true;
				} catch (DirectoryNotFoundException) {
					return false;
				} catch (UnauthorizedAccessException) {
					return false;
				} catch (IOException) {
					Thread.Sleep(2);
				}
			}
			return false;
		}

		// Releases the lock; does nothing when it is not held (so it may follow a failed Lock).
		public static void Unlock() {
			if (s_lockDepth > 0 && --s_lockDepth == 0) {
				s_lock.Dispose();
				s_lock = null;
			}
		}

		// Runs a file operation on the shared folder; false if there is none or the operation failed.
		public static bool Try(Action operation) {
			try {
				if (Dir != null) {
					operation();
					return true;
				}
			} catch (IOException) {
			} catch (UnauthorizedAccessException) {
			}
			return false;
		}

		public static byte[] Read(string folder, string name) {
			byte[] bytes = null;
			Try(delegate() { bytes = File.ReadAllBytes(Path.Combine(Dir, folder, name)); });
			return bytes;
		}

		public static string ReadText(string folder, string name) {
			byte[] bytes = Read(folder, name);
			return bytes == null ? null : Encoding.UTF8.GetString(bytes);
		}

		public static bool Write(string folder, string name, byte[] data) {
			// The shared folder itself is never re-created here: once it is gone, writes fail.
			string tmp = Guid.NewGuid().ToString("N") + ".tmp";
			bool written = Directory.Exists(Dir) && Try(delegate() {
				Directory.CreateDirectory(Path.Combine(Dir, folder));
				File.WriteAllBytes(Path.Combine(Dir, folder, tmp), data);
				File.Move(Path.Combine(Dir, folder, tmp), Path.Combine(Dir, folder, name), true);
			});
			if (!written) {
				Delete(folder, tmp);
			}
			return written;
		}

		public static bool WriteText(string folder, string name, string text) {
			return Write(folder, name, Encoding.UTF8.GetBytes(text));
		}

		public static void Delete(string folder, string name) {
			Try(delegate() { File.Delete(Path.Combine(Dir, folder, name)); });
		}

		// The file names in a folder, sorted ordinally, without temp files.
		public static List<string> List(string folder) {
			List<string> names = new List<string>();
			Try(delegate() {
				foreach (string path in Directory.GetFiles(Path.Combine(Dir, folder))) {
					if (!path.EndsWith(".tmp")) {
						names.Add(Path.GetFileName(path));
					}
				}
			});
			names.Sort(string.CompareOrdinal);
			return names;
		}

		public static string InboxFolder() {
			return Path.Combine("inbox", User.m_SteamID.ToString());
		}

		public static void DeleteInbox() {
			Try(delegate() { Directory.Delete(Path.Combine(Dir, InboxFolder()), true); });
		}

		// Puts an event in a user's inbox; data (its first length bytes) is only used for packets.
		public static bool SendEvent(ulong to, int kind, ulong a, ulong b, uint c, byte[] data, int length) {
			BinaryWriter writer = new BinaryWriter(new MemoryStream());
			writer.Write(kind);
			writer.Write(a);
			writer.Write(b);
			writer.Write(c);
			writer.Write(length);
			writer.Write(data == null ? new byte[0] : data, 0, length);
			return Write(Path.Combine("inbox", to.ToString()), NextKey() + ".evt", ((MemoryStream)writer.BaseStream).ToArray());
		}

		public static void WriteUser(bool running) {
			WriteText("users", User.ToString(), Environment.ProcessId + " " + (running ? "1" : "0") + " " + Name);
		}

		// Every other known user that is running.
		public static List<ulong> RunningFriends() {
			List<ulong> friends = new List<ulong>();
			foreach (string name in List("users")) {
				ulong id;
				if (ulong.TryParse(name, out id) && id != User.m_SteamID && IsRunning(id)) {
					friends.Add(id);
				}
			}
			return friends;
		}

		// Whether the user is recorded running and its process is alive.
		public static bool IsRunning(ulong user) {
			int pid;
			string text = ReadText("users", user.ToString());
			string[] parts = text == null ? new string[0] : text.Split(' ');
			return parts.Length > 1 && parts[1] == "1" && int.TryParse(parts[0], out pid) && IsAlive(pid);
		}

		static bool IsAlive(int pid) {
			try {
				Process.GetProcessById(pid).Dispose();
				return true;
			} catch (ArgumentException) {
				return false;
			} catch (InvalidOperationException) {
				return false;
			}
		}

		public static LobbyRecord LoadLobby(ulong id) {
			byte[] bytes = Read("lobbies", id.ToString());
			if (bytes == null) {
				return null;
			}
			LobbyRecord lobby = new LobbyRecord();
			BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
			bool read = Try(delegate() {
				lobby.Id = reader.ReadUInt64();
				lobby.Owner = reader.ReadUInt64();
				lobby.Type = reader.ReadInt32();
				lobby.Max = reader.ReadInt32();
				lobby.Data = ReadMap(reader);
				for (int count = reader.ReadInt32(); count > 0; count--) {
					ulong member = reader.ReadUInt64();
					lobby.Members.Add(member);
					lobby.MemberData[member] = ReadMap(reader);
				}
			});
			return read ? lobby : null;
		}

		public static bool SaveLobby(LobbyRecord lobby) {
			BinaryWriter writer = new BinaryWriter(new MemoryStream());
			writer.Write(lobby.Id);
			writer.Write(lobby.Owner);
			writer.Write(lobby.Type);
			writer.Write(lobby.Max);
			WriteMap(writer, lobby.Data);
			writer.Write(lobby.Members.Count);
			foreach (ulong member in lobby.Members) {
				writer.Write(member);
				WriteMap(writer, lobby.MemberData[member]);
			}
			return Write("lobbies", lobby.Id.ToString(), ((MemoryStream)writer.BaseStream).ToArray());
		}

		static Dictionary<string, string> ReadMap(BinaryReader reader) {
			Dictionary<string, string> map = new Dictionary<string, string>();
			for (int count = reader.ReadInt32(); count > 0; count--) {
				string key = reader.ReadString();
				map[key] = reader.ReadString();
			}
			return map;
		}

		static void WriteMap(BinaryWriter writer, Dictionary<string, string> map) {
			writer.Write(map.Count);
			foreach (KeyValuePair<string, string> pair in map) {
				writer.Write(pair.Key);
				writer.Write(pair.Value);
			}
		}
	}
}
