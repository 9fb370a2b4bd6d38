using Xunit;

public class AuthTests {
	static dynamic Auth(Player player, ulong other) {
		dynamic auth = player.New("P2PAuthPlayer", player.New("NetworkTransport"));
		auth.InitPlayer(player.New("Steamworks.CSteamID", other));
		return auth;
	}

	[Fact]
	public void TicketsAreTradedCheckedAndAnswered() {
		string folder = Player.NewFolder();
		Player alice = new Player(folder, Player.AliceId, "Alice", false);
		Player bob = new Player(folder, Player.BobId, "Bob", false);
		dynamic aliceAuth = Auth(alice, Player.BobId);
		dynamic bobAuth = Auth(bob, Player.AliceId);
		aliceAuth.StartAuthPlayer();
		for (int i = 0; i < 3; i++) {
			foreach (Player player in new Player[] { bob, alice }) {
				dynamic auth = player == alice ? aliceAuth : bobAuth;
				player.Call("Steamworks.SteamAPI", "RunCallbacks");
				for (byte[] packet = player.ReadPacket(); packet != null; packet = player.ReadPacket()) {
					Assert.True(auth.HandleMessage((dynamic)player.Enum("EMessage", "k_EMsgP2PSendingTicket"), packet));
				}
			}
		}
		foreach (dynamic auth in new object[] { aliceAuth, bobAuth }) {
			Assert.True((bool)Player.Field(auth, "submittedHisTicket"));
			Assert.Equal("k_EBeginAuthSessionResultOK", Player.Field(auth, "beginAuthSessionResult").ToString());
			Assert.True((bool)Player.Field(auth, "haveAnswer"));
			Assert.Equal("k_EAuthSessionResponseOK", Player.Field(auth, "authSessionResponse").ToString());
		}
	}

	[Fact]
	public void ATicketNamingAnotherSenderIsRefused() {
		Player bob = new Player(Player.NewFolder(), Player.BobId, "Bob", false);
		dynamic message = bob.New("MsgP2PSendingTicket_t");
		byte[] bytes = message.SetToken(new byte[20]).SetSteamID(76561198000000003UL).ToBytes();
		Assert.False(Auth(bob, Player.AliceId).HandleMessage((dynamic)bob.Enum("EMessage", "k_EMsgP2PSendingTicket"), bytes));
	}
}
