// Stand-in for Unity's Netcode for GameObjects and Unity.Collections: a session on this machine only, as host
// (client 0) or as one client, left and started again on the same NetworkManager; spawned objects and player
// objects; named messages, whose sends are printed and recorded, and whose arrival from a peer is a call; the
// byte buffers they carry. Not Netcode: there is no transport.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private readonly Dictionary<ulong, NetworkClient> _clients = new Dictionary<ulong, NetworkClient>();

        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => _clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => _clients.Keys.ToList();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private void Awake() => Singleton = this;

        public bool StartHost()
        {
            IsServer = true;
            return Start(ServerClientId);
        }

        // Stand-in: the client id is the one the host would assign.
        public bool StartClient(ulong clientId) => Start(clientId);

        // Objects already in the scene are spawned when the session starts.
        private bool Start(ulong localClientId)
        {
            IsListening = true;
            LocalClientId = localClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            foreach (NetworkObject networkObject in FindObjectsOfType<NetworkObject>()) networkObject.Spawn();
            return true;
        }

        // Leaves the session: the object stays for the next one, which gets a new messaging manager.
        public void Shutdown()
        {
            foreach (NetworkObject networkObject in SpawnManager.SpawnedObjects.Values) networkObject.IsSpawned = false;
            SpawnManager.SpawnedObjects.Clear();
            _clients.Clear();
            IsListening = IsServer = false;
            CustomMessagingManager = null;
        }

        internal void ConnectClient(ulong clientId, NetworkObject playerObject) =>
            _clients[clientId] = new NetworkClient { PlayerObject = playerObject };
    }

    public sealed class NetworkClient
    {
        public NetworkObject PlayerObject { get; internal set; }
    }

    public sealed class NetworkSpawnManager
    {
        internal ulong LastNetworkObjectId;

        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; internal set; }

        // Stand-in: without a session there is nothing to spawn into, and the object stays local.
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Netcode throws when no session is listening or when a client spawns; this stub
            // returns quietly in the first case and spawns on a client too.
            if (IsSpawned || manager == null || !manager.IsListening) return;
            NetworkObjectId = ++manager.SpawnManager.LastNetworkObjectId;
            IsSpawned = true;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        // Stand-in: on the host, this is also the client connecting with its player object.
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false)
        {
            Spawn(destroyWithScene);
            if (IsSpawned) NetworkManager.Singleton.ConnectClient(clientId, this);
        }

        private void OnDestroy()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (IsSpawned && manager != null) manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        // Stand-in only: every message sent, in order.
        public List<(string Name, ulong ClientId, byte[] Payload)> SentMessages { get; } = new List<(string, ulong, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            SentMessages.Add((messageName, clientId, payload));
            Console.WriteLine($"[Net] client {_manager.LocalClientId} sends {messageName} to client {clientId}: [{BitConverter.ToString(payload).Replace('-', ' ')}]");
        }

        // Stand-in only: a named message arrives from a peer. False when no handler takes it.
        public bool ReceiveNamedMessage(string messageName, ulong senderClientId, byte[] payload)
        {
            if (!_handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) return false;
            handler(senderClientId, new FastBufferReader(payload, Allocator.Temp));
            return true;
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly List<byte> _bytes;

        /// <summary>
        /// Size and allocator are ignored and the list grows as needed, unlike Netcode, whose
        /// writer without maxSize cannot grow past size and throws.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) => _bytes = new List<byte>(size);

        public void WriteValueSafe(in ulong value) => _bytes.AddRange(BitConverter.GetBytes(value));

        public void WriteValueSafe(in bool value) => _bytes.Add(value ? (byte)1 : (byte)0);

        public byte[] ToArray() => _bytes.ToArray();

        /// <summary>
        /// Frees nothing, unlike Netcode, whose writer's Dispose releases its native memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader : IDisposable
    {
        private readonly byte[] _bytes;
        private int _position;

        public FastBufferReader(byte[] buffer, Allocator allocator) => _bytes = buffer;

        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(Take(sizeof(ulong)), 0);

        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;

        private byte[] Take(int count)
        {
            if (_position + count > _bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            byte[] taken = _bytes.Skip(_position).Take(count).ToArray();
            _position += count;
            return taken;
        }

        public void Dispose() { }
    }
}
