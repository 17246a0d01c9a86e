// Stand-in for Unity.Netcode (and Unity.Collections.Allocator): an in-process network where a host
// and its clients are NetworkManager components in one program. Named messages are copied into a
// queue and handed to the handler that the receiving peer registered, one frame later (or on
// Deliver), with NetworkManager.Singleton pointing at the receiver while its handler runs.
// Spawned objects are shared by every peer, as if each held a perfect replica.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections { public enum Allocator { Invalid, None, Temp, TempJob, Persistent } }

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        static NetworkManager host;
        static readonly List<NetworkManager> peers = new List<NetworkManager>();
        static readonly Queue<(NetworkManager to, ulong from, string name, byte[] data)> queue = new Queue<(NetworkManager, ulong, string, byte[])>();
        static NetworkManager() { FrameLoop.BeforeUpdate += Deliver; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? peers.Select(p => p.LocalClientId).ToList() : new List<ulong> { LocalClientId };

        public void SetSingleton() => Singleton = this;
        public bool StartHost() { host = this; IsServer = IsListening = IsConnectedClient = true; return Join(ServerClientId); }
        public bool StartClient()
        {
            // A client is treated as connected as soon as a host exists, with no connection step.
            // In Netcode for GameObjects, StartClient only begins connecting, and
            // IsConnectedClient becomes true once the server accepts the client.
            if (host == null) return false;
            IsListening = IsConnectedClient = true;
            return Join((ulong)peers.Count);
        }
        bool Join(ulong id) { LocalClientId = id; CustomMessagingManager = new CustomMessagingManager(this); peers.Add(this); return true; }

        internal void Post(ulong to, string name, byte[] data)
        {
            var target = peers.FirstOrDefault(p => p.LocalClientId == to);
            if (target != null) queue.Enqueue((target, LocalClientId, name, data));
        }

        /// Hands every queued named message to its receiver's handler.
        public static void Deliver()
        {
            while (queue.Count > 0)
            {
                var (to, from, name, data) = queue.Dequeue();
                var before = Singleton;
                Singleton = to;
                try { to.CustomMessagingManager.Handle(name, from, data); }
                finally { Singleton = before; }
            }
        }
    }

    public class NetworkSpawnManager
    {
        internal static readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();
        public Dictionary<ulong, NetworkObject> SpawnedObjects => spawned;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager owner;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => handlers[name] = handler;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        /// <summary>
        /// The delivery mode is ignored, so every message to a joined peer is queued and delivered
        /// in order. In Netcode, the unreliable modes may drop or reorder messages.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => owner.Post(clientId, name, messageStream.ToArray());
        internal void Handle(string name, ulong from, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(from, new FastBufferReader(data));
            else Debug.LogWarning("Named message " + name + " has no handler on client " + owner.LocalClientId);
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        byte[] buffer;
        int length;
        public FastBufferWriter(int size, Allocator allocator) { buffer = new byte[size]; length = 0; }
        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = sizeof(T);
            if (length + size > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            T copy = value;
            fixed (byte* at = &buffer[length]) Unsafe.CopyBlock(at, &copy, (uint)size);
            length += size;
        }
        public byte[] ToArray() { var copy = new byte[length]; Array.Copy(buffer, copy, length); return copy; }
        public void Dispose() { buffer = Array.Empty<byte>(); length = 0; }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] data;
        int position;
        public FastBufferReader(byte[] data) { this.data = data; position = 0; }
        public bool TryBeginRead(int bytes) => position + bytes <= data.Length;
        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = sizeof(T);
            if (position + size > data.Length) throw new OverflowException("Reading past the end of the buffer");
            T read;
            fixed (byte* at = &data[position]) Unsafe.CopyBlock(&read, at, (uint)size);
            value = read;
            position += size;
        }
        public void Dispose() { }
    }

    public class NetworkObject : MonoBehaviour
    {
        static ulong nextId = 1;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; internal set; }
        public void Spawn(bool destroyWithScene = false)
        {
            // Spawn does not check that the caller is a listening server. Netcode for GameObjects
            // throws when a client calls Spawn.
            if (IsSpawned) return;
            NetworkObjectId = nextId++; IsSpawned = true;
            NetworkSpawnManager.spawned[NetworkObjectId] = this;
        }
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false; NetworkSpawnManager.spawned.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }
        public void ChangeOwnership(ulong clientId) => OwnerClientId = clientId;
        void OnDestroy() { if (IsSpawned) { IsSpawned = false; NetworkSpawnManager.spawned.Remove(NetworkObjectId); } }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        internal enum __RpcExecStage { None, Send, Execute }
        internal __RpcExecStage __rpc_exec_stage;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkManager.Singleton != null && NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }

    public struct NetworkObjectReference
    {
        readonly ulong id;
        /// <summary>
        /// An unspawned object gives id 0, which no spawned object has because ids start at 1, so
        /// only TryGet fails later. Netcode throws an ArgumentException here instead, and its
        /// TryGet also uses the networkManager argument, which this stub ignores.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { id = networkObject.NetworkObjectId; }
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null) => NetworkSpawnManager.spawned.TryGetValue(id, out networkObject) && networkObject != null;
    }
}
