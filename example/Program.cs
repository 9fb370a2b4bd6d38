// The engine's part, and no more: loads the game's scene through the engine stand-in, runs frames in
// real time, takes typed lines (a button's method name clicks it, left and right press a key, quit
// quits) and prints the screen when it changes. "auth <steam id>" runs the auth part's example.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Steamworks;
using UnityEngine;

static class Program {
	/// <summary>
	/// Typed lines are matched exactly, after trimming, against these names, and a match is passed
	/// as the method name to UIManager.instance.Click on the multiplayer scene.
	/// </summary>
	static readonly string[] Buttons = {
		"QuickPlay", "CreateLobby", "InviteFriend", "BackFromMultiplayer", "OnTimberSelected", "ToggleReady",
		"ToggleReadyEndPanel", "LeaveLobby", "RematchYes", "RematchNo", "MessagePanelOK"
	};

	static int Main(string[] args) {
		// Only exactly two arguments starting with auth take this path; ulong.Parse throws on a
		// second argument that is not a number, so no scene is loaded then.
		if (args.Length == 2 && args[0] == "auth") {
			return AuthExample.Run(new CSteamID(ulong.Parse(args[1])));
		}
		GameEngine engine = null;
		// engine is set inside the delegate, so it stays null until StandInHost.Load runs it, and
		// the loop below reads engine on its very first pass.
		StandInHost.Load(delegate { engine = GameScene.Build(); });
		BlockingCollection<string> lines = ReadLines();
		Stopwatch clock = Stopwatch.StartNew();
		double last = 0;
		string screen = "";
		while (true) {
			string line;
			// Every queued line is handled before this frame's Step, except that a key press ends
			// the draining early.
			while (lines.TryTake(out line)) {
				line = line.Trim();
				if (line == "quit") {
					StandInHost.Quit();
					return 0;
				}
				if (line == "left" || line == "right") {
					// One key a frame, as a player presses them.
					StandInHost.PressKey(line == "left" ? KeyCode.LeftArrow : KeyCode.RightArrow);
					// Lines typed after the key stay queued until after the next Step, so left and
					// right typed together reach two different frames.
					break;
				}
				if (Array.IndexOf(Buttons, line) >= 0) {
					// A false result from Click is reported as blocked input and nothing else
					// happens.
					if (!UIManager.instance.Click(engine.multiplayerScene, line)) {
						Console.WriteLine("(input is blocked)");
					}
				}
				else if (line != "") {
					Console.WriteLine("Type one of: " + string.Join(" ", Buttons) + " left right quit");
				}
			}
			// Step gets the real time since the previous frame, not the sleep length: with the
			// clock at 2.031 s and last at 2.015 s it gets 0.016 s, however long input handling
			// took.
			double now = clock.Elapsed.TotalSeconds;
			StandInHost.Step((float)(now - last));
			last = now;
			string shown = Screen(engine);
			// The whole text is compared, so one changed field reprints everything and an idle
			// game prints nothing.
			if (shown != screen) {
				Console.WriteLine(shown);
				screen = shown;
			}
			Thread.Sleep(15);
		}
	}

	/// <summary>Typed lines, read on their own thread; the end of input and Ctrl+C quit.</summary>
	static BlockingCollection<string> ReadLines() {
		BlockingCollection<string> lines = new BlockingCollection<string>();
		// Ctrl+C is cancelled so the process lives on; the queued quit then goes through the loop,
		// which calls StandInHost.Quit before returning.
		Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) {
			e.Cancel = true;
			lines.Add("quit");
		};
		Thread reader = new Thread(delegate() {
			string line;
			while ((line = Console.ReadLine()) != null) {
				lines.Add(line);
			}
			// ReadLine gives null at the end of input, which also becomes quit.
			lines.Add("quit");
		});
		// As a background thread, the reader still blocked in ReadLine does not keep the process
		// alive once Main returns.
		reader.IsBackground = true;
		reader.Start();
		return lines;
	}

	static string Screen(GameEngine engine) {
		MultiplayerScene scene = engine.multiplayerScene;
		StringBuilder text = new StringBuilder("----\nPanels: " + string.Join(", ", engine.shownPanels) + "\n");
		if (scene.statusMsg.Text.Trim() != "") {
			text.AppendLine("Status: " + scene.statusMsg.Text.Replace("\n", " "));
		}
		// Slot 0 is printed as You and slot 1 as Opponent, the same indices cast to PlayerId for
		// round wins and points.
		for (int i = 0; i < 2; i++) {
			Texture avatar = scene.avatarRenderer[i].material.mainTexture;
			// The avatar reads none without a texture, default only when it is the very object
			// avatarDefaultTex, and from Steam for any other texture.
			text.AppendFormat("{0}: {1}, rank {2}, skill {3}, {4}, avatar {5}, round wins {6}, points {7}\n",
				i == 0 ? "You" : "Opponent", scene.avatarNames[i].text, scene.avatarRank[i].Text, scene.avatarSkill[i].Text,
				scene.avatarReadyText[i].gameObject.activeSelf ? scene.avatarReadyText[i].Text : "-",
				avatar == null ? "none" : avatar == scene.avatarDefaultTex ? "default" : "from Steam",
				scene.multiManager.GetPlayerWins((PlayerId)i), engine.GetPlayerPoints((PlayerId)i));
			TreeManager tree = engine.environment.getTreeManager(i);
			if (tree.gameObject.activeSelf) {
				text.AppendFormat("Tree {0}: {1}; branches from the lowest: {2}\n", i,
					tree.lumberJack == null ? "no lumberjack" : tree.lumberJack.renderer.material.mainTexture.name + (tree.lumberJack.left ? " on the left" : " on the right"),
					string.Join(" ", tree.tree.pieces.GetRange(0, 5)));
			}
		}
		text.AppendLine("Stripe: " + scene.GetServerEnergy);
		if (engine.shownPanels.Contains(PanelId.OpponentPanel)) {
			text.AppendLine("Opponent: " + scene.opponentPanel.info.Text.Replace("\n", ", "));
		}
		if (engine.shownPanels.Contains(PanelId.WarmupPanel)) {
			text.AppendLine(engine.warmupPanel.text.Text);
		}
		if (engine.shownPanels.Contains(PanelId.EndMultiplayerGamePanel)) {
			text.AppendLine(engine.endMuliplayerPanel.text.Text + "\n" + engine.endMuliplayerPanel.rankText.Text);
		}
		return text.ToString();
	}
}
