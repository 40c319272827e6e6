/*
 * Runs the server side of cooperative play between networked players and a CooperativeAuthority.
 * About every quarter second on the server, it finds the current terminals and the approved,
 * spawned players, and passes them to the authority. Whatever deliveries come back are sent to
 * each actor's NetworkCooperation receiver. Player requests, acknowledgements and loss of control
 * go to the same authority, and their deliveries take the same path. The endpoints map links the
 * two halves: a delivery only reaches actors that were found by the most recent Refresh.
 */
using Actor.Contracts;
using Actor.Protocol.Standard.Communication.V1;
using QuabeTra.ActorProtocol.V1;
using System;
using System.Collections.Generic;
using Actor.World;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Actor.Networking
{
    public sealed class CooperativeSession : MonoBehaviour
    {
        /// <summary>
        /// Set when this component is enabled, and cleared on disable only if it still points at
        /// this instance.
        /// </summary>
        public static CooperativeSession Current { get; private set; }
        CooperativeAuthority authority;
        readonly Dictionary<string, NetworkCooperation> endpoints = new Dictionary<string, NetworkCooperation>();
        double nextRefresh;
        void OnEnable() { Current = this; }
        /// <summary>
        /// Dropping the authority here means the next Refresh builds a new one from the match id
        /// current at that time.
        /// </summary>
        void OnDisable() { if (Current == this) Current = null; authority = null; endpoints.Clear(); }
        long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        void Update()
        {
            var manager = NetworkManager.Singleton;
            // Runs on the server only, with the throttle on real time so that timeScale has no
            // effect on it.
            if (manager == null || !manager.IsServer || Time.realtimeSinceStartupAsDouble < nextRefresh) return;
            nextRefresh = Time.realtimeSinceStartupAsDouble + .25;
            Refresh();
        }
        void Refresh()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer || SocialVisibilitySystem.IsSocial(manager)) return;
            var match = manager.GetComponent<MatchSession>();
            // Until a match id exists no authority is created, so Request, Acknowledge and
            // ControlUnavailable do nothing.
            if (string.IsNullOrEmpty(match.MatchId)) return;
            // Built once per enable and keeps the match id it was created with; with no
            // IncidentSession, task messages are refused and evidence validation gives an empty
            // string.
            authority ??= new CooperativeAuthority(match.MatchId,
                (actor, task) => IncidentSession.Current?.AllowsTaskMessage(actor, task) == true,
                (actor, message) => IncidentSession.Current?.ValidateEvidenceMessage(actor, message) ?? "");
            CooperativeTerminal2D? diagnostic = null, calibration = null;
            foreach (var terminal in UnityEngine.Object.FindObjectsByType<CooperativeTerminal2D>())
            {
                var entity = terminal.GetComponent<WorldEntity>();
                if (!terminal.isActiveAndEnabled || entity == null || entity.EntityId != terminal.EntityId) continue;
                // Any kind other than Diagnostic counts as calibration; with several terminals of
                // a kind, the last one found wins.
                if (terminal.Kind == CooperativeTerminalKind.Diagnostic) diagnostic = terminal; else calibration = terminal;
            }
            // A missing terminal is passed as absent, with coordinates (0, 0).
            authority.SetTerminals(diagnostic != null, diagnostic != null ? diagnostic.InteractionPoint.x : 0, diagnostic != null ? diagnostic.InteractionPoint.y : 0,
                calibration != null, calibration != null ? calibration.InteractionPoint.x : 0, calibration != null ? calibration.InteractionPoint.y : 0);
            var participants = new List<CooperativeAuthority.Participant>();
            // Rebuilt from nothing on each pass, so players who left or despawned stop receiving
            // deliveries.
            endpoints.Clear();
            foreach (var client in manager.ConnectedClients)
            {
                if (!match.TryGetApprovedPlayer(client.Key, out var claims) || client.Value.PlayerObject == null) continue;
                var character = client.Value.PlayerObject.GetComponent<NetworkCharacter>();
                var receiver = client.Value.PlayerObject.GetComponent<NetworkCooperation>();
                if (character == null || !character.IsSpawned || receiver == null || !receiver.IsSpawned || string.IsNullOrEmpty(character.AuthoritativeActorId)) continue;
                // A participant's position is the centre of their capsule collider's bounds.
                Vector3 p = character.GetComponent<CapsuleCollider2D>().bounds.center;
                participants.Add(new CooperativeAuthority.Participant
                {
                    Id = character.AuthoritativeActorId,
                    Name = character.PlayerName,
                    Room = character.GetComponent<NetworkRoomMembership>().CurrentRoomId,
                    X = p.x,
                    Y = p.y
                });
                // If two clients share an actor id, the later client's receiver replaces the
                // earlier one.
                endpoints[character.AuthoritativeActorId] = receiver;
            }
            Dispatch(authority.Refresh(participants, Now));
        }
        internal void Request(string actorId, Google.Protobuf.IMessage command)
        {
            if (SocialVisibilitySystem.IsSocial(NetworkManager.Singleton)) return;
            // Refreshing first gives the command current positions and terminals, and may create
            // the authority.
            Refresh();
            if (authority != null) Dispatch(authority.Execute(actorId, command, Now));
        }
        internal void Acknowledge(string actorId, string messageId, string matchId)
        {
            if (authority != null) Dispatch(authority.Acknowledge(actorId, messageId, matchId, Now));
        }
        internal void ControlUnavailable(string actorId)
        {
            if (authority != null) Dispatch(authority.ControlUnavailable(actorId));
        }
        void Dispatch(IEnumerable<CooperativeAuthority.Delivery> deliveries)
        {
            foreach (var delivery in deliveries)
            {
                // Deliveries for an actor with no live receiver are dropped, and IncidentSession
                // is not told about them.
                if (!endpoints.TryGetValue(delivery.Recipient, out var receiver) || receiver == null || !receiver.IsSpawned) continue;
                // IncidentSession records a message or receipt before the payload is sent to the
                // client.
                if (delivery.Payload is MessageReceivedEvent received) IncidentSession.Current?.MessageAccepted(received);
                else if (delivery.Payload is MessageDeliveryResultEvent receipt) IncidentSession.Current?.MessageReceipt(receipt);
                receiver.Deliver(delivery.Payload);
                // Logging happens after delivery, and only for communication, diagnostic and
                // calibration results.
                if (delivery.Payload is MessageReceivedEvent comm) Debug.Log($"ACTOR_COMM message={comm.MessageId} sender={comm.SenderActorId} recipient={comm.RecipientActorId} channel={comm.ChannelId} sensitive={comm.Sensitive}");
                else if (delivery.Payload is DiagnosticResultEvent diagnostic) Debug.Log($"ACTOR_DIAGNOSTIC actor={delivery.Recipient} accepted={diagnostic.Accepted} revision={diagnostic.ServerRevision}");
                else if (delivery.Payload is CalibrationResultEvent calibration) Debug.Log($"ACTOR_CALIBRATION actor={delivery.Recipient} action={calibration.Action} accepted={calibration.Accepted} reason={calibration.ReasonCode} status={calibration.Status} revision={calibration.ServerRevision}");
            }
        }
    }
}
