// Stand-in for Unity.Collections and Netcode for GameObjects (Unity.Netcode). There are no sockets: named messages
// sent are kept in CustomMessagingManager.Sent for the host's part to carry, and the host's part hands an incoming
// message to CustomMessagingManager.Receive. The buffers really write and read bytes.
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
	public enum Allocator { Temp }
}

namespace Unity.Netcode
{
	public sealed class NetworkManager : MonoBehaviour
	{
		public const ulong ServerClientId = 0;
		public static NetworkManager Singleton { get; private set; }

		// Set by the host's part, as starting a session would.
		public bool IsServer, IsListening;
		public ulong LocalClientId;
		public IReadOnlyList<ulong> ConnectedClientsIds = Array.Empty<ulong>();
		public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();

		private void Awake() => Singleton = this;
	}

	public sealed class CustomMessagingManager
	{
		public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

		private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
		public readonly List<(string Name, ulong ClientId, byte[] Data)> Sent = new List<(string, ulong, byte[])>();

		public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => handlers[name] = handler;
		public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer) => Sent.Add((name, clientId, writer.ToArray()));

		public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter writer)
		{
			foreach (var clientId in clientIds) SendNamedMessage(name, clientId, writer);
		}

		public void Receive(string name, ulong senderClientId, byte[] data)
		{
			if (handlers.TryGetValue(name, out var handler)) handler(senderClientId, new FastBufferReader(data));
		}
	}

	public struct FastBufferWriter : IDisposable
	{
		private readonly MemoryStream stream;
		private readonly BinaryWriter writer;

		/// <summary>
		/// Size and maxSize only seed the stream here, and the stream grows without limit.
		/// Netcode's writer throws an OverflowException once a safe write would pass its maximum
		/// size.
		/// </summary>
		public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
		{
			stream = new MemoryStream(size);
			writer = new BinaryWriter(stream);
		}

		public void WriteValueSafe(bool value) => writer.Write(value);
		public void WriteValueSafe(byte value) => writer.Write(value);
		public void WriteValueSafe(int value) => writer.Write(value);
		public void WriteValueSafe(float value) => writer.Write(value);
		/// <summary>
		/// oneByteChars is ignored, and the string goes in BinaryWriter's length-prefixed UTF-8
		/// rather than Netcode's own layout; the stub reader's ReadString reads it back.
		/// </summary>
		public void WriteValueSafe(string value, bool oneByteChars = false) => writer.Write(value);
		public byte[] ToArray() => stream.ToArray();
		public void Dispose() => writer.Dispose();
	}

	public struct FastBufferReader
	{
		private readonly BinaryReader reader;
		public FastBufferReader(byte[] data) => reader = new BinaryReader(new MemoryStream(data));
		public void ReadValueSafe(out bool value) => value = reader.ReadBoolean();
		public void ReadValueSafe(out byte value) => value = reader.ReadByte();
		public void ReadValueSafe(out int value) => value = reader.ReadInt32();
		public void ReadValueSafe(out float value) => value = reader.ReadSingle();
		public void ReadValueSafe(out string value, bool oneByteChars = false) => value = reader.ReadString();
	}
}
