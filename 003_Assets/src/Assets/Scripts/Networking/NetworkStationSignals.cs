/*
 * Lets the owning client ask the server to emit a station signal and returns the server's answer.
 * Request on the owning client sends RequestSignalRpc. The server checks the sender, match
 * approval, actor id, console readiness, room, distance and timing through
 * StationSignalRules.Validate. It then either sends a throttled rejection to the owner only, or
 * builds the signal through the console and broadcasts it to clients and host. InteractionStatus
 * holds the owner-facing text set at each of these steps, and LocalOwner points at the local
 * client's owned instance between spawn and despawn.
 */
using System;
using QuabeTra.ActorProtocol.V1;
using Actor.Characters;
using Actor.Contracts;
using Actor.World;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Actor.Networking
{
    /// <summary>
    /// Networking owns delivery, while <see cref="SignalConsole"/> owns presentation.
    /// </summary>
    [RequireComponent(typeof(NetworkCharacter), typeof(CapsuleCollider2D))]
    public sealed class NetworkStationSignals : NetworkBehaviour
    {
        NetworkCharacter character;
        CapsuleCollider2D capsule;
        PlayerInputSource keyboard;
        /// <summary>
        /// Server-side time passed to Validate as this owner's readiness; after each accepted
        /// signal it is set two seconds ahead.
        /// </summary>
        double ownerReadyAt;
        /// <summary>
        /// Server-side throttle that allows at most one rejection RPC per half second.
        /// </summary>
        double nextRejectionAt;

        internal string InteractionStatus { get; private set; } = "";
        internal static NetworkStationSignals LocalOwner { get; private set; }
        /// <summary>
        /// An owned character without an active PlayerInputSource never counts as a human owner, so
        /// Request ignores it.
        /// </summary>
        internal bool IsHumanOwner => IsSpawned && IsOwner && IsClient && keyboard != null && keyboard.isActiveAndEnabled;
        internal Vector2 InteractionPosition
        {
            get
            {
                // The collider's bounds centre is used on both sides of the server's distance
                // check, not the transform position.
                return capsule.bounds.center;
            }
        }

        void Awake()
        {
            character = GetComponent<NetworkCharacter>();
            capsule = GetComponent<CapsuleCollider2D>();
            keyboard = GetComponent<PlayerInputSource>();
        }

        public override void OnNetworkSpawn()
        {
            // Reset on every spawn so timers from an earlier spawn do not carry over.
            ownerReadyAt = nextRejectionAt = 0d;
            if (IsOwner && IsClient) LocalOwner = this;
        }

        internal void Request(StationSignalKind kind)
        {
            // Returns silently in social mode, for non-human owners, or while the application is
            // unfocused, leaving the status unchanged.
            if (SocialVisibilitySystem.IsSocial(NetworkManager) || !IsHumanOwner ||
                !Application.isFocused) return;
            // The text is later replaced by RejectSignalRpc or ReceiveSignalRpc, whichever the
            // server answers with.
            InteractionStatus = "Waiting for station confirmation…";
            RequestSignalRpc((byte)kind);
        }

        [Rpc(SendTo.Server, Delivery = RpcDelivery.Reliable, InvokePermission = RpcInvokePermission.Owner)]
        void RequestSignalRpc(byte requestedKind, RpcParams rpc = default)
        {
            if (!IsServer || !IsSpawned || SocialVisibilitySystem.IsSocial(NetworkManager)) return;
            ulong senderId = rpc.Receive.SenderClientId;
            MatchSession match = NetworkManager.GetComponent<MatchSession>();
            // Valid only if the sender owns this object, its PlayerObject is this object, the
            // match session approves it, and the character has an actor id.
            bool valid = senderId == OwnerClientId &&
                NetworkManager.ConnectedClients.TryGetValue(senderId, out NetworkClient sender) &&
                sender.PlayerObject == NetworkObject && match != null &&
                match.TryGetApprovedPlayer(senderId, out JoinTicketClaims approved) &&
                !string.IsNullOrEmpty(character.AuthoritativeActorId);
            SignalConsole console = SignalConsole.Current;
            bool consoleReady = console != null && console.isActiveAndEnabled;
            double now = Time.realtimeSinceStartupAsDouble;
            // Distance goes in squared; with no ready console it is infinity and the console's
            // ready time is 0.
            var rejection = StationSignalRules.Validate(
                consoleReady, valid,
                GetComponent<NetworkRoomMembership>().CurrentRoomId == "main-hall",
                consoleReady ? (InteractionPosition - console.InteractionPosition).sqrMagnitude : float.PositiveInfinity,
                now, ownerReadyAt, consoleReady ? console.ReadyAt : 0d, requestedKind);
            if (rejection != StationSignalRules.Rejection.None)
            {
                // Invalid senders are dropped silently; valid ones receive at most one rejection
                // every 0.5 seconds.
                if (valid && now >= nextRejectionAt)
                {
                    nextRejectionAt = now + 0.5;
                    RejectSignalRpc((byte)rejection);
                }
                return;
            }
            // The cooldown is set before the signal is created, so the next request inside two
            // seconds is judged against it.
            ownerReadyAt = now + 2d;
            StationSignalEvent signal = console.CreateAuthoritativeSignal(
                (StationSignalKind)requestedKind, character.AuthoritativeActorId, now);
            // Broadcast to all clients and the host, including the requesting owner, whose status
            // is updated on receipt.
            ReceiveSignalRpc(
                signal.SignalId, (byte)signal.SignalKind, signal.SourceActorId,
                signal.TargetRoomId, signal.Message, signal.ServerUnixMs,
                signal.ServerRevision, (byte)signal.Audience);
        }

        [Rpc(SendTo.Owner, Delivery = RpcDelivery.Reliable, InvokePermission = RpcInvokePermission.Server)]
        void RejectSignalRpc(byte reason)
        {
            // Any reason other than TooFar or Cooldown gets the generic message.
            InteractionStatus = (StationSignalRules.Rejection)reason switch
            {
                StationSignalRules.Rejection.TooFar => "Move closer to the Signal Console.",
                StationSignalRules.Rejection.Cooldown => "Please wait two seconds between signals.",
                _ => "The station could not accept this interaction.",
            };
        }

        [Rpc(SendTo.ClientsAndHost, Delivery = RpcDelivery.Reliable, InvokePermission = RpcInvokePermission.Server)]
        void ReceiveSignalRpc(
            FixedString64Bytes signalId, byte kind, FixedString64Bytes sourceActor,
            FixedString64Bytes targetRoom, FixedString512Bytes message, long serverUnixMs,
            ulong revision, byte audience)
        {
            var signal = new StationSignalEvent
            {
                SignalId = signalId.ToString(), SignalKind = (StationSignalKind)kind,
                SourceActorId = sourceActor.ToString(), TargetRoomId = targetRoom.ToString(),
                Message = message.ToString(), ServerUnixMs = serverUnixMs,
                ServerRevision = revision, Audience = (StationSignalAudience)audience
            };
            // A client without a current console still updates the owner's status below.
            SignalConsole.Current?.ReceiveAuthoritativeSignal(signal);
            // Every kind other than UrgentRecall is reported as a Routine Notice.
            if (IsOwner) InteractionStatus = signal.SignalKind == StationSignalKind.UrgentRecall
                ? "Station confirmed: Urgent Recall" : "Station confirmed: Routine Notice";
        }

        public override void OnNetworkDespawn()
        {
            // Cleared only when this instance is the registered owner, so another instance's
            // despawn cannot null it.
            if (LocalOwner == this) LocalOwner = null;
            InteractionStatus = "";
        }
    }
}
