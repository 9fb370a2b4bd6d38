using System;
using System.Collections.Generic;
using Xunit;

public class AuthTests {
	static dynamic Auth(Player player, ulong other) {
		dynamic auth = player.New("P2PAuthPlayer", player.New("NetworkTransport"));
		auth.InitPlayer(player.New("Steamworks.CSteamID", other));
		return auth;
	}

	/// <summary>Steam's answers to the player's auth sessions, "steam id: response", heard as the example hears them.</summary>
	class Answers {
		public readonly List<string> Heard = new List<string>();

		public Answers(Player player) {
			Type response = player.Find("Steamworks.ValidateAuthTicketResponse_t");
			Type type = player.Find("Steamworks.Callback`1").MakeGenericType(response);
			Delegate handler = Delegate.CreateDelegate(type.GetNestedType("DispatchDelegate").MakeGenericType(response), this, GetType().GetMethod("Add").MakeGenericMethod(response));
			type.GetMethod("Create").Invoke(null, new object[] { handler });
		}

		public void Add<T>(T answer) {
			dynamic response = answer;
			Heard.Add(response.m_SteamID + ": " + response.m_eAuthSessionResponse);
		}
	}

	/// <summary>Runs both players' callbacks and hands each packet to the player's auth part.</summary>
	static void Trade(Player[] players, dynamic[] auths) {
		for (int i = 0; i < 3; i++) {
			for (int p = 0; p < 2; p++) {
				players[p].Call("Steamworks.SteamAPI", "RunCallbacks");
				for (byte[] packet = players[p].ReadPacket(); packet != null; packet = players[p].ReadPacket()) {
					// Only the ticket goes out, as long as it says it is, not the buffer Steam wrote it into.
					dynamic message = players[p].Find("BaseServerMessage").GetMethod("ReadMessage").MakeGenericMethod(players[p].Find("MsgP2PSendingTicket_t")).Invoke(null, new object[] { packet });
					byte[] ticket = message.GetTokenPtr();
					Assert.Equal(BitConverter.ToInt32(ticket, 0), ticket.Length);
					Assert.True(auths[p].HandleMessage((dynamic)players[p].Enum("EMessage", "k_EMsgP2PSendingTicket"), packet));
				}
			}
		}
	}

	[Fact]
	public void TicketsAreTradedCheckedAndAnsweredUntilCancelled() {
		string folder = Player.NewFolder();
		Player[] players = { new Player(folder, Player.AliceId, "Alice", false), new Player(folder, Player.BobId, "Bob", false) };
		Answers alice = new Answers(players[0]), bob = new Answers(players[1]);
		dynamic[] auths = { Auth(players[0], Player.BobId), Auth(players[1], Player.AliceId) };
		auths[0].StartAuthPlayer();
		Trade(players, auths);
		Assert.Equal(new[] { Player.BobId + ": k_EAuthSessionResponseOK" }, alice.Heard);
		Assert.Equal(new[] { Player.AliceId + ": k_EAuthSessionResponseOK" }, bob.Heard);

		// Ending the game cancels Alice's ticket; Steam refuses it when it comes again.
		auths[0].EndGame();
		auths[0].StartAuthPlayer();
		Trade(players, auths);
		Assert.Equal(Player.AliceId + ": k_EAuthSessionResponseAuthTicketCanceled", bob.Heard[bob.Heard.Count - 1]);
	}

	[Fact]
	public void ATicketNamingAnotherSenderIsRefused() {
		Player bob = new Player(Player.NewFolder(), Player.BobId, "Bob", false);
		dynamic message = bob.New("MsgP2PSendingTicket_t");
		byte[] bytes = message.SetToken(new byte[20]).SetSteamID(76561198000000003UL).ToBytes();
		Assert.False(Auth(bob, Player.AliceId).HandleMessage((dynamic)bob.Enum("EMessage", "k_EMsgP2PSendingTicket"), bytes));
	}
}
