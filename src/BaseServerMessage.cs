/*
 * Turns a message into bytes and back: ToBytes writes the type byte and then calls the subclass's
 * Write, while ReadMessage builds a T and reads the type byte before calling Read, so each
 * subclass's Write and Read must handle its fields in the same order.
 */
using System.IO;

/// <summary>
/// A P2P message: its type byte first, then the fields its class adds. ReadMessage reads back what
/// ToBytes wrote.
/// </summary>
public class BaseServerMessage {
	byte messageType;

	public BaseServerMessage(TimbermanNetworkMessage type) : this((byte)type) {
	}

	protected BaseServerMessage(byte type) {
		messageType = type;
	}

	public byte[] ToBytes() {
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		writer.Write(messageType);
		Write(writer);
		return stream.ToArray();
	}

	public static T ReadMessage<T>(byte[] data) where T : BaseServerMessage, new() {
		T message = new T();
		BinaryReader reader = new BinaryReader(new MemoryStream(data));
		// The byte from the data replaces the type the constructor set.
		message.messageType = reader.ReadByte();
		message.Read(reader);
		return message;
	}

	protected virtual void Write(BinaryWriter writer) {
	}

	protected virtual void Read(BinaryReader reader) {
	}

	protected static void WriteBytes(BinaryWriter writer, byte[] bytes) {
		// A 4-byte length goes before the bytes, so a 3-byte array takes 7.
		writer.Write(bytes.Length);
		writer.Write(bytes);
	}

	protected static byte[] ReadBytes(BinaryReader reader) {
		return reader.ReadBytes(reader.ReadInt32());
	}
}
