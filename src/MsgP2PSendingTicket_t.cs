using System.IO;

/// <summary>
/// A player's Steam auth ticket, sent to the peer with the Steam ID it is for.
/// </summary>
public class MsgP2PSendingTicket_t : BaseMsgServer {
	ulong steamID;
	byte[] token = new byte[0];

	public MsgP2PSendingTicket_t() : base(EMessage.k_EMsgP2PSendingTicket) {
	}

	public MsgP2PSendingTicket_t SetToken(byte[] token) {
		this.token = token;
		return this;
	}

	public MsgP2PSendingTicket_t SetSteamID(ulong steamID) {
		this.steamID = steamID;
		return this;
	}

	public ulong GetSteamID() {
		return steamID;
	}

	public uint GetTokenLen() {
		return (uint)token.Length;
	}

	public byte[] GetTokenPtr() {
		return token;
	}

	protected override void Write(BinaryWriter writer) {
		writer.Write(steamID);
		WriteBytes(writer, token);
	}

	protected override void Read(BinaryReader reader) {
		steamID = reader.ReadUInt64();
		token = ReadBytes(reader);
	}
}
