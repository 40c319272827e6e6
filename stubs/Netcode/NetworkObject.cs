// Stand-in for Unity Netcode's NetworkObject, NetworkBehaviour and NetworkVariable (written from the scripts' calls and the
// package's public docs): the server spawns objects to their observers with their NetworkVariables, clients instantiate the
// registered prefab (or find the object the scene placed at the same spot), and [Rpc] calls run on their target peers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    [DisallowMultipleComponent]
    public sealed class NetworkObject : MonoBehaviour
    {
        public delegate bool VisibilityDelegate(ulong clientId);

        /// <summary>
        /// Zero in this stub marks an object the scene placed, which clients then find by its
        /// hierarchy path; Netcode gives in-scene placed objects a nonzero GlobalObjectIdHash as
        /// well and matches them by that hash.
        /// </summary>
        [SerializeField] internal uint GlobalObjectIdHash;
        public bool SpawnWithObservers = true;
        public VisibilityDelegate CheckObjectVisibility;
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; private set; }
        public bool IsPlayerObject { get; private set; }
        public NetworkManager NetworkManager => manager != null ? manager : NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        internal readonly HashSet<ulong> Observers = new();
        internal NetworkBehaviour[] Behaviours = Array.Empty<NetworkBehaviour>();
        NetworkManager manager;
        bool spawning;
        readonly List<(ulong client, FastBufferWriter message)> deferred = new();

        /// <summary>
        /// destroyWithScene is ignored here and in the two methods below; in Netcode it decides
        /// whether the object is destroyed when the scene that holds it unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId, false);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, false);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, true);

        internal void SpawnInternal(ulong owner, bool player)
        {
            NetworkManager server = NetworkManager;
            if (server == null || !server.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!server.IsServer) throw new InvalidOperationException("Only server can spawn NetworkObjects");
            if (IsSpawned) { Debug.LogError($"{name} is already spawned."); return; }
            spawning = true;
            try { Begin(server, ++server.lastObjectId, owner, player, null); }
            finally { spawning = false; }
            foreach (ulong observer in Observers) if (observer != NetworkManager.ServerClientId) server.Send(observer, SpawnMessage());
            foreach (var (client, message) in deferred) server.Send(client, message);
            deferred.Clear();
            foreach (NetworkBehaviour behaviour in Behaviours) foreach (NetworkVariableBase variable in behaviour.Variables) variable.Dirty = false;
        }

        // Both sides: bind the behaviours and variables (a client first takes the values the server sent), then the spawn callbacks.
        void Begin(NetworkManager network, ulong id, ulong owner, bool player, FastBufferReader? values)
        {
            manager = network;
            NetworkObjectId = id;
            OwnerClientId = owner;
            IsPlayerObject = player;
            Behaviours = GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.GetComponentInParent<NetworkObject>(true) == this).ToArray();
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                behaviour.Attach(this);
                if (values is FastBufferReader reader) foreach (NetworkVariableBase variable in behaviour.Variables) variable.ReadValue(reader, false);
            }
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                NetworkManager argument = network;
                try { behaviour.PreSpawn(ref argument); } catch (Exception e) { Debug.LogException(e, behaviour); }
            }
            Observers.Clear();
            if (network.IsServer)
            {
                Observers.Add(NetworkManager.ServerClientId);
                if (SpawnWithObservers)
                    foreach (ulong client in network.ConnectedClientsIds)
                        if (CheckObjectVisibility == null || CheckObjectVisibility(client)) Observers.Add(client);
                if (player && network.ConnectedClients.TryGetValue(owner, out NetworkClient ownerClient)) ownerClient.PlayerObject = this;
            }
            IsSpawned = true;
            network.SpawnManager.SpawnedObjects[id] = this;
            network.SpawnManager.SpawnedObjectsList.Add(this);
            foreach (NetworkBehaviour behaviour in Behaviours)
                try { behaviour.OnNetworkSpawn(); } catch (Exception e) { Debug.LogException(e, behaviour); }
        }

        FastBufferWriter SpawnMessage()
        {
            FastBufferWriter writer = manager.Compose(NetworkManager.Message.Spawn);
            writer.WriteValueSafe(NetworkObjectId);
            writer.WriteValueSafe(OwnerClientId);
            writer.WriteValueSafe(IsPlayerObject);
            writer.WriteValueSafe(GlobalObjectIdHash);
            Codec.WriteString(writer, GlobalObjectIdHash == 0 ? SceneKey() : "");
            writer.WriteValueSafe(transform.position);
            writer.WriteValueSafe(transform.rotation);
            foreach (NetworkBehaviour behaviour in Behaviours) foreach (NetworkVariableBase variable in behaviour.Variables) variable.WriteValue(writer);
            return writer;
        }

        internal static void ReceiveSpawn(NetworkManager client, FastBufferReader reader, Dictionary<uint, GameObject> prefabs)
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out ulong owner);
            reader.ReadValueSafe(out bool player);
            reader.ReadValueSafe(out uint hash);
            string key = Codec.ReadString(reader);
            reader.ReadValueSafe(out Vector3 position);
            reader.ReadValueSafe(out Quaternion rotation);
            if (client.SpawnManager.SpawnedObjects.ContainsKey(id)) return;
            NetworkObject target;
            if (hash != 0)
            {
                if (!prefabs.TryGetValue(hash, out GameObject prefab)) { Debug.LogError($"No registered prefab has the hash {hash}."); return; }
                target = Instantiate(prefab, position, rotation).GetComponent<NetworkObject>();
            }
            else
            {
                target = SceneObjects().FirstOrDefault(o => !o.IsSpawned && o.SceneKey() == key);
                if (target == null) { Debug.LogError($"The scene has no NetworkObject at {key}."); return; }
                if (!target.gameObject.activeSelf) target.gameObject.SetActive(true);
            }
            target.Begin(client, id, owner, player, reader);
        }

        // Objects the scene placed: the ones no registered prefab made. Peers that build the same scene find each at the same key.
        internal static IEnumerable<NetworkObject> SceneObjects() => Resources.FindObjectsOfTypeAll<NetworkObject>().Where(o => o.GlobalObjectIdHash == 0);

        string SceneKey()
        {
            static string PathOf(Transform t)
            {
                string path = "";
                for (; t != null; t = t.parent)
                {
                    int index = 0;
                    if (t.parent != null) while (t.parent.GetChild(index) != t) index++;
                    path = "/" + t.name + "#" + index + path;
                }
                return path;
            }
            string own = PathOf(transform);
            return own + "~" + SceneObjects().Count(o => o.GetInstanceID() < GetInstanceID() && PathOf(o.transform) == own);
        }

        internal void Show(ulong clientId)
        {
            Observers.Add(clientId);
            if (clientId != NetworkManager.ServerClientId) manager.Send(clientId, SpawnMessage());
        }

        internal void Send(ulong clientId, FastBufferWriter message)
        {
            if (spawning) deferred.Add((clientId, message));
            else manager.Send(clientId, message);
        }

        public void NetworkShow(ulong clientId)
        {
            if (!NetworkManager.IsServer) throw new InvalidOperationException("Only the server can change visibility");
            if (!IsSpawned || Observers.Contains(clientId)) { Debug.LogError($"{name} is not spawned or is already visible to client {clientId}."); return; }
            Show(clientId);
        }

        public void NetworkHide(ulong clientId)
        {
            if (!NetworkManager.IsServer) throw new InvalidOperationException("Only the server can change visibility");
            if (clientId == NetworkManager.ServerClientId || !Observers.Remove(clientId)) { Debug.LogError($"{name} can't be hidden from client {clientId}."); return; }
            FastBufferWriter writer = manager.Compose(NetworkManager.Message.Despawn);
            writer.WriteValueSafe(NetworkObjectId);
            manager.Send(clientId, writer);
        }

        public bool IsNetworkVisibleTo(ulong clientId) => Observers.Contains(clientId);

        /// <summary>
        /// Netcode raises OnGainedOwnership and OnLostOwnership on the behaviours when ownership
        /// changes; this stub's NetworkBehaviour declares neither, so no behaviour is told of the
        /// change.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!NetworkManager.IsServer) throw new InvalidOperationException("Only the server can change ownership");
            OwnerClientId = newOwnerClientId;
            FastBufferWriter writer = manager.Compose(NetworkManager.Message.Ownership);
            writer.WriteValueSafe(NetworkObjectId);
            writer.WriteValueSafe(newOwnerClientId);
            foreach (ulong observer in Observers) if (observer != NetworkManager.ServerClientId) manager.Send(observer, writer);
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) { Debug.LogError($"{name} is not spawned."); return; }
            if (!NetworkManager.IsServer) throw new InvalidOperationException("Only the server can despawn objects");
            FastBufferWriter writer = manager.Compose(NetworkManager.Message.Despawn);
            writer.WriteValueSafe(NetworkObjectId);
            foreach (ulong observer in Observers) if (observer != NetworkManager.ServerClientId) manager.Send(observer, writer);
            LocalDespawn();
            if (destroy) Destroy(gameObject);
        }

        // A client drops what the server despawned or hid: an instance is destroyed, an object the scene placed is put away.
        internal void RemovedByServer()
        {
            LocalDespawn();
            if (GlobalObjectIdHash != 0) Destroy(gameObject);
            else gameObject.SetActive(false);
        }

        internal void LocalDespawn()
        {
            if (!IsSpawned) return;
            foreach (NetworkBehaviour behaviour in Behaviours)
                try { behaviour.OnNetworkDespawn(); } catch (Exception e) { Debug.LogException(e, behaviour); }
            IsSpawned = false;
            manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            manager.SpawnManager.SpawnedObjectsList.Remove(this);
            if (manager.IsServer && IsPlayerObject && manager.ConnectedClients.TryGetValue(OwnerClientId, out NetworkClient client) && client.PlayerObject == this)
                client.PlayerObject = null;
            Observers.Clear();
        }

        void OnDestroy()
        {
            if (!IsSpawned) return;
            if (manager.IsServer) Despawn(false);
            else LocalDespawn();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        sealed class RpcMethod
        {
            public string Key;
            public MethodInfo Method;
            public RpcAttribute Rpc;
            public ParameterInfo[] Parameters;
        }

        static readonly Dictionary<(Type, string), RpcMethod> rpcMethods = new();
        static readonly Dictionary<Type, FieldInfo[]> variableFields = new();
        static bool executing;
        NetworkObject networkObject;
        List<NetworkVariableBase> variables;

        public NetworkObject NetworkObject => networkObject != null ? networkObject : networkObject = GetComponentInParent<NetworkObject>(true);
        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsSpawned && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        protected virtual void OnNetworkPreSpawn(ref NetworkManager networkManager) { }
        internal void PreSpawn(ref NetworkManager networkManager) => OnNetworkPreSpawn(ref networkManager);
        internal void Attach(NetworkObject owner) => networkObject = owner;

        // The NetworkVariable fields, base class first and in declaration order, so that every peer numbers them alike.
        internal List<NetworkVariableBase> Variables
        {
            get
            {
                if (variables != null) return variables;
                if (!variableFields.TryGetValue(GetType(), out FieldInfo[] fields))
                {
                    var chain = new List<Type>();
                    for (Type t = GetType(); t != typeof(NetworkBehaviour); t = t.BaseType) chain.Insert(0, t);
                    variableFields[GetType()] = fields = chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)).OrderBy(f => f.MetadataToken)).ToArray();
                }
                variables = new List<NetworkVariableBase>();
                foreach (FieldInfo declared in fields)
                    if (declared.GetValue(this) is NetworkVariableBase variable) { variable.Behaviour = this; variables.Add(variable); }
                return variables;
            }
        }

        static RpcMethod Find(Type type, string key)
        {
            if (rpcMethods.TryGetValue((type, key), out RpcMethod found)) return found;
            int split = key.LastIndexOf("::", StringComparison.Ordinal);
            for (Type t = type; t != null && split > 0; t = t.BaseType)
                if (t.FullName == key[..split] && t.GetMethod(key[(split + 2)..], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is MethodInfo method)
                    found = new RpcMethod { Key = key, Method = method, Rpc = method.GetCustomAttribute<RpcAttribute>(), Parameters = method.GetParameters() };
            return rpcMethods[(type, key)] = found;
        }

        static bool Permitted(RpcMethod rpc, NetworkBehaviour behaviour, ulong sender) => rpc.Rpc.InvokePermission switch
        {
            RpcInvokePermission.Server => sender == NetworkManager.ServerClientId,
            RpcInvokePermission.Owner => sender == behaviour.OwnerClientId,
            _ => true
        };

        // The woven start of every [Rpc] method: false lets the body run here (the call is being delivered); true means the call
        // was sent to its targets, this peer's own delivery included, and the body must not run again.
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool __SendRpc(NetworkBehaviour behaviour, string method, object[] args)
        {
            if (executing) { executing = false; return false; }
            RpcMethod rpc = Find(behaviour.GetType(), method);
            NetworkManager manager = behaviour.NetworkManager;
            if (manager == null || !manager.IsListening) { Debug.LogError("Rpc methods can only be invoked after starting the NetworkManager!"); return true; }
            if (!behaviour.IsSpawned) { Debug.LogError($"{rpc.Method.Name} can't be sent: {behaviour.name} is not spawned."); return true; }
            if (!Permitted(rpc, behaviour, manager.LocalClientId)) { Debug.LogError($"{rpc.Method.Name} may be invoked by the {rpc.Rpc.InvokePermission} only."); return true; }
            behaviour.Route(rpc, args, manager.LocalClientId, false);
            return true;
        }

        // A client runs what targets itself and sends the rest to the server; the server runs its own part and sends each
        // other target (that observes the object) its copy, except the client the call came from.
        void Route(RpcMethod rpc, object[] args, ulong sender, bool relayed)
        {
            NetworkManager manager = NetworkManager;
            FastBufferWriter? message = null;
            FastBufferWriter Message() => message ??= RpcMessage(rpc, args, sender);
            bool local;
            if (!manager.IsServer)
            {
                local = rpc.Rpc.Target == SendTo.Owner ? IsOwner : rpc.Rpc.Target == SendTo.ClientsAndHost;
                if (rpc.Rpc.Target != SendTo.Owner || !IsOwner) manager.Send(NetworkManager.ServerClientId, Message());
            }
            else
            {
                IEnumerable<ulong> targets = rpc.Rpc.Target switch
                {
                    SendTo.Server => new[] { NetworkManager.ServerClientId },
                    SendTo.Owner => new[] { OwnerClientId },
                    _ => manager.ConnectedClientsIds.ToArray()
                };
                local = false;
                foreach (ulong target in targets)
                {
                    if (target == NetworkManager.ServerClientId) local = true;
                    else if (!(relayed && target == sender) && NetworkObject.Observers.Contains(target)) NetworkObject.Send(target, Message());
                }
            }
            if (local) Run(rpc, args, sender);
        }

        /// <summary>
        /// RpcAttribute.Delivery is never read: Unreliable RPCs go through the same Send as every
        /// other message, where Netcode sends them over an unreliable channel.
        /// </summary>
        FastBufferWriter RpcMessage(RpcMethod rpc, object[] args, ulong sender)
        {
            FastBufferWriter writer = NetworkManager.Compose(NetworkManager.Message.Rpc);
            writer.WriteValueSafe(NetworkObjectId);
            writer.WriteValueSafe((ushort)Array.IndexOf(NetworkObject.Behaviours, this));
            Codec.WriteString(writer, rpc.Key);
            writer.WriteValueSafe(sender);
            for (int i = 0; i < rpc.Parameters.Length; i++)
                if (rpc.Parameters[i].ParameterType != typeof(RpcParams)) Codec.Write(writer, rpc.Parameters[i].ParameterType, args[i]);
            return writer;
        }

        internal static void ReceiveRpc(NetworkManager manager, ulong from, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong objectId);
            reader.ReadValueSafe(out ushort index);
            string key = Codec.ReadString(reader);
            reader.ReadValueSafe(out ulong sender);
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject target) || index >= target.Behaviours.Length) return;
            NetworkBehaviour behaviour = target.Behaviours[index];
            if (Find(behaviour.GetType(), key) is not RpcMethod rpc) return;
            var args = new object[rpc.Parameters.Length];
            for (int i = 0; i < args.Length; i++)
                args[i] = rpc.Parameters[i].ParameterType == typeof(RpcParams) ? default(RpcParams) : Codec.Read(reader, rpc.Parameters[i].ParameterType);
            if (!manager.IsServer) { behaviour.Run(rpc, args, sender); return; }
            if (!Permitted(rpc, behaviour, from)) { Debug.LogWarning($"{rpc.Method.Name} from client {from} refused: only the {rpc.Rpc.InvokePermission} may invoke it."); return; }
            behaviour.Route(rpc, args, from, true);
        }

        void Run(RpcMethod rpc, object[] args, ulong sender)
        {
            for (int i = 0; i < args.Length; i++)
                if (rpc.Parameters[i].ParameterType == typeof(RpcParams)) args[i] = new RpcParams { Receive = new RpcReceiveParams { SenderClientId = sender } };
            executing = true;
            try { rpc.Method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args, null); }
            catch (Exception e) { Debug.LogException(e, this); }
            finally { executing = false; }
        }
    }

    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour Behaviour;
        internal bool Dirty;
        internal abstract void WriteValue(FastBufferWriter writer);
        internal abstract void ReadValue(FastBufferReader reader, bool notify);
    }

    // Written by the server (by default); a change reaches every observer at the end of the frame and raises OnValueChanged there.
    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T value;

        /// <summary>
        /// Only the initial value is taken, where Netcode's constructor also takes read and write
        /// permissions, so a variable its owner writes can't be declared in this stub and the
        /// setter below lets only the server write once spawned.
        /// </summary>
        public NetworkVariable(T value = default) => this.value = value;

        public T Value
        {
            get => value;
            set
            {
                if (Behaviour != null && Behaviour.IsSpawned && !Behaviour.IsServer) { Debug.LogError("Client is not allowed to write to this NetworkVariable"); return; }
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                Dirty = true;
                OnValueChanged?.Invoke(previous, value);
            }
        }

        internal override void WriteValue(FastBufferWriter writer) => Codec.Write(writer, typeof(T), value);

        internal override void ReadValue(FastBufferReader reader, bool notify)
        {
            T previous = value;
            value = (T)Codec.Read(reader, typeof(T));
            if (notify && !EqualityComparer<T>.Default.Equals(previous, value)) OnValueChanged?.Invoke(previous, value);
        }
    }
}
