using Xunit;

public class MessageTests {
	[Fact]
	public void MessagesReadBackAsWritten() {
		byte[] bytes = new PlayerUpdateMessage(new byte[] { 1, 0 }, new byte[] { 1, 1 }, -0.375f, 11).ToBytes();
		Assert.Equal((byte)TimbermanNetworkMessage.PlayerUpdate, bytes[0]);
		PlayerUpdateMessage update = BaseServerMessage.ReadMessage<PlayerUpdateMessage>(bytes);
		Assert.Equal(new byte[] { 1, 0 }, update.directions);
		Assert.Equal(new byte[] { 1, 1 }, update.strengths);
		Assert.Equal(-0.375f, update.energy);
		Assert.Equal(11, update.diedPlayerId);
		Assert.Equal(2, BaseServerMessage.ReadMessage<PlayerUpdateMessage>(new PlayerUpdateMessage(new byte[0], new byte[0], 0f).ToBytes()).diedPlayerId);

		bytes = new MsgP2PSendingTicket_t().SetToken(new byte[] { 7, 8, 9 }).SetSteamID(76561198000000001).ToBytes();
		Assert.Equal((byte)EMessage.k_EMsgP2PSendingTicket, bytes[0]);
		MsgP2PSendingTicket_t ticket = BaseMsgServer.ReadMessage<MsgP2PSendingTicket_t>(bytes);
		Assert.Equal(76561198000000001UL, ticket.GetSteamID());
		Assert.Equal(3u, ticket.GetTokenLen());
		Assert.Equal(new byte[] { 7, 8, 9 }, ticket.GetTokenPtr());
	}
}
