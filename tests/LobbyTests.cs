/*
 * Drives the game's lobby flow end to end through Player objects, each test clicking named
 * buttons, advancing time with Player.Run or Player.RunUntil until a state, status text or panel
 * appears, and then asserting on lobby data and scene objects. Players made with the same folder
 * are expected to find and join each other's lobbies, so every test takes a fresh folder from
 * Player.NewFolder to stay apart from the others. Raw builds a bare lobby by calling
 * Steamworks.SteamMatchmaking directly, so a test can publish incomplete or malformed lobby data.
 * Tests that need two joined players start from Player.Meet, and those that need a running match
 * also call Player.StartMatch.
 */
using Xunit;

public class LobbyTests {
	/// <summary>
	/// Makes a lobby through direct matchmaking calls, not the game's buttons, so only the pairs in
	/// lobbyData are set on it. The pairs alternate key and value, and an odd count throws at
	/// lobbyData[i + 1]. GetLobbyByIndex(0) takes the first listed lobby, which is this one only
	/// while the folder holds no other lobby, so callers make Raw before any other player creates
	/// one.
	/// </summary>
	static Player Raw(string folder, params string[] lobbyData) {
		Player raw = new Player(folder, 76561198000000009, "Raw", false);
		raw.Call("Steamworks.SteamMatchmaking", "CreateLobby", raw.Enum("Steamworks.ELobbyType", "k_ELobbyTypePublic"), 2);
		raw.Call("Steamworks.SteamMatchmaking", "RequestLobbyList");
		object lobby = raw.Call("Steamworks.SteamMatchmaking", "GetLobbyByIndex", 0);
		for (int i = 0; i < lobbyData.Length; i += 2) {
			raw.Call("Steamworks.SteamMatchmaking", "SetLobbyData", lobby, lobbyData[i], lobbyData[i + 1]);
		}
		return raw;
	}

	[Fact]
	public void StartShowsTheMenuAndAClickReachesTheScene() {
		Player alice = new Player(Player.NewFolder(), Player.AliceId, "Alice");
		// A short run is enough for start-up to show the multiplayer and title panels, with no
		// click needed.
		Player.Run(0.1f, alice);
		Assert.True(alice.Shows("MultiplayerPanel") && alice.Shows("TitlePanel"));
		// Clicking back must swap the multiplayer panel for the main menu within the click itself,
		// as no run comes between.
		Assert.True(alice.Click("BackFromMultiplayer"));
		Assert.True(alice.Shows("MenuPanel") && !alice.Shows("MultiplayerPanel"));
	}

	[Fact]
	public void CreateLobbyPublishesItsDataAndWaits() {
		Player alice = new Player(Player.NewFolder(), Player.AliceId, "Alice");
		alice.Click("CreateLobby");
		// A second CreateLobby must be refused while the first creation is still pending.
		Assert.False(alice.Click("CreateLobby"));
		Assert.True(Player.RunUntil(() => alice.State == "WaitingForOponent", 5, alice));
		dynamic network = alice.Network;
		Assert.Equal("1.1", network.GetLobbyData("Version"));
		Assert.Equal("Alice's lobby", network.GetLobbyData("Name"));
		Assert.Equal(Player.AliceId.ToString(), network.GetLobbyData("SteamID"));
		// A new profile publishes skill 1000 and rank 0.
		Assert.Equal("1000", network.GetLobbyData("Skill"));
		Assert.Equal("0", network.GetLobbyData("Rank"));
		// EnvId must be 0, 1 or 2 and index environmentPrefabs, and the prefab it names must be
		// the active one, so the lobby data matches the scene shown.
		Assert.InRange(int.Parse(network.GetLobbyData("EnvId")), 0, 2);
		Assert.True(alice.Engine.environmentPrefabs[int.Parse(network.GetLobbyData("EnvId"))].activeSelf);
		Assert.True(int.Parse(network.GetLobbyData("Seed")) >= 0);
		Assert.Equal("Waiting for opponent...", alice.Status);
		Assert.True(alice.Shows("ShopPanel") && alice.Shows("LobbyPanel"));
		// ToggleReady is refused while no opponent is in the lobby;
		// OpponentCardThenLobbyAndReadyTexts shows it accepted once one is.
		Assert.False(alice.Click("ToggleReady"));
	}

	[Fact]
	public void InvitedRunningFriendJoinsAtOnce() {
		string folder = Player.NewFolder();
		Player alice = new Player(folder, Player.AliceId, "Alice");
		Player bob = new Player(folder, Player.BobId, "Bob");
		// Bob is already running in the same folder and clicks nothing; the invite alone must
		// bring both players to WaitingForReady.
		alice.Click("InviteFriend");
		Assert.True(Player.RunUntil(() => alice.State == "WaitingForReady" && bob.State == "WaitingForReady", 10, alice, bob));
		// The casts to ulong are needed because Network is dynamic, and Assert.Equal would
		// otherwise compare boxed values of unknown type.
		Assert.Equal((ulong)alice.Network.Lobby.m_SteamID, (ulong)bob.Network.Lobby.m_SteamID);
	}

	[Fact]
	public void QuickPlayJoinsAnOpenLobbyAndBuildsTheSameScene() {
		Player[] players = Player.Meet(Player.NewFolder());
		// Both sides build the tree from the lobby's Seed and EnvId, so slot 0's pieces must match
		// piece for piece.
		dynamic aliceTree = players[0].Engine.environment.getTreeManager(0).tree.pieces;
		dynamic bobTree = players[1].Engine.environment.getTreeManager(0).tree.pieces;
		Assert.Equal(string.Join(",", aliceTree), string.Join(",", bobTree));
		Assert.Equal("Alice", players[1].Scene.avatarNames[1].text);
	}

	[Fact]
	public void QuickPlayWithoutLobbiesCreatesOne() {
		Player alice = new Player(Player.NewFolder(), Player.AliceId, "Alice");
		alice.Click("QuickPlay");
		// With no lobby listed, QuickPlay first reports that no game was found and then creates a
		// lobby by itself, which WaitingForOponent confirms.
		Assert.True(Player.RunUntil(() => alice.Status.StartsWith("Game not found!"), 2, alice));
		Assert.True(Player.RunUntil(() => alice.State == "WaitingForOponent", 5, alice));
	}

	[Fact]
	public void QuickPlaySkipsTheLastOpponentsLobby() {
		string folder = Player.NewFolder();
		Player[] players = Player.Meet(folder);
		Player alice = players[0], bob = players[1];
		// A full match makes Alice Bob's last opponent; when Bob leaves, Alice's lobby reopens and
		// waits again.
		Player.StartMatch(alice, bob);
		bob.Click("LeaveLobby");
		Player carol = new Player(folder, 76561198000000003, "Carol");
		carol.Click("CreateLobby");
		Assert.True(Player.RunUntil(() => alice.State == "WaitingForOponent" && carol.State == "WaitingForOponent" && bob.State == "None", 5, alice, bob, carol));
		// Alice's lobby is nearer Bob's skill, so it is listed first.
		carol.Network.SetLobbyData("Skill", "5000");
		// Bob must end in Carol's lobby although Alice's is listed first, which shows that
		// QuickPlay passes over the lobby of his last opponent.
		bob.Click("QuickPlay");
		Assert.True(Player.RunUntil(() => bob.State == "WaitingForReady", 10, alice, bob, carol));
		Assert.Equal((ulong)carol.Network.Lobby.m_SteamID, (ulong)bob.Network.Lobby.m_SteamID);
	}

	[Fact]
	public void DeveloperJoinsAndNamesOnlyDeveloperLobbies() {
		string folder = Player.NewFolder();
		Player alice = new Player(folder, Player.AliceId, "Alice");
		alice.Click("CreateLobby");
		Assert.True(Player.RunUntil(() => alice.State == "WaitingForOponent", 5, alice));
		Player bob = new Player(folder, Player.BobId, "Bob");
		Player carol = new Player(folder, 76561198000000003, "Carol");
		((dynamic)bob.Call("LaunchOptions", "get_Instance")).developr = true;
		((dynamic)carol.Call("LaunchOptions", "get_Instance")).developr = true;
		// Bob and Carol both have developr set, so Bob's QuickPlay ignores Alice's ordinary lobby
		// and creates its own named FE_Developer; Carol, also flagged, must then join Bob's lobby
		// and not Alice's.
		bob.Click("QuickPlay");
		Assert.True(Player.RunUntil(() => bob.State == "WaitingForOponent", 10, alice, bob));
		Assert.Equal("FE_Developer", bob.Network.GetLobbyData("Name"));
		carol.Click("QuickPlay");
		Assert.True(Player.RunUntil(() => carol.State == "WaitingForReady", 10, alice, bob, carol));
		Assert.Equal((ulong)bob.Network.Lobby.m_SteamID, (ulong)carol.Network.Lobby.m_SteamID);
	}

	[Fact]
	public void SearchGameSelectsFromTheList() {
		string folder = Player.NewFolder();
		Player alice = new Player(folder, Player.AliceId, "Alice");
		alice.Click("CreateLobby");
		Player bob = new Player(folder, Player.BobId, "Bob");
		Assert.True(Player.RunUntil(() => alice.State == "WaitingForOponent", 5, alice, bob));
		// SearchGame is called on the manager directly, with no button, and with Alice's lobby
		// open it must reach SelectingLobby.
		bob.Manager.SearchGame();
		Assert.True(Player.RunUntil(() => bob.State == "SelectingLobby", 2, alice, bob));
	}

	[Fact]
	public void MemberLeavesALobbyWithoutSeedOrEnvironment() {
		// The first data set has no Seed; the second has a Seed but an EnvId of x, which is not a
		// number. Each must make Bob leave the lobby and end without one.
		foreach (string[] lobbyData in new string[][] { new string[] { "Version", "1.1", "EnvId", "0" }, new string[] { "Version", "1.1", "Seed", "7", "EnvId", "x" } }) {
			string folder = Player.NewFolder();
			// The Raw player is neither kept nor run; only its lobby is needed, so only Bob is
			// passed to RunUntil.
			Raw(folder, lobbyData);
			Player bob = new Player(folder, Player.BobId, "Bob");
			bob.Click("QuickPlay");
			Assert.True(Player.RunUntil(() => bob.State == "LeavingLobby", 5, bob));
			Assert.False(bob.Network.IsLobbyExist);
		}
	}

	[Fact]
	public void MembersAreReadUpToTheFirstIncompleteOne() {
		string folder = Player.NewFolder();
		// The owner has published no member data, so Bob, after it, is not read either.
		Raw(folder, "Version", "1.1", "EnvId", "0", "Seed", "7");
		Player bob = new Player(folder, Player.BobId, "Bob");
		bob.Click("QuickPlay");
		// Bob still reaches WaitingForLoadScene, and slot 0, the member whose data is missing,
		// shows a question mark.
		Assert.True(Player.RunUntil(() => bob.State == "WaitingForLoadScene", 5, bob));
		Assert.Equal("?", bob.Scene.avatarNames[0].text);
	}

	[Fact]
	public void OpponentCardThenLobbyAndReadyTexts() {
		string folder = Player.NewFolder();
		Player alice = new Player(folder, Player.AliceId, "Alice");
		Player bob = new Player(folder, Player.BobId, "Bob");
		alice.Click("CreateLobby");
		Assert.True(Player.RunUntil(() => alice.State == "WaitingForOponent", 5, alice, bob));
		bob.Click("QuickPlay");
		// Once Bob joins, Alice sees his card with name, rank and skill, and his lumberjack on her
		// side is the grey one until he picks one.
		Assert.True(Player.RunUntil(() => alice.Shows("OpponentPanel"), 5, alice, bob));
		Assert.StartsWith("Bob\nRank: 0\nSkill: 1000", alice.Scene.opponentPanel.info.Text);
		Assert.Equal("grey lumberjack", alice.Engine.environment.getTreeManager(1).lumberJack.renderer.material.mainTexture.name);
		// After 3 the card is still shown, and within one more it gives way to the lobby panel, so
		// it stays up between 3 and 4.
		Player.Run(3f, alice, bob);
		Assert.True(alice.Shows("OpponentPanel"));
		Assert.True(Player.RunUntil(() => alice.Shows("LobbyPanel") && !alice.Shows("OpponentPanel"), 1, alice, bob));
		Assert.Equal("Not ready", alice.Scene.avatarReadyText[1].Text);
		Player.Run(0.5f, alice, bob);
		// After a further 0.5, ToggleReady is accepted with an opponent present, unlike the
		// refusal in CreateLobbyPublishesItsDataAndWaits.
		Assert.True(alice.Click("ToggleReady"));
	}

	[Fact]
	public void PickedLumberjackAndReadyReachTheOtherSide() {
		Player[] players = Player.Meet(Player.NewFolder());
		// CurrentLumber set to 2 picks lumberjack 2; the other side must show that texture on the
		// opponent's tree manager and mark Alice ready, while Alice stays in WaitingForReady
		// because Bob is not ready.
		players[0].Engine.CurrentLumber = 2;
		players[0].Click("OnTimberSelected");
		Assert.True(Player.RunUntil(() => players[1].Scene.avatarReadyText[1].Text == "Ready", 2, players));
		Assert.Equal("lumberjack 2", players[1].Engine.environment.getTreeManager(1).lumberJack.renderer.material.mainTexture.name);
		Assert.Equal("WaitingForReady", players[0].State);
	}

	[Fact]
	public void OwnerReopensWhenTheOpponentLeaves() {
		Player[] players = Player.Meet(Player.NewFolder());
		string seed = players[0].Network.GetLobbyData("Seed");
		players[1].Click("LeaveLobby");
		// When the member leaves, the owner must return to waiting with a new Seed, an empty
		// opponent slot, no opponent lumberjack and WinPointsMulti still 0.
		Assert.True(Player.RunUntil(() => players[0].State == "WaitingForOponent" && players[1].State == "None", 5, players));
		Assert.NotEqual(seed, players[0].Network.GetLobbyData("Seed"));
		Assert.Equal("Empty", players[0].Scene.avatarNames[1].text);
		Assert.Null(players[0].Engine.environment.getTreeManager(1).lumberJack);
		Assert.Equal(0, players[0].Engine.WinPointsMulti);
	}

	[Fact]
	public void MemberInheritsTheLobbyWhenTheOwnerLeaves() {
		Player[] players = Player.Meet(Player.NewFolder());
		players[0].Click("LeaveLobby");
		// When the owner leaves, Bob must take over the lobby as owner, and its name must change
		// to his.
		Assert.True(Player.RunUntil(() => players[1].State == "WaitingForOponent", 5, players));
		Assert.True(players[1].Network.IamLobbyOwner);
		Assert.Equal("Bob's lobby", players[1].Network.GetLobbyData("Name"));
	}

	[Fact]
	public void OpponentQuittingMidMatchIsAForfeitWin() {
		Player[] players = Player.Meet(Player.NewFolder());
		Player.StartMatch(players[0], players[1]);
		// Only Alice is run after Bob quits; his disappearance mid-match must count as a match won
		// by her, both in WinPointsMulti and in her Wins member data.
		players[1].Quit();
		Assert.True(Player.RunUntil(() => players[0].State == "WaitingForOponent", 5, players[0]));
		Assert.Equal(1, players[0].Engine.WinPointsMulti);
		Assert.Equal("1", players[0].Network.GetLobbyMemberData(players[0].New("Steamworks.CSteamID", Player.AliceId), "Wins"));
	}

	[Fact]
	public void LeavingTheLobbyReturnsToSinglePlayer() {
		Player alice = new Player(Player.NewFolder(), Player.AliceId, "Alice");
		alice.Click("CreateLobby");
		Assert.True(Player.RunUntil(() => alice.State == "WaitingForOponent", 5, alice));
		alice.Click("LeaveLobby");
		Assert.True(Player.RunUntil(() => alice.State == "None" && alice.Shows("MultiplayerPanel"), 5, alice));
		Assert.False(alice.Network.IsLobbyExist);
		// Leaving the lobby must also put the engine back into single-player mode.
		Assert.Equal("SinglePlayer", alice.Engine.mode.ToString());
	}

	[Fact]
	public void FailedLobbyCreationShowsItsMessageUntilOK() {
		string folder = Player.NewFolder();
		Player alice = new Player(folder, Player.AliceId, "Alice");
		// The folder's steam directory is replaced by an empty file of the same name, which must
		// make lobby creation fail with the connection message.
		System.IO.Directory.Delete(System.IO.Path.Combine(folder, "steam"), true);
		System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "steam"), "");
		alice.Click("CreateLobby");
		Assert.True(Player.RunUntil(() => alice.Shows("MessagePanel"), 2, alice));
		Assert.Equal("Steam client doesn't have a connection!", alice.Status);
		alice.Click("MessagePanelOK");
		// The OK click must reset the state and hide the panel within the click itself, as no run
		// comes between.
		Assert.Equal("None", alice.State);
		Assert.False(alice.Shows("MessagePanel"));
	}

	[Fact]
	public void EnteringALobbyThatDoesNotExistShowsItsMessage() {
		string folder = Player.NewFolder();
		Player bob = new Player(folder, Player.BobId, "Bob");
		Player raw = new Player(folder, 76561198000000009, "Raw", false);
		// Raw opens an invite for lobby id 12345, which no player has created; Bob receives it,
		// and entering must fail with the failure message.
		raw.Call("Steamworks.SteamFriends", "ActivateGameOverlayInviteDialog", raw.New("Steamworks.CSteamID", 12345UL));
		Assert.True(Player.RunUntil(() => bob.Shows("MessagePanel"), 2, bob));
		Assert.Equal("Failed to enter lobby!", bob.Status);
		bob.Click("MessagePanelOK");
		Assert.Equal("None", bob.State);
	}
}
