using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One player's game, loaded into an assembly load context of its own so that players in one test have
/// their own engine, Steam user and statics, and meet through one shared Steam folder. The test steps
/// their frames. Without a scene it is a bare Steam user with the game's classes at hand.
/// </summary>
public class Player {
	public readonly dynamic Engine;
	public readonly dynamic Scene;
	public readonly dynamic Manager;
	readonly Assembly game;
	readonly Assembly standIns;

	public Player(string folder, ulong steamId, string name, bool scene = true) {
		Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", steamId.ToString());
		Environment.SetEnvironmentVariable("STEAM_STANDIN_NAME", name);
		Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", Path.Combine(folder, "steam"));
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
		Context context = new Context();
		game = context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "Game.dll"));
		standIns = context.LoadFromAssemblyName(new AssemblyName("StandIns"));
		if (!scene) {
			Call("Steamworks.SteamAPI", "Init");
			return;
		}
		object engine = null;
		Action build = delegate { engine = game.GetType("GameScene").GetMethod("Build").Invoke(null, null); };
		Call("UnityEngine.StandInHost", "Load", build);
		Engine = engine;
		Scene = Engine.multiplayerScene;
		Manager = Scene.multiManager;
		Step(0.02f);
	}

	class Context : AssemblyLoadContext {
		protected override Assembly Load(AssemblyName name) {
			return name.Name == "StandIns" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "StandIns.dll")) : null;
		}
	}

	public static string NewFolder() {
		string folder = Path.Combine(Path.GetTempPath(), "h2h-tests", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		return folder;
	}

	/// <summary>A game or stand-in type, by name.</summary>
	public Type Find(string type) {
		return game.GetType(type) ?? standIns.GetType(type);
	}

	/// <summary>A static method of a game or stand-in type, by name.</summary>
	public object Call(string type, string method, params object[] args) {
		return Find(type).GetMethod(method, Array.ConvertAll(args, a => a.GetType())).Invoke(null, args);
	}

	/// <summary>An object of a game or stand-in type.</summary>
	public dynamic New(string type, params object[] args) {
		return Activator.CreateInstance(Find(type), args);
	}

	public dynamic Enum(string type, string value) {
		return System.Enum.Parse(Find(type), value);
	}

	public dynamic Network {
		get { return ((dynamic)game.GetType("Platform").GetField("Current").GetValue(null)).Network; }
	}

	public string State {
		get { return Manager.ClientState.ToString(); }
	}

	public bool Shows(string panel) {
		return Engine.shownPanels.Contains((dynamic)Enum("PanelId", panel));
	}

	public string Status {
		get { return Scene.statusMsg.Text; }
	}

	/// <summary>A click on a button that calls the scene's method; false while input is blocked.</summary>
	public bool Click(string method) {
		dynamic ui = standIns.GetType("UIManager").GetProperty("instance").GetValue(null);
		return ui.Click(Scene, method);
	}

	public void Key(bool left) {
		Call("UnityEngine.StandInHost", "PressKey", Enum("UnityEngine.KeyCode", left ? "LeftArrow" : "RightArrow"));
	}

	/// <summary>A chop that the branch coming down cannot kill, or, with dying, one that it kills.</summary>
	public bool SafeChop(bool dying = false) {
		dynamic pieces = Engine.environment.getTreeManager(0).tree.pieces;
		bool left = pieces[1].ToString() != "Left";
		if (dying) {
			string next = pieces[1].ToString();
			if (next == "None") {
				return false;
			}
			left = next == "Left";
		}
		Key(left);
		return true;
	}

	/// <summary>The next packet on channel 0, or null.</summary>
	public byte[] ReadPacket() {
		Type networking = standIns.GetType("Steamworks.SteamNetworking");
		object[] size = { 0u, 0 };
		if (!(bool)networking.GetMethod("IsP2PPacketAvailable").Invoke(null, size)) {
			return null;
		}
		byte[] packet = new byte[(uint)size[0]];
		networking.GetMethod("ReadP2PPacket").Invoke(null, new object[] { packet, size[0], 0u, null, 0 });
		return packet;
	}

	public void Step(float seconds) {
		Call("UnityEngine.StandInHost", "Step", seconds);
	}

	public void Quit() {
		Call("UnityEngine.StandInHost", "Quit");
	}

	/// <summary>Steps the players a frame at a time until the condition holds; false if time runs out first.</summary>
	public static bool RunUntil(Func<bool> condition, float seconds, params Player[] players) {
		for (float time = 0; time < seconds; time += 1f / 30) {
			if (condition()) {
				return true;
			}
			foreach (Player player in players) {
				player.Step(1f / 30);
			}
		}
		return condition();
	}

	public static void Run(float seconds, params Player[] players) {
		RunUntil(() => false, seconds, players);
	}

	public const ulong AliceId = 76561198000000001;
	public const ulong BobId = 76561198000000002;

	/// <summary>Alice creates a lobby, Bob quick-plays into it; both are waiting for ready.</summary>
	public static Player[] Meet(string folder) {
		Player alice = new Player(folder, AliceId, "Alice");
		Player bob = new Player(folder, BobId, "Bob");
		alice.Click("CreateLobby");
		Assert.True(RunUntil(() => alice.State == "WaitingForOponent", 5, alice, bob));
		bob.Click("QuickPlay");
		Assert.True(RunUntil(() => alice.State == "WaitingForReady" && bob.State == "WaitingForReady", 10, alice, bob));
		return new Player[] { alice, bob };
	}

	/// <summary>Both pick their lumberjack and get ready; the round starts.</summary>
	public static void StartMatch(Player alice, Player bob) {
		alice.Click("OnTimberSelected");
		bob.Click("OnTimberSelected");
		Assert.True(RunUntil(() => alice.State == "Playing" && bob.State == "Playing", 10, alice, bob));
	}

	/// <summary>Alice, the owner, out-chops Bob until the stripe reaches his side.</summary>
	public static void WinByStripe(Player alice, Player bob) {
		for (int i = 0; i < 8; i++) {
			alice.SafeChop();
			Run(0.1f, alice, bob);
		}
		Assert.True(RunUntil(() => alice.State == "Died" && bob.State == "Died", 5, alice, bob));
	}
}
