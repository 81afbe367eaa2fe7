// Stand-in for Unity Netcode for GameObjects: the network manager's flags and ids, named custom
// messages and the buffers that carry them (with Unity.Collections' Allocator). There is no
// transport: a sent message is kept in CustomMessagingManager.Sent, where the host reads it and
// hands it to the receiving side with Receive, as the network would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager
    {
        public static NetworkManager Singleton;
        public const ulong ServerClientId = 0;

        public bool IsServer, IsConnectedClient;
        public ulong LocalClientId;
        public CustomMessagingManager CustomMessagingManager;

        public NetworkManager() { CustomMessagingManager = new CustomMessagingManager(this); }
    }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool IsOwner;
        public ulong OwnerClientId;
    }

    /// <summary>A named message as it left this side: who sent it, to whom (null for everyone), and its bytes.</summary>
    public class NamedMessage
    {
        public string Name;
        public ulong Sender;
        public ulong? Target;
        public byte[] Payload;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager owner;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        public readonly List<NamedMessage> Sent = new List<NamedMessage>();

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            Sent.Add(new NamedMessage { Name = messageName, Sender = owner.LocalClientId, Target = clientId, Payload = messageStream.ToArray() });

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            Sent.Add(new NamedMessage { Name = messageName, Sender = owner.LocalClientId, Payload = messageStream.ToArray() });

        /// <summary>The host's part: a message arrives on this side; false when no handler has its name.</summary>
        public bool Receive(string messageName, ulong sender, byte[] payload)
        {
            if (!handlers.TryGetValue(messageName, out var handler)) return false;
            handler(sender, new FastBufferReader(payload));
            return true;
        }
    }

    public class FastBufferWriter : IDisposable
    {
        readonly MemoryStream buffer = new MemoryStream();
        readonly int maxSize;

        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            this.maxSize = Math.Max(size, maxSize);
        }

        void Write(byte[] bytes)
        {
            if (buffer.Length + bytes.Length > maxSize) throw new OverflowException("Writing past the end of the buffer");
            buffer.Write(bytes, 0, bytes.Length);
        }

        public void WriteValueSafe(in int value) => Write(BitConverter.GetBytes(value));

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            var all = new byte[4 + bytes.Length];
            BitConverter.GetBytes(bytes.Length).CopyTo(all, 0);
            bytes.CopyTo(all, 4);
            Write(all);
        }

        public byte[] ToArray() => buffer.ToArray();

        public void Dispose() => buffer.Dispose();
    }

    public class FastBufferReader
    {
        readonly byte[] data;
        int position;

        public FastBufferReader(byte[] data) { this.data = data; }

        byte[] Take(int count)
        {
            if (count < 0 || position + count > data.Length) throw new OverflowException("Reading past the end of the buffer");
            var bytes = new byte[count];
            Array.Copy(data, position, bytes, 0, count);
            position += count;
            return bytes;
        }

        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4), 0);

        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = Encoding.UTF8.GetString(Take(BitConverter.ToInt32(Take(4), 0)));
    }
}
