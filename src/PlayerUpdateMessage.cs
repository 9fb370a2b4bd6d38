using System.IO;

/// <summary>
/// A player's chops since the last update (direction 1 is left), the server's stripe energy, and
/// diedPlayerId: 2 while nobody died, else the death code that MultiplayerManager.LuberjackDied
/// writes.
/// </summary>
public class PlayerUpdateMessage : BaseServerMessage {
	public byte[] directions;
	public byte[] strengths;
	public float energy;
	public byte diedPlayerId = 2;

	public PlayerUpdateMessage() : base(TimbermanNetworkMessage.PlayerUpdate) {
	}

	public PlayerUpdateMessage(byte[] directions, byte[] strengths, float energy, byte diedPlayerId = 2) : this() {
		this.directions = directions;
		this.strengths = strengths;
		this.energy = energy;
		this.diedPlayerId = diedPlayerId;
	}

	protected override void Write(BinaryWriter writer) {
		WriteBytes(writer, directions);
		WriteBytes(writer, strengths);
		writer.Write(energy);
		writer.Write(diedPlayerId);
	}

	protected override void Read(BinaryReader reader) {
		directions = ReadBytes(reader);
		strengths = ReadBytes(reader);
		energy = reader.ReadSingle();
		diedPlayerId = reader.ReadByte();
	}
}
