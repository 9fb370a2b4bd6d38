/*
 * Plays whole online matches between the two players that Player.Meet joins into one lobby: the
 * ready handshake and warm-up, chops replayed on the opponent's tree, rounds ended by a branch or
 * by the stripe, the match end, the rematch and the connection watchdogs. Time moves only through
 * Player.Run and Player.RunUntil and only for the players passed to them, so the timeout tests
 * leave one player out to make it silent. Prefs reads the counters stored through MyProfilePrefs,
 * and the restart check in ThreeWinsEndTheMatchThenRematch relies on these values outliving the
 * players.
 */
using Xunit;

public class MatchTests {
	/// <summary>
	/// The default is 0, so a key that was never written reads 0.
	/// </summary>
	static int Prefs(Player player, string key) {
		return (int)player.Call("MyProfilePrefs", "GetInt", key, 0);
	}

	[Fact]
	public void BothReadyHandshakeWarmUpThenPlay() {
		Player[] players = Player.Meet(Player.NewFolder());
		players[0].Click("OnTimberSelected");
		players[1].Click("OnTimberSelected");
		// Once both have picked a lumberjack, the warm-up panel must show round 1 and chopping
		// must stay blocked until both players reach Playing.
		Assert.True(Player.RunUntil(() => players[1].Shows("WarmupPanel"), 5, players));
		Assert.Equal("Round 1", players[1].Engine.warmupPanel.text.Text);
		Assert.Equal("WarmUp", players[0].State);
		Assert.False(players[0].Engine.environment.getTreeManager(0).InputAllowed);
		Assert.True(Player.RunUntil(() => players[0].State == "Playing" && players[1].State == "Playing", 5, players));
		Assert.True(players[0].Engine.environment.getTreeManager(0).InputAllowed);
		Assert.True(players[1].Engine.environment.getTreeManager(0).InputAllowed);
	}

	[Fact]
	public void ChopsAreReplayedOnTheOpponentsTreeAndPingsKeepTheRoundEndAlive() {
		Player[] players = Player.Meet(Player.NewFolder());
		Player.StartMatch(players[0], players[1]);
		for (int i = 0; i < 3; i++) {
			// Three chops, 0.1 apart, then 0.5 more so the last replayed chop reaches Bob before
			// the checks.
			players[0].SafeChop();
			Player.Run(0.1f, players);
		}
		Player.Run(0.5f, players);
		dynamic aliceTree = players[0].Engine.environment.getTreeManager(0);
		dynamic replayed = players[1].Engine.environment.getTreeManager(1);
		// Alice's own tree and its copy on Bob's side must agree in points and in every piece.
		Assert.Equal(3, (int)aliceTree.points);
		Assert.Equal(3, (int)replayed.points);
		Assert.Equal(string.Join(",", aliceTree.tree.pieces), string.Join(",", replayed.tree.pieces));
		// Each chop moves the energy by 0.125, so three chops give 0.375 on Alice's side and the
		// same amount, negated, on Bob's.
		Assert.Equal(3 * 0.125f, (float)players[0].Scene.GetServerEnergy);
		Assert.Equal(-3 * 0.125f, (float)players[1].Scene.GetServerEnergy);
		// On the end-of-round panel only the owner's pings keep the connection.
		Player.WinByStripe(players[0], players[1]);
		// A run of 40 goes past the 30-second timeout that
		// SilentPeerTimesOutAfterThirtySecondsAndOKLeaves triggers, so no message panel means the
		// pings kept the connection open.
		Player.Run(40f, players);
		Assert.False(players[0].Shows("MessagePanel") || players[1].Shows("MessagePanel"));
	}

	[Fact]
	public void MemberKilledByABranchLosesTheRoundOnBothSides() {
		Player[] players = Player.Meet(Player.NewFolder());
		Player alice = players[0], bob = players[1];
		Player.StartMatch(alice, bob);
		alice.SafeChop();
		Player.Run(0.1f, players);
		// Each step tries SafeChop(true) and falls back to SafeChop() when that returns false; the
		// loop stops once Bob has died, or after 20 steps.
		for (int i = 0; i < 20 && bob.State != "Died"; i++) {
			if (!bob.SafeChop(true)) {
				bob.SafeChop();
			}
			Player.Run(0.1f, players);
		}
		Assert.True(Player.RunUntil(() => alice.State == "Died", 2, players));
		// On each side One is the local player and Two the opponent, so both lines count the round
		// Alice won.
		Assert.Equal(1, (int)bob.Manager.GetPlayerWins(bob.Enum("PlayerId", "Two")));
		Assert.Equal(1, (int)alice.Manager.GetPlayerWins(alice.Enum("PlayerId", "One")));
		Assert.Equal("gravestone", alice.Engine.environment.getTreeManager(1).lumberJack.renderer.material.mainTexture.name);
		Assert.True(alice.Shows("EndMultiplayerGamePanel") && bob.Shows("EndMultiplayerGamePanel"));
		int bobPoints = bob.Engine.GetPlayerPoints(bob.Enum("PlayerId", "One"));
		Assert.Equal(bobPoints, (int)alice.Engine.GetPlayerPoints(alice.Enum("PlayerId", "Two")));
		// Best scores on the panel include this round.
		Assert.Equal("You win the round!\nYou: best 1, points 1, wins 1\nOpponent: best " + bobPoints + ", points " + bobPoints + ", wins 0", (string)alice.Engine.endMuliplayerPanel.text.Text);
		Assert.StartsWith("You lose the round!", (string)bob.Engine.endMuliplayerPanel.text.Text);
		Assert.Equal(1, (int)bob.Engine.TotalOnlineRounds);
		Assert.Equal(1, (int)alice.Engine.TotalOnlinePoints);
		Assert.Equal(1, (int)alice.Engine.BestPointsMulti);
		Assert.Equal("1", bob.Network.GetLobbyMemberData(bob.New("Steamworks.CSteamID", Player.AliceId), "Best"));
		Assert.Equal(1, Prefs(alice, "timber_crwirMP"));
		// The rank arrives after the round ends, so it gets one further run before the rank text,
		// ending in the new rank, is checked.
		Assert.True(Player.RunUntil(() => alice.Engine.LastRank > 0, 1, players));
		Assert.EndsWith("-> " + alice.Engine.LastRank, (string)alice.Engine.endMuliplayerPanel.rankText.Text);
	}

	[Fact]
	public void StripeReachingTheMembersSideKillsHim() {
		Player[] players = Player.Meet(Player.NewFolder());
		Player.StartMatch(players[0], players[1]);
		Player.WinByStripe(players[0], players[1]);
		Assert.Equal(1, (int)players[0].Manager.GetPlayerWins(players[0].Enum("PlayerId", "One")));
		Assert.Equal(1, (int)players[1].Manager.GetPlayerWins(players[1].Enum("PlayerId", "Two")));
		// Slot 0 is Bob's own lumberjack on his side and slot 1 is Bob's on Alice's side; both
		// must be dead.
		Assert.False(players[1].Scene.IsLumberjackAlive(0));
		Assert.False(players[0].Scene.IsLumberjackAlive(1));
		// Bob's side records 8 points under Two, which is Alice's count after WinByStripe.
		Assert.Equal(8, (int)players[1].Engine.GetPlayerPoints(players[1].Enum("PlayerId", "Two")));
	}

	[Fact]
	public void NextRoundStartsWhenBothAreReady() {
		Player[] players = Player.Meet(Player.NewFolder());
		Player alice = players[0], bob = players[1];
		Player.StartMatch(alice, bob);
		string seed = alice.Network.GetLobbyData("Seed");
		Player.WinByStripe(alice, bob);
		Assert.True(alice.Click("ToggleReadyEndPanel"));
		Player.Run(2f, players);
		// After 2 with only Alice ready, Bob must still be in Died and show her as ready; the next
		// round begins only when both are ready.
		Assert.Equal("Died", bob.State);
		Assert.Equal("Ready", bob.Scene.avatarReadyText[1].Text);
		bob.Click("ToggleReadyEndPanel");
		Assert.True(Player.RunUntil(() => alice.State == "Playing" && bob.State == "Playing", 10, players));
		Assert.Equal(2, (int)alice.Manager.CurrentRound);
		Assert.Equal(2, (int)bob.Manager.CurrentRound);
		// Round 2 must bring a new Seed, and both sides must still build identical trees from it.
		Assert.NotEqual(seed, alice.Network.GetLobbyData("Seed"));
		Assert.Equal(string.Join(",", alice.Engine.environment.getTreeManager(0).tree.pieces), string.Join(",", bob.Engine.environment.getTreeManager(0).tree.pieces));
	}

	[Fact]
	public void ThreeWinsEndTheMatchThenRematch() {
		string folder = Player.NewFolder();
		Player[] players = Player.Meet(folder);
		Player alice = players[0], bob = players[1];
		Player.StartMatch(alice, bob);
		// Alice wins three rounds; both ready up only after the first two, so after round 3 the
		// end panel shows the match result.
		for (int round = 1; round <= 3; round++) {
			Player.WinByStripe(alice, bob);
			if (round < 3) {
				alice.Click("ToggleReadyEndPanel");
				bob.Click("ToggleReadyEndPanel");
				Assert.True(Player.RunUntil(() => alice.State == "Playing" && bob.State == "Playing", 10, players));
			}
		}
		Assert.StartsWith("You win the match!", (string)alice.Engine.endMuliplayerPanel.text.Text);
		Assert.StartsWith("You lose the match!", (string)bob.Engine.endMuliplayerPanel.text.Text);
		// At the match end the round counter goes back to 0, and WinPointsMulti counts the one
		// match won, not its three rounds.
		Assert.Equal(0, (int)alice.Manager.CurrentRound);
		Assert.Equal(1, (int)alice.Engine.WinPointsMulti);
		Assert.Equal(1, (int)alice.Engine.TotalMultiWins);
		Assert.Equal(1, Prefs(alice, "timber_totalmatcherMP"));
		Assert.Equal(1, Prefs(bob, "timber_totalmatcherMP"));
		Assert.Equal(3, Prefs(alice, "timber_brwirMP"));
		Assert.Equal(1, Prefs(alice, "timber_bmwirMP"));
		Assert.Equal(0, Prefs(bob, "timber_brwirMP"));

		alice.Click("ToggleReadyEndPanel");
		// After the match, ToggleReadyEndPanel opens the rematch question, and RematchNo goes back
		// to the end panel.
		Assert.True(alice.Shows("RematchPanel") && !alice.Shows("EndMultiplayerGamePanel"));
		alice.Click("RematchNo");
		Assert.True(alice.Shows("EndMultiplayerGamePanel") && !alice.Shows("RematchPanel"));
		alice.Click("ToggleReadyEndPanel");
		alice.Click("RematchYes");
		bob.Click("ToggleReadyEndPanel");
		bob.Click("RematchYes");
		Assert.True(alice.Shows("LobbyPanel") && alice.Shows("ShopPanel"));
		// After both accept, Bob's lumberId member data is reset to -1, so a new lumberjack must
		// be picked before StartMatch.
		Assert.Equal("-1", bob.Network.GetLobbyMemberData(bob.New("Steamworks.CSteamID", Player.BobId), "lumberId"));
		Player.StartMatch(alice, bob);
		Assert.Equal(1, (int)alice.Manager.CurrentRound);

		// Quitting mid-round clears the current streaks; the records survive the restart.
		alice.Quit();
		bob.Quit();
		// A new Player on the same folder and id reads the stored profile, so these values have to
		// have been saved before the quit.
		Player again = new Player(folder, Player.AliceId, "Alice");
		Assert.Equal(1, (int)again.Call("MultiplayerScene", "get_TotalMatches"));
		Assert.Equal(3, (int)again.Call("MultiplayerScene", "get_BestRoundsWinsInRow"));
		Assert.Equal(1, (int)again.Call("MultiplayerScene", "get_BestMatchesWinsInRow"));
		Assert.Equal(0, Prefs(again, "timber_crwirMP"));
		Assert.Equal(0, Prefs(again, "timber_cmwirMP"));
	}

	[Fact]
	public void SilentPeerTimesOutAfterThirtySecondsAndOKLeaves() {
		Player[] players = Player.Meet(Player.NewFolder());
		players[0].Click("OnTimberSelected");
		players[1].Click("OnTimberSelected");
		// Only Alice is run, so Bob stays silent; at 29 she is still Connecting, and by 31 the
		// message must be shown, which places the timeout between the two.
		Player.Run(29f, players[0]);
		Assert.Equal("Connecting", players[0].State);
		Assert.False(players[0].Shows("MessagePanel"));
		Player.Run(2f, players[0]);
		Assert.True(players[0].Shows("MessagePanel"));
		Assert.Equal("The connection closed unexpectedly.", players[0].Status);
		players[0].Click("MessagePanelOK");
		// OK must then take Alice out of the lobby and back to None.
		Assert.True(Player.RunUntil(() => players[0].State == "None", 5, players[0]));
		Assert.False(players[0].Network.IsLobbyExist);
	}

	[Fact]
	public void WaitingForReadyWatchdogFiresAfterSixtySeconds() {
		Player[] players = Player.Meet(Player.NewFolder());
		// Both players run but neither is ready; at 59 there is no message, and by 61 the watchdog
		// must have fired.
		Player.Run(59f, players);
		Assert.False(players[0].Shows("MessagePanel"));
		Player.Run(2f, players);
		Assert.Equal("The connection closed unexpectedly.", players[0].Status);
	}
}
