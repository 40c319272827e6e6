/*
 * Runs both sides of a room's Netcode session from one component. With --ford-server it is the
 * authority: it approves named connections, gives each player a peer number from 1 to 8, and sends
 * a roster to every seated client. Otherwise it asks the rooms server over HTTP for a room's host
 * and port, and connects as a client. Clients send commands and movement as raw bytes on named
 * messages, and the authority sends state and motion back to single peers. A seat that has been
 * left is held for ExpirySeconds so the same name gets its number back, and a client dropped
 * without a reason retries within that same window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Actor.Presentation
{
    /// <summary>
    /// The village's online session: the room list, a room joined by code, its peers, and the commands, state and movement
    /// sent between them. Each room is served by a headless world (the player started with --ford-server, the authority);
    /// the rooms server (FORD_ROOMS_SERVER) keeps the list and starts a world for each room it creates. Players are the
    /// world's Netcode clients; until one joins a room the session is idle and the village runs alone.
    /// </summary>
    public sealed class FordNetSession : MonoBehaviour
    {
        /// <summary>
        /// Named message channels. The sender and the handler registered on the other side must use
        /// the same string.
        /// </summary>
        const string Hello = "ford.hello", Roster = "ford.roster", CommandMessage = "ford.command", StateMessage = "ford.state",
            MoveMessage = "ford.move", MotionMessage = "ford.motion";
        /// <summary>
        /// Serves both sides: how long the authority holds a vacated seat, and how long a dropped
        /// client keeps trying to come back. A client therefore stops retrying about when its seat
        /// would be given away.
        /// </summary>
        const float ExpirySeconds = 30f;
        /// <summary>
        /// Bounds peer numbers to 1 to 8 and caps room capacity.
        /// </summary>
        const int MaxPeers = 8;

        /// <summary>
        /// JsonUtility shapes for the rooms server's answers and requests. Field names must match
        /// its JSON keys.
        /// </summary>
        [Serializable] sealed class RoomList { public FordLobbyInfo[] rooms; }
        [Serializable] sealed class RoomAddress { public string code, host; public int port; }
        [Serializable] sealed class NewRoom { public string name; public int capacity; }
        [Serializable] sealed class WorldReport { public int players; public bool started; }

        /// <summary>The scene's session, or null before a scene made one.</summary>
        public static FordNetSession Active { get; private set; }

        /// <summary>
        /// Filled by RefreshRooms from the rooms server's list.
        /// </summary>
        public readonly List<FordLobbyInfo> Rooms = new();
        public string RoomCode { get; private set; } = "";
        public bool Busy { get; private set; }
        /// <summary>What the rooms page tells the player; each new message also goes to the log.</summary>
        public string Status { get => status; private set { if (value.Length > 0 && value != status) Debug.Log("FORD_ROOMS " + value); status = value; } }
        /// <summary>
        /// Sorted ascending on the authority. A client takes the order the roster sends.
        /// </summary>
        public int[] Peers { get; private set; } = Array.Empty<int>();
        /// <summary>
        /// Peer numbers start at 1, so 0 means none. The FirstOrDefault lookups below rely on this.
        /// </summary>
        public int LocalPeer { get; private set; }
        public int OwnerPeer { get; private set; }
        public bool IsAuthority { get; private set; }
        public bool IsClientReady { get; private set; }
        public bool RoundStarted { get; private set; }
        /// <summary>
        /// Round-trip time to the server, only on a connected client. The authority and an
        /// unconnected session report 0.
        /// </summary>
        public int RttMs => manager && manager.IsConnectedClient && !IsAuthority ? (int)manager.NetworkConfig.NetworkTransport.GetCurrentRtt(NetworkManager.ServerClientId) : 0;

        public event Action<int, string> PeerJoined;
        public event Action<int> PeerLeft, PeerExpired;
        public event Action<int, byte[], int> Command, MoveInput;
        public event Action<byte[], int> State, MoveState;

        NetworkManager manager;
        UnityTransport transport;
        /// <summary>
        /// Peer to player name. On the authority a name stays after its player leaves, until the
        /// seat expires, so a returning name can be matched.
        /// </summary>
        readonly Dictionary<int, string> names = new();
        // The authority's seats: peer -> Netcode client, and the seats of players gone who may still come back.
        readonly Dictionary<int, ulong> seats = new();
        /// <summary>
        /// Vacated peer to the realtimeSinceStartup value when it left.
        /// </summary>
        readonly Dictionary<int, float> leftAt = new();
        // Names approved and not yet seated, by Netcode client.
        readonly List<(ulong client, string name)> approvedNames = new();
        int capacity = MaxPeers;
        string status = "";
        /// <summary>
        /// nextReport is the next time a world report is due. rejoinUntil is the end of the
        /// client's retry window, with 0 meaning no window is open.
        /// </summary>
        float nextReport, rejoinUntil;

        // The rooms network: FORD_ROOMS_SERVER when set (the rooms stand-in on this machine, which also starts the worlds and
        // hears their reports), else the production one, whose certificate must come from the pinned root.
        const string ProductionRooms = "https://rooms.ford-village.example";
        /// <summary>
        /// The trailing slash is trimmed so paths such as "/rooms" can be appended directly.
        /// </summary>
        static string LocalRooms => Environment.GetEnvironmentVariable("FORD_ROOMS_SERVER") is { Length: > 0 } server ? server.TrimEnd('/') : null;
        static string RoomsServer => LocalRooms ?? ProductionRooms;

        /// <summary>The session, made with the scene's first village; with --ford-server it serves the room at once. It outlives
        /// the scene (its NetworkManager is kept across loads), so the village reloaded in a room stays in it.</summary>
        public static FordNetSession EnsureFor(Scene scene)
        {
            // A destroyed session compares as false, so a new one is made in its place.
            if (Active) return Active;
            var holder = new GameObject("Ford online session");
            // NetworkManager and UnityTransport are added first because Awake runs during
            // AddComponent and fetches both.
            holder.AddComponent<NetworkManager>();
            holder.AddComponent<UnityTransport>();
            return holder.AddComponent<FordNetSession>();
        }

        void Awake()
        {
            manager = GetComponent<NetworkManager>();
            transport = GetComponent<UnityTransport>();
            // The manager sends through this transport on both the server and client paths.
            manager.NetworkConfig.NetworkTransport = transport;
            Active = this;
            string[] args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "--ford-server") >= 0) Serve(args);
        }

        void OnDestroy()
        {
            // Clears the static only if it still points here, so a newer session's reference is
            // not lost.
            if (Active == this) Active = null;
        }

        static string Option(string[] args, string name, string fallback)
        {
            // Returns the argument after the flag. The fallback applies when the flag is missing
            // or is the last argument, so ["--ford-port", "7800"] yields "7800".
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
        }

        // --- the authority: the headless world of one room ------------------------------------------
        void Serve(string[] args)
        {
            IsAuthority = true;
            RoomCode = Option(args, "--ford-room", "LOCAL");
            // The capacity is clamped to the range 2 to 8, so --ford-capacity 20 gives 8 and 1
            // gives 2.
            capacity = Mathf.Clamp(int.Parse(Option(args, "--ford-capacity", MaxPeers.ToString())), 2, MaxPeers);
            transport.SetConnectionData("127.0.0.1", ushort.Parse(Option(args, "--ford-port", "7790")));
            manager.NetworkConfig.ConnectionApproval = true;
            manager.ConnectionApprovalCallback = (request, response) =>
            {
                // The payload is the UTF-8 player name the client put in ConnectionData in
                // Connect.
                string name = Encoding.UTF8.GetString(request.Payload ?? Array.Empty<byte>()).Trim();
                // A returning player is one whose name belongs to a seat still held after leaving.
                bool returning = names.Any(n => n.Value == name && leftAt.ContainsKey(n.Key));
                // Held seats count against capacity. In a room of 4 with 3 seated and 1 away, a
                // new name is refused but the away player's name still gets in.
                response.Approved = name.Length > 0 && (returning || seats.Count + leftAt.Count < capacity);
                // The reason is set every time but matters only when the player is refused.
                response.Reason = name.Length == 0 ? "Нужно имя путника" : "Комната заполнена";
                if (response.Approved) approvedNames.Add((request.ClientNetworkId, name));
            };
            manager.OnClientConnectedCallback += Seated;
            manager.OnClientDisconnectCallback += Unseated;
            // On failure the status reports the port as taken and no handlers are registered.
            if (!manager.StartServer()) { Status = "Порт комнаты занят"; return; }
            // FromPeer turns the Netcode sender into a peer number before raising the event.
            manager.CustomMessagingManager.RegisterNamedMessageHandler(CommandMessage, (sender, reader) => FromPeer(sender, reader, Command));
            manager.CustomMessagingManager.RegisterNamedMessageHandler(MoveMessage, (sender, reader) => FromPeer(sender, reader, MoveInput));
            Debug.Log($"FORD_ROOM {RoomCode} serving on {transport.ConnectionData.Port}");
        }

        void Seated(ulong client)
        {
            string name = "";
            // Takes the name saved at approval for this client, and then drops every pending entry
            // for it.
            foreach (var pending in approvedNames) if (pending.client == client) name = pending.name;
            approvedNames.RemoveAll(p => p.client == client);
            // Reuses a held seat with the same name. Default(KeyValuePair) gives a key of 0 when
            // there is none.
            int peer = names.FirstOrDefault(n => n.Value == name && leftAt.ContainsKey(n.Key)).Key;
            // Otherwise takes the lowest number not in names. Held seats keep their numbers, so
            // with names {1, 2 (held), 3} the newcomer gets 4.
            if (peer == 0) peer = Enumerable.Range(1, MaxPeers).First(p => !names.ContainsKey(p));
            leftAt.Remove(peer);
            names[peer] = name;
            seats[peer] = client;
            // The first player seated becomes owner.
            if (OwnerPeer == 0) OwnerPeer = peer;
            Peers = seats.Keys.OrderBy(p => p).ToArray();
            // Hello carries two ints, the peer's own number and the owner, to this client only.
            // Its handler marks the client ready.
            using (var writer = new FastBufferWriter(8, Allocator.Temp))
            {
                writer.WriteValueSafe(peer);
                writer.WriteValueSafe(OwnerPeer);
                manager.CustomMessagingManager.SendNamedMessage(Hello, client, writer);
            }
            // Every seated client receives the updated roster, the new player included.
            SendRoster();
            PeerJoined?.Invoke(peer, name);
        }

        void Unseated(ulong client)
        {
            int peer = seats.FirstOrDefault(s => s.Value == client).Key;
            // A client never seated, such as one refused at approval, is ignored.
            if (peer == 0) return;
            seats.Remove(peer);
            // The seat is held from now. Update frees it after ExpirySeconds.
            leftAt[peer] = Time.realtimeSinceStartup;
            Peers = seats.Keys.OrderBy(p => p).ToArray();
            // Ownership passes to the lowest remaining peer, or to 0 when the room is empty.
            if (OwnerPeer == peer) OwnerPeer = Peers.Length > 0 ? Peers[0] : 0;
            SendRoster();
            PeerLeft?.Invoke(peer);
        }

        void SendRoster()
        {
            // The buffer starts at 64 bytes and can grow to 4096.
            using var writer = new FastBufferWriter(64, Allocator.Temp, 4096);
            // Layout: owner, started, count, then for each peer its number, name byte length and
            // UTF-8 name bytes. The Roster handler in StartClient reads it in the same order.
            writer.WriteValueSafe(OwnerPeer);
            writer.WriteValueSafe(RoundStarted);
            writer.WriteValueSafe(Peers.Length);
            foreach (int peer in Peers)
            {
                byte[] name = Encoding.UTF8.GetBytes(names[peer]);
                writer.WriteValueSafe(peer);
                writer.WriteValueSafe(name.Length);
                writer.WriteBytesSafe(name);
            }
            // Sent to all seated clients at once.
            manager.CustomMessagingManager.SendNamedMessage(Roster, seats.Values.ToArray(), writer);
        }

        void FromPeer(ulong sender, FastBufferReader reader, Action<int, byte[], int> handler)
        {
            int peer = seats.FirstOrDefault(s => s.Value == sender).Key;
            // Messages from clients without a seat are dropped.
            if (peer == 0) return;
            byte[] data = Payload(reader);
            handler?.Invoke(peer, data, data.Length);
        }

        static byte[] Payload(FastBufferReader reader)
        {
            // The payload is everything left in the message after the reader's position.
            var data = new byte[reader.Length - reader.Position];
            reader.ReadBytesSafe(ref data, data.Length);
            return data;
        }

        void ToPeer(string channel, int peer, byte[] data, int length)
        {
            // An unknown or vacated peer is skipped.
            if (!seats.TryGetValue(peer, out ulong client)) return;
            using var writer = new FastBufferWriter(length, Allocator.Temp, length);
            writer.WriteBytesSafe(data, length);
            // Fragmented, sequenced reliable delivery lets payloads larger than one packet arrive
            // whole and in order.
            manager.CustomMessagingManager.SendNamedMessage(channel, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        void ToAuthority(string channel, byte[] data, int length)
        {
            // Only a client that has received Hello sends. The authority, and a client still
            // joining or rejoining, drop the data.
            if (IsAuthority || !IsClientReady) return;
            using var writer = new FastBufferWriter(length, Allocator.Temp, length);
            writer.WriteBytesSafe(data, length);
            manager.CustomMessagingManager.SendNamedMessage(channel, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        public void SendCommand(byte[] data, bool reliable, int length) => ToAuthority(CommandMessage, data, length);
        public void SendMove(byte[] data, int length) => ToAuthority(MoveMessage, data, length);
        public void SendState(int peer, byte[] data, bool reliable, int length) { if (IsAuthority) ToPeer(StateMessage, peer, data, length); }
        public void SendMoveState(int peer, byte[] data, int length) { if (IsAuthority) ToPeer(MotionMessage, peer, data, length); }

        public void SetRoundStarted(bool started)
        {
            // Only the authority changes this value, and it re-sends the roster only on an actual
            // change.
            if (!IsAuthority || RoundStarted == started) return;
            RoundStarted = started;
            SendRoster();
        }

        // The proofs' dropped connection: the authority cuts the peer's link, as a network would.
        public void DropProofConnection(int peer)
        {
            // Disconnecting fires Unseated, so the seat is held as for any lost link.
            if (IsAuthority && seats.TryGetValue(peer, out ulong client)) manager.DisconnectClient(client);
        }

        /// <summary>
        /// Unknown peers yield an empty string.
        /// </summary>
        public string GetName(int peer) => names.TryGetValue(peer, out string name) ? name : "";

        void Update()
        {
            if (!IsAuthority) return;
            // The expired keys are copied with ToArray because leftAt is changed inside the loop.
            // Dropping the name frees the peer number for newcomers.
            foreach (int peer in leftAt.Where(l => Time.realtimeSinceStartup - l.Value > ExpirySeconds).Select(l => l.Key).ToArray())
            {
                leftAt.Remove(peer);
                Debug.Log($"FORD_ROOM {RoomCode} gives up the seat of {GetName(peer)}");
                names.Remove(peer);
                PeerExpired?.Invoke(peer);
            }
            // The world reports its player count and round state every 2 seconds, and only to a
            // local rooms server.
            if (LocalRooms != null && Time.realtimeSinceStartup >= nextReport)
            {
                nextReport = Time.realtimeSinceStartup + 2f;
                string body = JsonUtility.ToJson(new WorldReport { players = seats.Count, started = RoundStarted });
                var report = new UnityWebRequest(LocalRooms + "/rooms/" + RoomCode, "POST")
                    { uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)), downloadHandler = new DownloadHandlerBuffer() };
                report.SetRequestHeader("Content-Type", "application/json");
                // The request is disposed when it completes, since nothing awaits it.
                report.SendWebRequest().completed += _ => report.Dispose();
            }
        }

        // --- a player: the room list, a room by code, the world's client ---------------------------
        public void RefreshRooms()
        {
            // Ignored while a request or connection is in progress, and on the authority.
            if (Busy || IsAuthority) return;
            StartCoroutine(Ask("/rooms", "GET", null, text =>
            {
                Rooms.Clear();
                // A missing or empty list becomes no rooms.
                Rooms.AddRange(JsonUtility.FromJson<RoomList>(text)?.rooms ?? Array.Empty<FordLobbyInfo>());
                Status = "";
            }, null));
        }

        public void CreateRoom(string roomName, string playerName, int capacity)
        {
            if (Busy || IsAuthority) return;
            // Capacity is clamped to the range 2 to 8 before it is sent.
            string body = JsonUtility.ToJson(new NewRoom { name = roomName, capacity = Mathf.Clamp(capacity, 2, MaxPeers) });
            // The answer is the new room's address, which Connect joins with the player's name.
            StartCoroutine(Ask("/rooms", "POST", body, text => Connect(JsonUtility.FromJson<RoomAddress>(text), playerName), "Комнату не удалось создать"));
        }

        public void JoinRoom(string code, string playerName)
        {
            if (Busy || IsAuthority) return;
            // Codes are normalized, so " ab12 " becomes "AB12", and escaped for the path.
            code = (code ?? "").Trim().ToUpperInvariant();
            StartCoroutine(Ask("/rooms/" + Uri.EscapeDataString(code), "GET", null,
                text => Connect(JsonUtility.FromJson<RoomAddress>(text), playerName), "Комнаты с таким кодом нет"));
        }

        /// <summary>
        /// Busy is held for the request. On failure the status is the caller's refusal text when
        /// one was given, else the generic no-answer message.
        /// </summary>
        IEnumerator Ask(string path, string method, string body, Action<string> answered, string refusal)
        {
            Busy = true;
            Status = "Связываемся с сетью комнат…";
            using var request = new UnityWebRequest(RoomsServer + path, method) { downloadHandler = new DownloadHandlerBuffer(), timeout = 15 };
            // Only the production rooms server is checked against the pinned root.
            if (LocalRooms == null) request.certificateHandler = new FordRelease.PinnedRoot();
            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            yield return request.SendWebRequest();
            // Busy is cleared before the callback, which may set it again through Connect.
            Busy = false;
            if (request.result == UnityWebRequest.Result.Success) answered(request.downloadHandler.text);
            else Status = request.responseCode == 404 && refusal != null ? refusal : refusal ?? "Сеть комнат не отвечает";
        }

        void Connect(RoomAddress room, string playerName)
        {
            // An answer without a room code is rejected before any connection.
            if (room == null || string.IsNullOrEmpty(room.code)) { Status = "Сеть комнат ответила неверно"; return; }
            RoomCode = room.code;
            Busy = true;
            Status = "Входим в комнату " + room.code + "…";
            transport.SetConnectionData(room.host, (ushort)room.port);
            // The approval callback on the authority reads the name from this payload.
            manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(playerName);
            // The handler is removed before it is added, so repeated joins leave one subscription.
            manager.OnClientDisconnectCallback -= Dropped;
            manager.OnClientDisconnectCallback += Dropped;
            StartClient();
        }

        void StartClient()
        {
            // A client that cannot start forgets the room.
            if (!manager.StartClient()) { Forget("Не удалось войти в комнату"); return; }
            // Hello makes the client ready to send and closes any retry window.
            manager.CustomMessagingManager.RegisterNamedMessageHandler(Hello, (sender, reader) =>
            {
                reader.ReadValueSafe(out int peer);
                reader.ReadValueSafe(out int owner);
                LocalPeer = peer;
                OwnerPeer = owner;
                IsClientReady = true;
                rejoinUntil = 0f;
                Busy = false;
                Status = "";
            });
            manager.CustomMessagingManager.RegisterNamedMessageHandler(Roster, (sender, reader) =>
            {
                // Reads the layout written by SendRoster and caches each peer's name.
                reader.ReadValueSafe(out int owner);
                reader.ReadValueSafe(out bool started);
                reader.ReadValueSafe(out int count);
                var peers = new int[count];
                for (int i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out peers[i]);
                    reader.ReadValueSafe(out int length);
                    var name = new byte[length];
                    reader.ReadBytesSafe(ref name, length);
                    names[peers[i]] = Encoding.UTF8.GetString(name);
                }
                OwnerPeer = owner;
                RoundStarted = started;
                // Raises PeerLeft for peers missing from the new roster, before Peers is replaced.
                foreach (int gone in Peers.Except(peers)) PeerLeft?.Invoke(gone);
                // Logs the player list only when it changed.
                if (!peers.SequenceEqual(Peers)) Debug.Log("FORD_ROOM " + RoomCode + " players: " + string.Join(", ", peers.Select(GetName)));
                Peers = peers;
            });
            // State and motion payloads are passed on whole with their length.
            manager.CustomMessagingManager.RegisterNamedMessageHandler(StateMessage, (sender, reader) => { byte[] data = Payload(reader); State?.Invoke(data, data.Length); });
            manager.CustomMessagingManager.RegisterNamedMessageHandler(MotionMessage, (sender, reader) => { byte[] data = Payload(reader); MoveState?.Invoke(data, data.Length); });
        }

        // A connection lost without a word from the world is tried again until the world would give the seat away.
        void Dropped(ulong client)
        {
            if (IsAuthority) return;
            // Retries only when the server gave no reason and the client was ready or is still
            // inside the window. The first drop opens a window of ExpirySeconds.
            if (string.IsNullOrEmpty(manager.DisconnectReason) && (IsClientReady || rejoinUntil > Time.realtimeSinceStartup))
            {
                if (rejoinUntil == 0f) rejoinUntil = Time.realtimeSinceStartup + ExpirySeconds;
                IsClientReady = false;
                Busy = true;
                Status = "Связь потеряна, возвращаемся в комнату " + RoomCode + "…";
                StartCoroutine(Rejoin());
                return;
            }
            // Otherwise the session gives up, using the server's reason or a generic lost-link or
            // no-answer message.
            Forget(string.IsNullOrEmpty(manager.DisconnectReason) ? (IsClientReady ? "Связь с комнатой потеряна" : "Комната не отвечает") : manager.DisconnectReason);
        }

        IEnumerator Rejoin()
        {
            yield return new WaitForSecondsRealtime(1f);
            // Retries after one second if the window is still open and the manager has stopped.
            // Another drop brings Dropped back to schedule the next try.
            if (rejoinUntil > 0f && !manager.IsListening) StartClient();
        }

        public void LeaveRoom()
        {
            if (IsAuthority) return;
            // Stops pending requests and rejoin tries so nothing reconnects after leaving.
            StopAllCoroutines();
            manager.Shutdown();
            Forget("");
        }

        void Forget(string status)
        {
            // Clears every piece of room state back to the idle session, with the given status.
            rejoinUntil = 0f;
            RoomCode = "";
            Busy = IsClientReady = RoundStarted = false;
            LocalPeer = OwnerPeer = 0;
            Peers = Array.Empty<int>();
            names.Clear();
            Status = status;
        }
    }
}
