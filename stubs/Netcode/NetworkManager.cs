// Stand-in for Unity Netcode's NetworkManager, NetworkConfig, NetworkClient, NetworkSpawnManager and CustomMessagingManager
// (written from the scripts' calls and the package's public docs): server, host or client of one session over the configured
// transport, with connection approval, the player object, spawned objects and their visibility, and named messages.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    [Serializable]
    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval;
        public byte[] ConnectionData = Array.Empty<byte>();
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new();
        readonly NetworkManager manager;
        internal NetworkSpawnManager(NetworkManager manager) => this.manager = manager;

        public NetworkObject GetLocalPlayerObject() =>
            SpawnedObjectsList.FirstOrDefault(o => o.IsPlayerObject && o.OwnerClientId == manager.LocalClientId);
        internal IEnumerable<NetworkObject> InOrder() => SpawnedObjectsList.OrderBy(o => o.NetworkObjectId).ToArray();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(messageName, new[] { clientId }, messageStream, networkDelivery);

        // A client sends only to the server; the host delivers to itself without the transport.
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            foreach (ulong clientId in clientIds)
            {
                if (!manager.IsServer && clientId != NetworkManager.ServerClientId)
                {
                    UnityEngine.Debug.LogError("Clients can send named messages to the server only.");
                    continue;
                }
                if (manager.IsHost && clientId == NetworkManager.ServerClientId) { Receive(manager.LocalClientId, messageName, payload); continue; }
                FastBufferWriter writer = manager.Compose(NetworkManager.Message.Named);
                Codec.WriteString(writer, messageName);
                Codec.WriteBytes(writer, payload);
                manager.Send(clientId, writer);
            }
        }

        internal void Receive(ulong sender, string name, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(payload, 0, payload.Length));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public string Reason;
            public bool Pending;
        }

        internal enum Message : byte { Hello, Approved, Reason, Synced, Spawn, Despawn, Variable, Ownership, Rpc, Named }

        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig = new();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";
        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        // The server's view of the approved clients (the host's own client among them).
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => clientIds;

        readonly Dictionary<ulong, NetworkClient> clients = new();
        readonly List<ulong> clientIds = new();
        readonly List<(ulong client, ConnectionApprovalResponse response)> pending = new();
        readonly Dictionary<uint, GameObject> prefabs = new();
        readonly List<GameObject> addedPrefabs = new();
        internal ulong lastObjectId;
        Stopwatch pace;
        double paceStart;

        NetworkTransport Transport => NetworkConfig.NetworkTransport;

        void OnEnable()
        {
            if (Singleton == null) Singleton = this;
            if (transform.parent == null) DontDestroyOnLoad(gameObject);
        }

        void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            addedPrefabs.Add(prefab);
            Register(prefab);
        }

        // Prefabs are told apart by their name, so each peer that builds the same prefab in code gives it the same hash.
        void Register(GameObject prefab)
        {
            if (prefab == null) return;
            NetworkObject networkObject = prefab.GetComponent<NetworkObject>();
            if (networkObject == null) { UnityEngine.Debug.LogError($"Prefab {prefab.name} has no NetworkObject."); return; }
            if (networkObject.GlobalObjectIdHash == 0)
            {
                // The hash is FNV-1a style over the name's chars, with 0 bumped to 1 because 0
                // means unset. Unity instead sets GlobalObjectIdHash in the editor from the prefab
                // asset's identity.
                uint hash = 2166136261;
                foreach (char c in prefab.name) hash = (hash ^ c) * 16777619;
                networkObject.GlobalObjectIdHash = hash == 0 ? 1 : hash;
            }
            if (prefabs.TryGetValue(networkObject.GlobalObjectIdHash, out GameObject other) && other != prefab)
                UnityEngine.Debug.LogError($"Prefabs {other.name} and {prefab.name} have the same hash.");
            prefabs[networkObject.GlobalObjectIdHash] = prefab;
        }

        public bool StartServer() => Begin(true, false);
        public bool StartHost() => Begin(true, true);
        public bool StartClient() => Begin(false, true);

        bool Begin(bool server, bool client)
        {
            if (IsListening) { UnityEngine.Debug.LogWarning("Cannot start: the NetworkManager is already running."); return false; }
            if (Transport == null) { UnityEngine.Debug.LogError("No transport has been selected!"); return false; }
            SpawnManager = new NetworkSpawnManager(this);
            CustomMessagingManager = new CustomMessagingManager(this);
            Register(NetworkConfig.PlayerPrefab);
            foreach (GameObject prefab in addedPrefabs) Register(prefab);
            IsServer = server;
            IsClient = client;
            LocalClientId = ServerClientId;
            DisconnectReason = "";
            if (!(server ? Transport.StartServer() : Transport.StartClient()))
            {
                IsServer = IsClient = false;
                return false;
            }
            IsListening = true;
            pace = null;
            NetworkUpdateLoop.EarlyUpdate += Receive;
            NetworkUpdateLoop.PreUpdate += Tick;
            NetworkUpdateLoop.PostLateUpdate += Flush;
            if (server)
            {
                foreach (NetworkObject sceneObject in NetworkObject.SceneObjects().Where(o => !o.IsSpawned && o.gameObject.activeInHierarchy))
                    sceneObject.SpawnInternal(ServerClientId, false);
                if (client) Approve(ServerClientId, NetworkConfig.ConnectionData);
            }
            return true;
        }

        public void Shutdown()
        {
            // Shutdown takes effect at once in this stub: clients are dropped, spawned objects are
            // despawned and the transport is closed. Unity's Shutdown only marks the manager as
            // shutting down and finishes during its own update.
            if (!IsListening) return;
            if (IsServer) foreach (ulong id in clientIds.Where(id => id != ServerClientId)) Transport.DisconnectRemoteClient(id);
            foreach (NetworkObject spawned in SpawnManager.InOrder())
            {
                spawned.LocalDespawn();
                if (spawned.GlobalObjectIdHash != 0) Destroy(spawned.gameObject);
            }
            Transport.Shutdown();
            clients.Clear();
            clientIds.Clear();
            pending.Clear();
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            NetworkUpdateLoop.EarlyUpdate -= Receive;
            NetworkUpdateLoop.PreUpdate -= Tick;
            NetworkUpdateLoop.PostLateUpdate -= Flush;
        }

        // The server ends a client's connection; the reason reaches the client as its DisconnectReason.
        public void DisconnectClient(ulong clientId, string reason = null)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server can disconnect clients.");
            if (clientId == ServerClientId) return;
            if (reason != null)
            {
                FastBufferWriter writer = Compose(Message.Reason);
                Codec.WriteString(writer, reason);
                Send(clientId, writer);
            }
            Transport.DisconnectRemoteClient(clientId);
            ClientLeft(clientId);
        }

        internal FastBufferWriter Compose(Message kind)
        {
            var writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp, int.MaxValue);
            writer.WriteValueSafe((byte)kind);
            return writer;
        }

        internal void Send(ulong clientId, FastBufferWriter writer)
        {
            if (IsServer && !clients.ContainsKey(clientId) && !pending.Any(p => p.client == clientId)) return;
            Transport.Send(clientId, writer.ToArray());
        }

        void Approve(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = NetworkConfig.PlayerPrefab != null };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response = new ConnectionApprovalResponse();
                ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
            }
            pending.Add((clientId, response));
            Tick();
        }

        // Concludes the approvals whose answer is no longer pending.
        void Tick()
        {
            foreach (var (clientId, response) in pending.Where(p => !p.response.Pending).ToArray())
            {
                pending.Remove((clientId, response));
                if (!response.Approved)
                {
                    if (clientId == ServerClientId) { UnityEngine.Debug.LogWarning("The host's own client was not approved."); continue; }
                    FastBufferWriter refusal = Compose(Message.Reason);
                    Codec.WriteString(refusal, response.Reason ?? "");
                    Transport.Send(clientId, refusal.ToArray());
                    Transport.DisconnectRemoteClient(clientId);
                    continue;
                }
                clients[clientId] = new NetworkClient { ClientId = clientId };
                clientIds.Add(clientId);
                if (clientId != ServerClientId)
                {
                    FastBufferWriter approved = Compose(Message.Approved);
                    approved.WriteValueSafe(clientId);
                    Send(clientId, approved);
                    foreach (NetworkObject spawned in SpawnManager.InOrder())
                        if (spawned.CheckObjectVisibility == null || spawned.CheckObjectVisibility(clientId)) spawned.Show(clientId);
                }
                if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
                    Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
                if (clientId != ServerClientId) Send(clientId, Compose(Message.Synced));
                else IsConnectedClient = true;
                OnClientConnectedCallback?.Invoke(clientId);
            }
        }

        void Receive()
        {
            while (IsListening && Transport.PollEvent(out ulong peer, out byte[] payload) is var kind && kind != NetworkEvent.Nothing)
            {
                switch (kind)
                {
                    case NetworkEvent.Connect:
                        if (IsServer) break;
                        FastBufferWriter hello = Compose(Message.Hello);
                        Codec.WriteBytes(hello, NetworkConfig.ConnectionData);
                        Send(ServerClientId, hello);
                        break;
                    case NetworkEvent.Disconnect:
                        if (IsServer) ClientLeft(peer);
                        else
                        {
                            OnClientDisconnectCallback?.Invoke(LocalClientId);
                            Shutdown();
                        }
                        break;
                    case NetworkEvent.Data:
                        try { Handle(peer, payload); }
                        catch (Exception e) { UnityEngine.Debug.LogException(e); }
                        break;
                }
            }
        }

        void ClientLeft(ulong clientId)
        {
            pending.RemoveAll(p => p.client == clientId);
            if (!clients.ContainsKey(clientId)) return;
            OnClientDisconnectCallback?.Invoke(clientId);
            clients.Remove(clientId);
            clientIds.Remove(clientId);
            foreach (NetworkObject spawned in SpawnManager.InOrder())
            {
                spawned.Observers.Remove(clientId);
                if (spawned.OwnerClientId == clientId) spawned.Despawn(true);
            }
        }

        void Handle(ulong sender, byte[] payload)
        {
            var reader = new FastBufferReader(payload, 0, payload.Length);
            reader.ReadValueSafe(out byte kind);
            // From a client the server takes a hello, then only calls and named messages once it is approved.
            if (IsServer && (Message)kind != Message.Hello && (Message)kind != Message.Rpc && (Message)kind != Message.Named) return;
            if (IsServer && (Message)kind != Message.Hello && !clients.ContainsKey(sender)) return;
            switch ((Message)kind)
            {
                case Message.Hello:
                    if (!clients.ContainsKey(sender) && !pending.Any(p => p.client == sender)) Approve(sender, Codec.ReadBytes(reader));
                    break;
                case Message.Approved:
                    reader.ReadValueSafe(out ulong id);
                    LocalClientId = id;
                    break;
                case Message.Reason:
                    DisconnectReason = Codec.ReadString(reader);
                    break;
                case Message.Synced:
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case Message.Spawn:
                    NetworkObject.ReceiveSpawn(this, reader, prefabs);
                    break;
                case Message.Despawn:
                    reader.ReadValueSafe(out ulong despawned);
                    if (SpawnManager.SpawnedObjects.TryGetValue(despawned, out NetworkObject gone)) gone.RemovedByServer();
                    break;
                case Message.Variable:
                    reader.ReadValueSafe(out ulong owner);
                    reader.ReadValueSafe(out ushort behaviour);
                    reader.ReadValueSafe(out ushort variable);
                    if (SpawnManager.SpawnedObjects.TryGetValue(owner, out NetworkObject holder))
                        holder.Behaviours[behaviour].Variables[variable].ReadValue(reader, true);
                    break;
                case Message.Ownership:
                    reader.ReadValueSafe(out ulong owned);
                    reader.ReadValueSafe(out ulong newOwner);
                    if (SpawnManager.SpawnedObjects.TryGetValue(owned, out NetworkObject changed)) changed.OwnerClientId = newOwner;
                    break;
                case Message.Rpc:
                    NetworkBehaviour.ReceiveRpc(this, sender, reader);
                    break;
                case Message.Named:
                    string name = Codec.ReadString(reader);
                    CustomMessagingManager.Receive(sender, name, Codec.ReadBytes(reader));
                    break;
            }
        }

        // Sends the NetworkVariables the server changed this frame to the objects' observers, then keeps the frame to real time.
        void Flush()
        {
            // Dirty NetworkVariables go out every frame here, whereas Unity sends them on its
            // network tick. The server's own client is skipped because the server already holds
            // the values.
            if (IsServer)
                foreach (NetworkObject spawned in SpawnManager.InOrder())
                    for (int b = 0; b < spawned.Behaviours.Length; b++)
                        for (int v = 0; v < spawned.Behaviours[b].Variables.Count; v++)
                        {
                            NetworkVariableBase variable = spawned.Behaviours[b].Variables[v];
                            if (!variable.Dirty) continue;
                            variable.Dirty = false;
                            FastBufferWriter writer = Compose(Message.Variable);
                            writer.WriteValueSafe(spawned.NetworkObjectId);
                            writer.WriteValueSafe((ushort)b);
                            writer.WriteValueSafe((ushort)v);
                            variable.WriteValue(writer);
                            foreach (ulong observer in spawned.Observers) if (observer != ServerClientId) Send(observer, writer);
                        }
            // Unity's NetworkManager does not block the frame. This stub sleeps the thread for as
            // long as Time's real clock has run ahead of the stopwatch started on the first flush.
            if (pace == null) { pace = Stopwatch.StartNew(); paceStart = Time.realtimeSinceStartupAsDouble; }
            double ahead = Time.realtimeSinceStartupAsDouble - paceStart - pace.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
    }
}
