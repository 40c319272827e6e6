/*
 * Runs the arena's match connection in two roles, chosen at Start by whether ACTOR_GAME_SERVER is
 * set. A client calls Connect, which loads the gameplay scene and leaves the join pending; Update
 * then starts the client with the join ticket as connection data. A server runs Serve, and Approve
 * checks each ticket against the shared secret, records the actor's join order and returns its
 * connection to the registry. For a social-deduction match, the server's Update despawns dropped
 * characters whose grace has ended and sends resume credentials to connected players.
 * OnDisconnected hands a dropped player's character to the server so that BindSocialPlayer can
 * give it back on resume.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Actor.Contracts;
using Actor.Lobby;
using QuabeTra.ActorProtocol.V1;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Actor.Networking
{
    /// <summary>
    /// The arena's session, on the network manager's object. On a client it joins a room's game server with the lobby's join
    /// ticket as the connection payload, resumes with the credential that server issued, or joins as a broadcast observer.
    /// On a game server (the setting ACTOR_GAME_SERVER, a JSON {lobbyId, roomCode, host, gameMode, port, maxPlayers}, and the secret
    /// ACTOR_JOIN_SECRET it shares with the lobby) it admits players by their signed tickets, in join order, keeps a dropped
    /// player through the grace period and admits observers.
    /// </summary>
    public sealed class MatchSession : MonoBehaviour
    {
        /// <summary>
        /// Supplies the game and protocol versions that tickets must match, the gameplay scene name
        /// that Connect loads and Update waits for, and the settings handed to LobbyApiClient.
        /// </summary>
        [SerializeField] LobbyClientSettings settings;
        // A social seat is held for the match's reconnect grace (ACTOR_SOCIAL_CONFIG's ReconnectGraceMs, as SocialMatchSession reads it).
        [Serializable] sealed class SocialSettings { public long ReconnectGraceMs = 30000; }
        /// <summary>
        /// Clamps the configured grace to 1000..120000 ms, so 500 becomes 1000 and 300000 becomes
        /// 120000; JSON that makes JsonUtility throw ArgumentException falls back to 30000.
        /// </summary>
        static long SocialGrace()
        {
            try { return Math.Clamp(JsonUtility.FromJson<SocialSettings>(Environment.GetEnvironmentVariable("ACTOR_SOCIAL_CONFIG") ?? "")?.ReconnectGraceMs ?? 30000, 1000, 120000); }
            catch (ArgumentException) { return 30000; }
        }
        /// <summary>
        /// Field names match the JSON keys that JsonUtility reads; the defaults stand in for keys
        /// the setting leaves out.
        /// </summary>
        [Serializable] internal sealed class ServerSetting { public string lobbyId = "", roomCode = "", host = "", gameMode = "SocialDeduction"; public int port = 7777, maxPlayers = 6; }

        NetworkManager manager;
        UnityTransport transport;
        /// <summary>
        /// The SHA-256 of ACTOR_JOIN_SECRET, set only by Serve; it verifies player and observer
        /// tickets and signs resume credentials.
        /// </summary>
        byte[] secret;
        /// <summary>
        /// Created only in Serve, so it is null on a client; RevokeResume and AcknowledgeResume
        /// guard it with ?.
        /// </summary>
        ResumeAdmissionRegistry registry;
        readonly BroadcastObserverRules observers = new();
        /// <summary>
        /// Maps a network client id to the claims it was admitted with; OnDisconnected removes the
        /// entry.
        /// </summary>
        readonly Dictionary<ulong, JoinTicketClaims> approved = new();
        /// <summary>
        /// Maps an actor id to its position in the order of first admission. Entries are never
        /// removed, so a resumed actor keeps its order and cosmetic index.
        /// </summary>
        readonly Dictionary<string, int> joinOrder = new();
        /// <summary>
        /// Maps an actor id to its player object; the entry outlives a disconnect so the character
        /// can be kept and later replaced.
        /// </summary>
        readonly Dictionary<string, NetworkObject> bodies = new();
        /// <summary>
        /// The generation and realtime of the last credential sent to each actor, so Update does
        /// not resend it every frame.
        /// </summary>
        readonly Dictionary<string, (ulong generation, double at)> issued = new();
        /// <summary>
        /// Every player-ticket nonce accepted so far; a second use of the same ticket is refused.
        /// </summary>
        readonly HashSet<string> nonces = new();
        string credential, lobbyScene;
        /// <summary>
        /// A client join waiting for the gameplay scene; Connect sets it and StartClient clears it.
        /// </summary>
        JoinInfo joining;
        bool serving;

        public LobbyClientSettings ClientSettings => settings;
        public string MatchId { get; private set; } = "";
        public string GameMode { get; private set; } = "";
        public string RoomCode { get; private set; } = "";
        public bool IsConnected => manager != null && manager.IsListening && (manager.IsServer || manager.IsConnectedClient);
        public bool IsBroadcastObserver { get; private set; }
        public bool IsResuming { get; private set; }
        public bool IsReturningToLobby { get; private set; }
        public long ResumeExpiresAtUnixMs { get; private set; }
        public bool HasPrivateResumeCredential => credential != null;
        /// <summary>
        /// With a stored credential, no live connection, no resume in progress and an expiry of
        /// 10000 ms ahead of now, this is true; once the expiry passes, it is false.
        /// </summary>
        public bool CanResume => credential != null && !IsConnected && !IsResuming && ResumeExpiresAtUnixMs > NowMs;
        internal IEnumerable<BroadcastObserverRules.Binding> ObserverBindings => observers.Active;
        /// <summary>
        /// Only the characters that OnDisconnected handed to the server match the owner test, so
        /// this yields the dropped players' kept characters.
        /// </summary>
        public IEnumerable<NetworkCharacter> RetainedSocialPlayers =>
            bodies.Values.Where(o => o != null && o.IsSpawned && o.OwnerClientId == NetworkManager.ServerClientId).Select(o => o.GetComponent<NetworkCharacter>());
        public event Action Connected;
        public event Action<string> Disconnected;

        static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        static long NowSeconds => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        /// <summary>
        /// A null secret is hashed as an empty string, so the key is always 32 bytes.
        /// </summary>
        internal static byte[] Secret(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""));

        void Awake()
        {
            manager = GetComponent<NetworkManager>();
            transport = GetComponent<UnityTransport>();
            manager.NetworkConfig.NetworkTransport = transport;
            manager.OnClientConnectedCallback += OnConnected;
            manager.OnClientDisconnectCallback += OnDisconnected;
            // The scene active when this component woke; ReturnToLobby loads it again.
            lobbyScene = SceneManager.GetActiveScene().name;
        }

        void Start()
        {
            string setting = Environment.GetEnvironmentVariable("ACTOR_GAME_SERVER");
            // An unset or empty variable leaves this object in the client role.
            if (!string.IsNullOrEmpty(setting)) Serve(JsonUtility.FromJson<ServerSetting>(setting));
        }

        // --- the game server -------------------------------------------------------------------------
        internal void Serve(ServerSetting setting)
        {
            serving = true;
            secret = Secret(Environment.GetEnvironmentVariable("ACTOR_JOIN_SECRET"));
            MatchId = setting.lobbyId; RoomCode = setting.roomCode; GameMode = setting.gameMode;
            // A seat count of 20 is clamped to 16 and one of 1 to 2; social-deduction matches use
            // the social grace, and other modes keep a seat for 60000 ms.
            registry = new ResumeAdmissionRegistry(Mathf.Clamp(setting.maxPlayers, 2, 16), GameMode == "SocialDeduction" ? SocialGrace() : 60000);
            transport.SetConnectionData(setting.host, (ushort)setting.port);
            // Approval has to be switched on before StartServer, or Approve would never be
            // consulted.
            manager.NetworkConfig.ConnectionApproval = true;
            manager.ConnectionApprovalCallback = Approve;
            if (GameMode == "SocialDeduction") BroadcastSession.Ensure(manager);
            // A server that cannot bind its port exits with code 9 instead of running without
            // listening.
            if (!manager.StartServer()) { Debug.LogError("ACTOR_GAME_SERVER port_unavailable " + setting.port); Application.Quit(9); return; }
            Debug.Log("ACTOR_GAME_SERVER listening room=" + RoomCode + " port=" + setting.port + " mode=" + GameMode);
        }

        void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            // A missing payload is read as an empty ticket, which then fails verification.
            string ticket = Encoding.UTF8.GetString(request.Payload ?? Array.Empty<byte>());
            // The refusal reason is set first, so every early return below refuses with it unless
            // a later line overrides it.
            response.Reason = "The game server refused the join ticket.";
            if (ticket.StartsWith(ObserverTicketCodec.WirePrefix, StringComparison.Ordinal))
            {
                if (!ObserverTicketCodec.TryVerify(ticket, secret, out string json)) return;
                var claims = JsonUtility.FromJson<ObserverTicketClaims>(json);
                // Observers are admitted only to social-deduction matches, and only when the
                // claims name this match, the same versions and an unexpired time.
                if (GameMode != "SocialDeduction" || !ObserverTicketCodec.ClaimsMatch(claims, MatchId, settings.gameVersion, settings.protocolVersion, NowSeconds)) return;
                var scope = new BroadcastScope { MatchId = MatchId, BroadcastSessionId = claims.broadcastSessionId, ObserverId = claims.observerId, ConnectionGeneration = claims.connectionGeneration, ViewEpoch = 1 };
                response.Approved = observers.Admit(request.ClientNetworkId, scope, claims.nonce, claims.expiresAt, NowSeconds);
                return;
            }
            if (!JoinTicketCodec.TryVerify(ticket, secret, out string payload)) return;
            var player = JsonUtility.FromJson<JoinTicketClaims>(payload);
            // The nonce is recorded only after the claims match, so a ticket refused on its claims
            // does not use up its nonce.
            if (!JoinTicketCodec.ClaimsMatch(player, MatchId, settings.gameVersion, settings.protocolVersion, NowSeconds) || !nonces.Add(player.nonce)) return;
            if (!registry.TryAdmit(player, request.ClientNetworkId, NowMs, out var binding, out string reason))
            {
                response.Reason = reason == "room_full" ? "The room is full." : "The seat could not be resumed.";
                return;
            }
            // The count before insertion becomes the index: the first actor gets 0 and the second
            // 1, and a re-admitted actor keeps the index it had.
            if (!joinOrder.ContainsKey(binding.Actor)) joinOrder[binding.Actor] = joinOrder.Count;
            approved[request.ClientNetworkId] = player;
            // The lobby reads the seats held by a connection from this log and refuses to resume them.
            Debug.Log("ACTOR_GAME_SERVER seat connected " + binding.Actor);
            response.Approved = response.CreatePlayerObject = true;
        }

        public bool TryGetApprovedPlayer(ulong clientId, out JoinTicketClaims claims) => approved.TryGetValue(clientId, out claims);
        /// <summary>
        /// An unknown client gets int.MaxValue, so it sorts after every admitted player.
        /// </summary>
        public int ApprovedJoinOrder(ulong clientId) => approved.TryGetValue(clientId, out var claims) && joinOrder.TryGetValue(claims.actorId, out int order) ? order : int.MaxValue;
        /// <summary>
        /// The order wraps at six: the seventh actor (order 6) shares index 0 with the first, and
        /// an unknown actor also gets 0.
        /// </summary>
        public int CosmeticIndexForActor(string actorId) => actorId != null && joinOrder.TryGetValue(actorId, out int order) ? order % 6 : 0;
        public bool IsObserver(ulong clientId) => observers.Contains(clientId);

        /// <summary>The player's character; a resumed player takes the place of the one kept for it.</summary>
        public void BindSocialPlayer(ulong clientId, NetworkObject player)
        {
            if (!approved.TryGetValue(clientId, out var claims)) return;
            // A resumed player is placed where its kept character stood, and that character is
            // despawned before the new object takes over the actor's entry.
            if (bodies.TryGetValue(claims.actorId, out var kept) && kept != null && kept != player && kept.IsSpawned)
            {
                player.transform.position = kept.transform.position;
                kept.Despawn(true);
            }
            bodies[claims.actorId] = player;
        }

        /// <summary>
        /// Clearing the record of the last credential sent means nothing throttles the next one
        /// sent to this actor.
        /// </summary>
        public void RevokeResume(string actor) { registry?.Revoke(actor); issued.Remove(actor ?? ""); }
        public void AcknowledgeResume(string actor, ulong generation, ulong clientId) => registry?.Acknowledge(actor, generation, clientId);

        void Update()
        {
            // LoadScene finishes on a later frame, so the pending join is started only once the
            // gameplay scene is active.
            if (joining != null && SceneManager.GetActiveScene().name == settings.gameplayScene) StartClient();
            if (!serving || !manager.IsServer || GameMode != "SocialDeduction") return;
            // Realtime seconds pace the credential resends, while wall-clock milliseconds (NowMs)
            // are compared with the registry's grace and expiry.
            double now = Time.realtimeSinceStartupAsDouble;
            // A dropped player's character goes once its grace period is over.
            foreach (var kept in RetainedSocialPlayers.ToArray())
                if (registry.Find(kept.AuthoritativeActorId) is not { } left || !left.Connected && left.GraceUntil <= NowMs) { bodies.Remove(kept.AuthoritativeActorId); kept.NetworkObject.Despawn(true); }
            foreach (var pair in approved)
            {
                var binding = registry.Find(pair.Value.actorId);
                // A credential is sent only to a connected seat that holds a credential id and has
                // a live player object.
                if (binding == null || !binding.Connected || binding.CredentialId.Length == 0 || !bodies.TryGetValue(binding.Actor, out var body) || body == null) continue;
                // The same generation is resent only after 60 seconds, while a new generation goes
                // out at once.
                if (issued.TryGetValue(binding.Actor, out var last) && last.generation == binding.Generation && now - last.at < 60) continue;
                var endpoint = body.GetComponent<NetworkSocialMatch>();
                if (endpoint == null || !endpoint.IsSpawned) continue;
                var claims = registry.Credential(binding.Actor, MatchId, settings.gameVersion, settings.protocolVersion, NowMs);
                if (claims == null) continue;
                issued[binding.Actor] = (binding.Generation, now);
                // The claims are serialized as JSON and signed with the shared secret before they
                // are sent to the player's own endpoint.
                endpoint.SendResumeCredential(ResumeCredentialCodec.Sign(JsonUtility.ToJson(claims), secret), binding.CredentialExpiresAt, binding.Generation);
            }
        }

        // --- the client ------------------------------------------------------------------------------
        public void Connect(JoinInfo join)
        {
            // A client that is already listening or has a join pending is refused, and a port
            // outside 1..65535 counts as an unusable admission.
            if (manager.IsListening || joining != null) throw new InvalidOperationException("Already in a room. Leave it first.");
            if (join == null || string.IsNullOrEmpty(join.joinTicket) || join.port <= 0 || join.port > 65535)
                throw new InvalidOperationException("The lobby returned no usable admission.");
            MatchId = join.lobbyId; RoomCode = join.roomCode; GameMode = join.gameMode;
            joining = join;
            // The match scene comes first (its camera, station and prefabs), then the connection (Update).
            if (SceneManager.GetActiveScene().name != settings.gameplayScene) SceneManager.LoadScene(settings.gameplayScene);
        }

        void StartClient()
        {
            transport.SetConnectionData(joining.host, (ushort)joining.port);
            manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(joining.joinTicket);
            // Clearing the pending join before StartClient means a failed start is not retried
            // every frame.
            joining = null;
            if (!manager.StartClient()) Disconnected?.Invoke("Could not connect to the game server.");
        }

        public void ConnectObserver(JoinInfo join, ObserverTicketClaims claims)
        {
            IsBroadcastObserver = true;
            // The expected broadcast scope is registered before Connect starts the join.
            BroadcastSession.Ensure(manager).Expect(new BroadcastScope { MatchId = join.lobbyId, BroadcastSessionId = claims.broadcastSessionId, ObserverId = claims.observerId, ConnectionGeneration = claims.connectionGeneration, ViewEpoch = 1 });
            Connect(join);
        }

        /// <summary>The client keeps the newest resume credential the server issued to its own player, and acknowledges it.</summary>
        public void AcceptResumeCredential(string actor, ulong generation, string value, long expires)
        {
            credential = value; ResumeExpiresAtUnixMs = expires;
            NetworkSocialMatch.LocalOwner?.AcknowledgeResumeCredential(generation);
        }

        public void ResumeConnection() { if (CanResume) StartCoroutine(Resume()); }

        IEnumerator Resume()
        {
            IsResuming = true;
            JoinInfo join = null; string error = null, code = null;
            yield return new LobbyApiClient(settings).Resume(RoomCode, credential, value => join = value, message => error = message, value => code = value);
            IsResuming = false;
            // A seat the game server has not yet seen dropped can be tried again.
            if (join == null) { if (code != "seat_connected") credential = null; Disconnected?.Invoke(error); yield break; }
            try { Connect(join); } catch (InvalidOperationException e) { Disconnected?.Invoke(e.Message); }
        }

        /// <summary>Asks the lobby to resume while this client is still connected; reports whether that was refused.</summary>
        public IEnumerator ProbeConnectedResumeRejected(Action<bool> result)
        {
            bool refused = false;
            // Any error reported by the lobby counts as refused; a successful answer is ignored.
            yield return new LobbyApiClient(settings).Resume(RoomCode, credential ?? "", _ => { }, _ => refused = true);
            result(refused);
        }

        public void Disconnect() { if (!IsReturningToLobby) StartCoroutine(Leave()); }

        IEnumerator Leave()
        {
            // With this flag set, OnDisconnected ignores the disconnect that Shutdown below
            // causes.
            IsReturningToLobby = true;
            var owner = NetworkSocialMatch.LocalOwner;
            if (owner != null && IsConnected)
            {
                owner.RequestExplicitLeave();
                // The leave request gets at most two seconds to be acknowledged before the
                // connection is shut down anyway.
                double until = Time.realtimeSinceStartupAsDouble + 2;
                while (!owner.ExplicitLeaveAcknowledged && IsConnected && Time.realtimeSinceStartupAsDouble < until) yield return null;
            }
            // Clearing the credential and expiry makes CanResume false after an explicit leave.
            credential = null; ResumeExpiresAtUnixMs = 0;
            bool wasListening = manager.IsListening;
            manager.Shutdown();
            IsReturningToLobby = false; IsBroadcastObserver = false;
            // The leave message is reported only when a connection was actually running.
            if (wasListening) Disconnected?.Invoke("You left room " + RoomCode + ".");
            ReturnToLobby();
        }

        void ReturnToLobby() { if (SceneManager.GetActiveScene().name != lobbyScene) SceneManager.LoadScene(lobbyScene); }

        void OnConnected(ulong clientId)
        {
            // Clients raise Connected only for their own connection; the server never raises it.
            if (!manager.IsServer && clientId == manager.LocalClientId) Connected?.Invoke();
        }

        void OnDisconnected(ulong clientId)
        {
            if (!manager.IsServer)
            {
                // A disconnect during an explicit leave is already reported by Leave.
                if (IsReturningToLobby) return;
                IsBroadcastObserver = false;
                Disconnected?.Invoke(string.IsNullOrEmpty(manager.DisconnectReason) ? "The connection to the game server was lost." : manager.DisconnectReason);
                ReturnToLobby();
                return;
            }
            observers.Remove(clientId);
            // Observers and refused connections have no entry in approved, so nothing further is
            // done for them.
            if (!approved.Remove(clientId, out var claims)) return;
            // The binding is looked up before the registry is told of the disconnect; its grace is
            // then checked below.
            var binding = registry.Find(claims.actorId);
            registry.Disconnected(clientId, NowMs, GameMode != "SocialDeduction");
            Debug.Log("ACTOR_GAME_SERVER seat released " + claims.actorId);
            // A dropped player's character stays (owned by the server, halted) while its seat can be resumed.
            if (binding != null && binding.GraceUntil > NowMs && bodies.TryGetValue(claims.actorId, out var body) && body != null && body.IsSpawned)
            {
                // Server ownership puts the character into RetainedSocialPlayers, where Update
                // despawns it once the grace ends, or BindSocialPlayer replaces it on resume.
                body.ChangeOwnership(NetworkManager.ServerClientId);
                body.GetComponent<NetworkCharacter>().HaltForTransportLoss();
            }
        }
    }
}
