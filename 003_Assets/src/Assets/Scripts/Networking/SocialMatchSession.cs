/*
 * Runs the server side of a social match under Unity Netcode, active only while this host is a
 * server in social mode. Each frame a cadence decides whether to rebuild authoritative state and
 * whether to publish spectator views. A refresh turns approved, spawned players into participant
 * records and builds the social and messaging authorities on first use. It passes them the scene's
 * terminals and tasks, then routes their deliveries to per-actor endpoints. Player commands enter
 * through Request, ControlUnavailable, RequestCommunication and Acknowledge, and all of them read
 * the endpoint and actor maps that the latest refresh rebuilt.
 */
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Linq;
using QuabeTra.ActorProtocol.V1;
using Actor.Contracts;
using Actor.Protocol.Standard.Communication.V1;
using Actor.World;
using Google.Protobuf;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace Actor.Networking
{
    /// <summary>Thin authenticated transport around the host-authoritative social engine.</summary>
    public sealed class SocialMatchSession : MonoBehaviour
    {
        /// <summary>
        /// Spawned once for each body the authority reports. If it is left unassigned,
        /// SynchronizeBodies does nothing and no body objects exist on the network.
        /// </summary>
        [SerializeField] private GameObject bodyPrefab = null;
        /// <summary>
        /// Set on enable. It is cleared on disable only if it still points at this instance, so an
        /// older instance being disabled cannot clear a newer one.
        /// </summary>
        public static SocialMatchSession Current { get; private set; }

        private SocialMatchAuthority authority;
        private CooperativeAuthority communication;
        private SocialVisibilitySystem visibility;
        /// <summary>
        /// Actor id to that player's match endpoint. Rebuilt from connected clients on every
        /// Refresh, so dispatch and sight checks only reach actors who were eligible at the last
        /// refresh.
        /// </summary>
        private readonly Dictionary<string, NetworkSocialMatch> endpoints = new();
        /// <summary>
        /// Netcode client id to actor id, rebuilt alongside endpoints. CanObserve uses it to find
        /// which actor a client is looking through.
        /// </summary>
        private readonly Dictionary<ulong, string> actors = new();
        /// <summary>
        /// Body id to the spawned SocialBody, reconciled against authority.BodyStates by
        /// SynchronizeBodies.
        /// </summary>
        private readonly Dictionary<string, SocialBody> bodyObjects = new();
        /// <summary>
        /// Kept after Initialize so sight checks can read VisibilityRadius and terminal radii can
        /// be capped by InteractionRadius.
        /// </summary>
        private SocialMatchAuthority.Configuration rules;
        private BroadcastDeliveryCadence deliveryCadence = new();
        /// <summary>
        /// Re-entrancy guard. While it is true, Refresh returns at once and spectator publishing is
        /// skipped, so no view is built from half-updated maps.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Once set, Initialize never tries again, even though refreshes keep calling it.
        /// </summary>
        private bool invalidConfiguration;
        /// <summary>
        /// Makes the summary log and file write happen at most once.
        /// </summary>
        private bool summaryWritten;
        /// <summary>
        /// Unix milliseconds in UTC, used as the timestamp for every authority call.
        /// </summary>
        private long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private void OnEnable()
        {
            Current = this;
        }

        private void OnDisable()
        {
            if (Current == this)
            {
                Current = null;
            }
            // Detaches the policy so the visibility system stops calling CanObserve on a disabled
            // instance.
            if (visibility != null)
            {
                visibility.ObserverPolicy = null;
            }
            // With authority null, the next Refresh that finds players builds the authorities
            // again from the environment.
            authority = null;
            communication = null;
            endpoints.Clear();
            actors.Clear();
            bodyObjects.Clear();
            // A fresh cadence so a re-enabled instance starts with a clean timing state.
            deliveryCadence = new BroadcastDeliveryCadence();
        }

        private void Update()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer || !SocialVisibilitySystem.IsSocial(manager))
            {
                return;
            }
            // Take reports which ticks are due at the current real time; both can be due in the
            // same frame.
            var ticks = deliveryCadence.Take(Time.realtimeSinceStartupAsDouble);
            // Refresh runs before observer publishing, so spectator views produced in the same
            // frame see the updated state.
            if (ticks.Authority)
            {
                Refresh();
            }
            if (ticks.Observer && !refreshing && authority != null)
            {
                PublishBroadcastViews();
            }
        }

        private void Initialize(MatchSession session)
        {
            // Runs its body only while no authority exists and no earlier attempt failed.
            if (authority != null || invalidConfiguration)
            {
                return;
            }
            try
            {
                var raw = Environment.GetEnvironmentVariable("ACTOR_SOCIAL_CONFIG");
                // The configuration text is limited to 8192 characters; a longer value throws
                // before any parsing.
                if (raw != null && raw.Length > 8192)
                {
                    throw new System.IO.InvalidDataException();
                }
                // An unset or empty variable falls back to the defaults declared in
                // ConfigurationFile.
                var configuration = string.IsNullOrEmpty(raw) ? new ConfigurationFile() : JsonUtility.FromJson<ConfigurationFile>(raw);
                rules = configuration.Rules();
                int? seed = null;
                // An optional per-match fixture file named after the match id can supply a random
                // seed.
                var directory = Environment.GetEnvironmentVariable("ACTOR_SOCIAL_FIXTURE_DIRECTORY") ?? "/etc/actor/social-scenarios";
                var path = System.IO.Path.Combine(directory, session.MatchId + ".json");
                if (System.IO.File.Exists(path))
                {
                    var fileInformation = new System.IO.FileInfo(path);
                    // Fixture files larger than 1024 bytes throw instead of being read.
                    if (fileInformation.Length > 1024) throw new System.IO.InvalidDataException();
                    // When no fixture file exists, seed stays null and the authority receives no
                    // seed.
                    seed = JsonUtility.FromJson<Fixture>(System.IO.File.ReadAllText(path)).seed;
                }
                SocialMatchMetrics.Ensure(gameObject);
                // LiveCanSee is handed in so the authority can ask whether an actor sees a world
                // point.
                authority = new SocialMatchAuthority(session.MatchId, rules, seed, LiveCanSee);
                // Activity events are forwarded to a BroadcastSession on the network manager; the
                // null-conditional calls send nothing when none is attached.
                authority.BroadcastActivity += (actor, terminal, activity, x, y, at) =>
                    NetworkManager.Singleton?.GetComponent<BroadcastSession>()?.VisibleActivity(x, y, actor, terminal, activity, at);
                // Both messaging callbacks defer to authority.CanCommunicate, so channel and
                // recipient rules come only from the social authority. The message check returns
                // an empty string to allow and the reason code communication_unavailable to
                // refuse.
                communication = new CooperativeAuthority(
                    session.MatchId,
                    null,
                    (actor, message) => authority.CanCommunicate(actor, message.RecipientActorId, message.ChannelId) ? "" : "communication_unavailable",
                    (sender, recipient, channel) => authority.CanCommunicate(sender, recipient, channel));
                visibility = SocialVisibilitySystem.Ensure(NetworkManager.Singleton);
                // Installed only after authority and communication exist, because CanObserve reads
                // authority state.
                visibility.ObserverPolicy = CanObserve;
            }
            catch (Exception exception) when (exception is System.IO.IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is NullReferenceException)
            {
                // Marks the configuration as bad so refreshes stop retrying, then logs and quits
                // with exit code 8.
                invalidConfiguration = true;
                Debug.LogError("ACTOR_SOCIAL configuration_invalid");
                Application.Quit(8);
            }
        }

        /// <summary>
        /// Takes the observer's actor id and a world point. It returns false for actors without a
        /// spawned endpoint, including players who are retained but not connected.
        /// </summary>
        private bool LiveCanSee(string observer, float x, float y)
        {
            if (!endpoints.TryGetValue(observer, out var endpoint) || endpoint == null || !endpoint.IsSpawned)
            {
                return false;
            }
            // The centre of the observer's collider bounds serves as the eye point.
            var source = (Vector2)endpoint.GetComponent<CapsuleCollider2D>().bounds.center;
            var target = new Vector2(x, y);
            // Compares squared lengths to avoid a square root. With the default radius 3.5 the
            // limit is 12.25, so a point offset by (3, 2) gives 9 + 4 = 13 and is out of range. A
            // point within range must also pass the line-of-sight test.
            return (source - target).sqrMagnitude <= rules.VisibilityRadius * rules.VisibilityRadius
                && SocialVisibilitySystem.LineOfSight(source, target);
        }

        /// <summary>
        /// Netcode observer policy. A client sees nothing unless its actor is assigned and alive
        /// and the match is not over.
        /// </summary>
        private bool CanObserve(ulong clientId, NetworkObject target)
        {
            if (authority == null || !actors.TryGetValue(clientId, out var observer) || !authority.OwnState(observer).Assigned
                || authority.OwnState(observer).Life != SocialLife.Alive || authority.IsTerminal)
            {
                return false;
            }
            // Characters are shown only while alive and within the observer's sight, measured at
            // their collider centre.
            var character = target.GetComponent<NetworkCharacter>();
            if (character != null)
            {
                if (authority.OwnState(character.AuthoritativeActorId).Life != SocialLife.Alive) return false;
                var point = character.GetComponent<CapsuleCollider2D>().bounds.center;
                return LiveCanSee(observer, point.x, point.y);
            }
            // Bodies are shown only if this session spawned them and they are in sight. Any other
            // network object returns false.
            var body = target.GetComponent<SocialBody>();
            return body != null && bodyObjects.ContainsKey(body.BodyId)
                && LiveCanSee(observer, target.transform.position.x, target.transform.position.y);
        }

        private void Refresh()
        {
            var manager = NetworkManager.Singleton;
            // Nested calls return here while a refresh is in progress, which includes calls made
            // from Request and RequestCommunication.
            if (refreshing || manager == null || !manager.IsServer || !SocialVisibilitySystem.IsSocial(manager)) return;
            var matchSession = manager.GetComponent<MatchSession>();
            // Nothing happens until the match session has a match id.
            if (matchSession == null || string.IsNullOrEmpty(matchSession.MatchId))
            {
                return;
            }

            // Set before any work starts and reset in the finally block, so an early return or an
            // exception still clears it.
            refreshing = true;
            var measurementStart = Stopwatch.GetTimestamp();
            try
            {
                var participants = new List<SocialMatchAuthority.Participant>();
                // Both maps are rebuilt from scratch, so clients that disconnected or lost their
                // player object drop out of dispatch and sight checks.
                endpoints.Clear();
                actors.Clear();
                foreach (var client in manager.ConnectedClients)
                {
                    // Only approved players with a player object take part. The approval ticket
                    // supplies the connection generation and the resume flag.
                    if (!matchSession.TryGetApprovedPlayer(client.Key, out var ticket) || client.Value.PlayerObject == null) continue;
                    var character = client.Value.PlayerObject.GetComponent<NetworkCharacter>();
                    var endpoint = client.Value.PlayerObject.GetComponent<NetworkSocialMatch>();
                    // The character and endpoint must both be spawned and the character must carry
                    // an authoritative actor id.
                    if (character == null || !character.IsSpawned || endpoint == null || !endpoint.IsSpawned
                        || string.IsNullOrEmpty(character.AuthoritativeActorId)) continue;
                    var point = character.GetComponent<CapsuleCollider2D>().bounds.center;
                    var velocity = character.AuthoritativeVelocity;
                    participants.Add(new SocialMatchAuthority.Participant
                    {
                        Id = character.AuthoritativeActorId, Name = character.PlayerName,
                        Room = character.GetComponent<NetworkRoomMembership>().CurrentRoomId,
                        X = point.x, Y = point.y, VelocityX = velocity.x, VelocityY = velocity.y, PoseFresh = true,
                        ConnectionEpoch = client.Key + 1, JoinOrder = matchSession.ApprovedJoinOrder(client.Key),
                        ConnectionGeneration = ticket.connectionGeneration, ResumeEligible = true,
                        AuthenticatedResume = ticket.resume
                    });
                    endpoints[character.AuthoritativeActorId] = endpoint;
                    actors[client.Key] = character.AuthoritativeActorId;
                }
                // No authority is built until at least one eligible participant exists. The
                // finally block still records the timing.
                if (authority == null && participants.Count == 0) return;
                Initialize(matchSession);
                if (authority == null) return;
                // Retained players are not participants; only their suspended poses and rooms are
                // updated.
                foreach (var retained in matchSession.RetainedSocialPlayers)
                {
                    var point = retained.GetComponent<CapsuleCollider2D>().bounds.center;
                    authority.RefreshSuspendedPose(new SocialMatchAuthority.Participant
                    {
                        Id = retained.AuthoritativeActorId, X = point.x, Y = point.y,
                        Room = retained.GetComponent<NetworkRoomMembership>().CurrentRoomId
                    });
                }
                // Terminals are read from the scene on every refresh. Each radius is capped by the
                // configured interaction radius, so with the 1.25 default a terminal radius of 2.0
                // becomes 1.25. A terminal counts as available while it is active and enabled.
                var source = FindObjectsByType<SocialTerminal2D>();
                var terminals = source.Select(terminal => new SocialMatchAuthority.Terminal
                {
                    Id = terminal.EntityId, Room = terminal.RoomId, Kind = terminal.Kind,
                    X = terminal.InteractionPoint.x, Y = terminal.InteractionPoint.y,
                    ApproachX = terminal.ApproachPoint.x, ApproachY = terminal.ApproachPoint.y,
                    Radius = Math.Min(terminal.Radius, rules.InteractionRadius), Available = terminal.isActiveAndEnabled
                }).ToArray();
                // Tasks come only from terminals of kind task, and the mechanic is chosen by room.
                // Engineering gives CircuitCalibration, security gives SensorObservation, and
                // every other room gives MaintenanceHold.
                var tasks = source.Where(terminal => terminal.Kind == "task").Select(terminal =>
                    new SocialMatchAuthority.TaskDefinition
                    {
                        Id = terminal.TaskId, TerminalId = terminal.EntityId,
                        Mechanic = terminal.RoomId == "engineering" ? SocialTaskMechanic.CircuitCalibration
                            : terminal.RoomId == "security" ? SocialTaskMechanic.SensorObservation : SocialTaskMechanic.MaintenanceHold
                    }).ToArray();
                authority.SetWorld(terminals, tasks);
                // The world must be set first so the refresh works against the current terminals
                // and tasks.
                var deliveries = authority.Refresh(participants, Now);
                // Body objects and visibility are brought in line with the new state before any
                // delivery goes out.
                SynchronizeBodies();
                visibility.RefreshNow();
                Dispatch(deliveries);
                // The messaging authority gets the same participants, reduced to id, name, room
                // and position.
                DispatchCommunication(communication.Refresh(participants.Select(participant => new CooperativeAuthority.Participant
                {
                    Id = participant.Id, Name = participant.Name, Room = participant.Room, X = participant.X, Y = participant.Y
                }), Now));
                // Bodies and visibility are reconciled again before the full views are published.
                SynchronizeBodies();
                visibility.RefreshNow();
                PublishViews();
                WriteSummary();
            }
            finally
            {
                // Elapsed stopwatch ticks converted to milliseconds. For example, 50,000 ticks at
                // a frequency of 10,000,000 Hz records 5 ms.
                SocialMatchMetrics.RecordRefresh((Stopwatch.GetTimestamp() - measurementStart) * 1000.0 / Stopwatch.Frequency);
                refreshing = false;
            }
        }

        /// <summary>
        /// Returns false while no authority exists.
        /// </summary>
        public bool CanMove(string actor) => authority?.CanMove(actor) == true;
        /// <summary>
        /// Returns true for disconnected, dead, spectator and ejected actors, and false while no
        /// authority exists.
        /// </summary>
        internal bool Eliminated(string actor) => authority != null
            && authority.OwnState(actor).Life is SocialLife.Disconnected or SocialLife.Dead or SocialLife.Spectator or SocialLife.Ejected;

        internal void Request(string actor, IMessage command)
        {
            // Refreshes first so the command is judged against current poses and the rebuilt
            // endpoint map.
            Refresh();
            if (authority == null)
            {
                return;
            }
            var broadcast = NetworkManager.Singleton.GetComponent<BroadcastSession>();
            var witnesses = Array.Empty<ulong>();
            string priorBody = null;
            // For kills by a connected attacker, witnesses are computed from positions before the
            // command runs. The victim may be a connected player or a retained one.
            if (command is SocialKillCommand kill && endpoints.TryGetValue(actor, out var attackerEndpoint))
            {
                NetworkSocialMatch victimEndpoint;
                var victim = endpoints.TryGetValue(kill.TargetActorId, out victimEndpoint)
                    ? victimEndpoint.GetComponent<NetworkCharacter>()
                    : NetworkManager.Singleton.GetComponent<MatchSession>().RetainedSocialPlayers
                        .FirstOrDefault(character => character.AuthoritativeActorId == kill.TargetActorId);
                // Records any body that already exists for this victim, so the check after
                // execution can tell whether this kill created a new one.
                priorBody = authority.BodyStates().FirstOrDefault(body => body.VictimActorId == kill.TargetActorId)?.BodyId;
                if (victim != null)
                {
                    var attackerPoint = attackerEndpoint.GetComponent<CapsuleCollider2D>().bounds.center;
                    var victimPoint = victim.GetComponent<CapsuleCollider2D>().bounds.center;
                    witnesses = broadcast?.AttackWitnesses(attackerPoint.x, attackerPoint.y, victimPoint.x, victimPoint.y,
                        actor, kill.TargetActorId, Now) ?? Array.Empty<ulong>();
                }
            }
            var deliveries = authority.Execute(actor, command, Now);
            // AttackCompleted is reported only when the kill result was accepted and completed and
            // a body id different from the earlier one now exists.
            if (command is SocialKillCommand acceptedKill
                && deliveries.Any(delivery => delivery.Payload is SocialActionResultEvent result && result.Action == SocialAction.Kill
                    && result.Accepted && result.Completed))
            {
                var body = authority.BodyStates().FirstOrDefault(candidate => candidate.VictimActorId == acceptedKill.TargetActorId);
                if (body != null && body.BodyId != priorBody)
                {
                    broadcast?.AttackCompleted(witnesses, actor, acceptedKill.TargetActorId, body.BodyId, Now);
                }
            }
            // Runs the same sequence as the end of a refresh: bodies, visibility, deliveries,
            // views and summary.
            SynchronizeBodies();
            visibility.RefreshNow();
            Dispatch(deliveries);
            PublishViews();
            WriteSummary();
        }

        internal void ControlUnavailable(string actor)
        {
            if (authority == null)
            {
                return;
            }
            // No refresh runs first, so the authority works against the poses and endpoints from
            // the last refresh.
            var deliveries = authority.ControlUnavailable(actor, Now);
            SynchronizeBodies();
            visibility.RefreshNow();
            Dispatch(deliveries);
            PublishViews();
            WriteSummary();
        }

        internal void RequestCommunication(string actor, SendMessageCommand command)
        {
            // Refreshes so the permission check below uses the current phase and the rebuilt
            // endpoints.
            Refresh();
            if (communication == null || authority == null)
            {
                return;
            }
            // A refused message never reaches the messaging authority. The sender gets a Rejected
            // result directly, provided it still has an endpoint.
            if (!authority.CanCommunicate(actor, command.RecipientActorId, command.ChannelId))
            {
                if (endpoints.TryGetValue(actor, out var endpoint))
                {
                    endpoint.GetComponent<NetworkCooperation>().Deliver(new MessageDeliveryResultEvent
                    {
                        MatchId = authority.MatchId, CorrelationId = command.CorrelationId.Length <= 64 ? command.CorrelationId : "",
                        Stage = MessageDeliveryStage.Rejected, ReasonCode = "communication_unavailable", ServerUnixMs = Now
                    });
                }
                return;
            }
            DispatchCommunication(communication.Execute(actor, command, Now));
        }

        internal void Acknowledge(string actor, string messageId, string match)
        {
            if (communication != null)
            {
                // Does nothing until the messaging authority exists.
                DispatchCommunication(communication.Acknowledge(actor, messageId, match, Now));
            }
        }

        private void DispatchCommunication(IEnumerable<CooperativeAuthority.Delivery> deliveries)
        {
            foreach (var delivery in deliveries)
            {
                // Only received-message and delivery-result payloads are forwarded, and only to
                // recipients with a spawned endpoint. Other deliveries are dropped.
                if ((delivery.Payload is MessageReceivedEvent || delivery.Payload is MessageDeliveryResultEvent)
                    && endpoints.TryGetValue(delivery.Recipient, out var endpoint) && endpoint != null && endpoint.IsSpawned)
                {
                    // Permission is checked again at delivery time, so a message is not delivered
                    // once the sender can no longer reach this recipient on that channel.
                    if (delivery.Payload is MessageReceivedEvent received
                        && !authority.CanCommunicate(received.SenderActorId, delivery.Recipient, received.ChannelId))
                        continue;
                    // Non-sensitive discussion messages are also mirrored to the broadcast
                    // session. The sender's name falls back to Player when the sender has no
                    // endpoint.
                    if (delivery.Payload is MessageReceivedEvent publicMessage && publicMessage.ChannelId == "discussion"
                        && !publicMessage.Sensitive)
                    {
                        NetworkSocialMatch senderEndpoint;
                        NetworkManager.Singleton.GetComponent<BroadcastSession>()?.PublicDiscussion(
                            publicMessage.MessageId, publicMessage.SenderActorId,
                            endpoints.TryGetValue(publicMessage.SenderActorId, out senderEndpoint)
                            ? senderEndpoint.GetComponent<NetworkCharacter>().PlayerName : "Player",
                            publicMessage.Text, publicMessage.ServerUnixMs);
                    }
                    endpoint.GetComponent<NetworkCooperation>().Deliver(delivery.Payload);
                }
            }
        }

        private void Dispatch(IEnumerable<SocialMatchAuthority.Delivery> deliveries)
        {
            foreach (var delivery in deliveries)
            {
                // Deliveries for actors without a spawned endpoint, such as retained players, are
                // dropped.
                if (endpoints.TryGetValue(delivery.Recipient, out var endpoint) && endpoint != null && endpoint.IsSpawned)
                {
                    endpoint.Deliver(delivery.Payload);
                }
            }
        }

        private void PublishViews()
        {
            // Every endpoint receives the full set of views on each call: shared state, its own
            // state, visible world, meeting, tasks, emergency, waiting and task work.
            foreach (var entry in endpoints)
            {
                var actor = entry.Key;
                var endpoint = entry.Value;
                endpoint.Deliver(authority.State());
                endpoint.Deliver(authority.OwnState(actor));
                endpoint.Deliver(authority.VisibleWorld(actor, Now));
                endpoint.Deliver(authority.Meeting(actor));
                endpoint.Deliver(authority.Tasks(actor));
                endpoint.Deliver(authority.Emergency());
                endpoint.Deliver(authority.Waiting(actor));
                endpoint.Deliver(authority.TaskWork(actor));
                var postgame = new SocialPostgameObservation { MatchId = authority.MatchId };
                // The postgame observation is always sent, but it carries the summary only after
                // the match is terminal.
                if (authority.IsTerminal) postgame.Summary = authority.Summary();
                endpoint.Deliver(postgame);

                var peers = new CommunicationPeersObservation
                {
                    MatchId = authority.MatchId, ServerRevision = authority.State().PhaseRevision
                };
                // Allowed channels follow the phase. Exploration allows direct and proximity,
                // discussion and voting allow discussion, and any other phase allows none.
                if (authority.Phase == SocialPhase.Exploration)
                {
                    peers.AllowedChannels.Add(new[] { "direct", "proximity" });
                }
                else if (authority.Phase is SocialPhase.Discussion or SocialPhase.Voting)
                {
                    peers.AllowedChannels.Add("discussion");
                }
                // Actors who are not alive are left with no allowed channels, whatever the phase.
                if (authority.OwnState(actor).Life != SocialLife.Alive)
                {
                    peers.AllowedChannels.Clear();
                }
                // Peers are the other connected actors reachable on the direct or discussion
                // channel; proximity is not tested here.
                foreach (var peer in endpoints)
                {
                    if (peer.Key != actor && (authority.CanCommunicate(actor, peer.Key, "direct")
                        || authority.CanCommunicate(actor, peer.Key, "discussion")))
                    {
                        peers.Peers.Add(new CommunicationPeer { ActorId = peer.Key, DisplayName = peer.Value.GetComponent<NetworkCharacter>().PlayerName });
                    }
                }
                endpoint.GetComponent<NetworkCooperation>().Deliver(peers);
            }
        }

        private void PublishBroadcastViews()
        {
            var manager = NetworkManager.Singleton;
            var broadcast = manager != null ? manager.GetComponent<BroadcastSession>() : null;
            // Publishing also waits for the broadcast session to accept an observer tick.
            if (authority == null || refreshing || broadcast == null || !broadcast.BeginObserverTick()) return;
            var session = manager.GetComponent<MatchSession>();
            // Skips publishing when the session's match id differs from the match the authority
            // runs.
            if (session == null || session.MatchId != authority.MatchId) return;
            // Merges connected and retained characters and keeps one entry per actor id. Connected
            // characters come first in the sequence, so they win over a retained copy.
            var projectedActors = endpoints.Values
                .Where(p => p != null && p.IsSpawned)
                .Select(p => p.GetComponent<NetworkCharacter>())
                .Concat(session.RetainedSocialPlayers)
                .Where(c => c != null && c.IsSpawned)
                .GroupBy(c => c.AuthoritativeActorId)
                .Select(g => g.First())
                .Select(character =>
                {
                    var point = character.GetComponent<CapsuleCollider2D>().bounds.center;
                    var velocity = character.AuthoritativeVelocity;
                    return new BroadcastViewProjector.Actor
                    {
                        Id = character.AuthoritativeActorId, Name = character.PlayerName,
                        Room = character.GetComponent<NetworkRoomMembership>().CurrentRoomId,
                        X = point.x, Y = point.y, VelocityX = velocity.x, VelocityY = velocity.y,
                        Facing = (uint)character.AuthoritativeFacing, Cosmetic = (uint)character.CosmeticIndex,
                        Alive = authority.OwnState(character.AuthoritativeActorId).Life == SocialLife.Alive
                    };
                })
                .ToArray();
            // Each body takes its victim's cosmetic from the match session.
            var bodies = authority.BodyStates().Select(body => new BroadcastViewProjector.Body
            {
                Id = body.BodyId, Victim = body.VictimActorId, Name = body.VictimDisplayName,
                X = body.X, Y = body.Y,
                Cosmetic = (uint)session.CosmeticIndexForActor(body.VictimActorId)
            }).ToArray();
            // The summary is passed only once the match is terminal, otherwise null.
            broadcast.Publish(authority.State(), authority.Emergency(), authority.Meeting(""), projectedActors, bodies,
                authority.IsTerminal ? authority.Summary() : null, Now);
        }

        private void SynchronizeBodies()
        {
            if (authority == null || bodyPrefab == null)
            {
                return;
            }
            // Reconciles spawned body objects against the authority's current body list, keyed by
            // body id.
            var states = authority.BodyStates().ToDictionary(body => body.BodyId);
            // Bodies the authority no longer reports are removed from the map and despawned with
            // their objects destroyed.
            foreach (var stale in bodyObjects.Keys.Where(key => !states.ContainsKey(key)).ToArray())
            {
                var body = bodyObjects[stale];
                bodyObjects.Remove(stale);
                if (body != null && body.IsSpawned)
                {
                    body.NetworkObject.Despawn(true);
                }
            }
            // Body ids that already have an object are skipped, so each body is spawned once.
            foreach (var state in states.Values)
            {
                if (bodyObjects.ContainsKey(state.BodyId))
                {
                    continue;
                }
                // The cosmetic defaults to 0 when no match session is found.
                var cosmetic = NetworkManager.Singleton.GetComponent<MatchSession>()?.CosmeticIndexForActor(state.VictimActorId) ?? 0;
                var instance = Instantiate(bodyPrefab, new Vector3(state.X, state.Y, 0), Quaternion.identity);
                var body = instance.GetComponent<SocialBody>();
                body.Configure(state, cosmetic);
                bodyObjects[state.BodyId] = body;
                // The visibility kind is set before Spawn, so the body is classed as a body from
                // its first observer check.
                body.GetComponent<SocialVisibilityMember>().Configure(SocialVisibilityKind.Body);
                body.NetworkObject.Spawn();
            }
        }

        private void WriteSummary()
        {
            // Runs only once the match is terminal, and only the first time.
            if (summaryWritten || authority == null || !authority.IsTerminal)
            {
                return;
            }
            // The flag is set before writing, so a failed write is not retried.
            summaryWritten = true;
            var summary = authority.Summary();
            var directory = Environment.GetEnvironmentVariable("ACTOR_SOCIAL_SUMMARY_DIRECTORY");
            // The summary file, the metrics save and the broadcast performance file are written
            // only when a directory is configured; the log line below is always written.
            if (!string.IsNullOrEmpty(directory))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(directory);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(directory, authority.MatchId + ".json"), JsonFormatter.Default.Format(summary));
                    SocialMatchMetrics.SavePostgame(directory, authority.MatchId);
                    var broadcast = NetworkManager.Singleton?.GetComponent<BroadcastSession>();
                    if (broadcast != null)
                    {
                        System.IO.File.WriteAllText(System.IO.Path.Combine(directory,
                            authority.MatchId + ".broadcast-performance.json"),
                            JsonUtility.ToJson(broadcast.MotionDiagnostics(), true) + "\n");
                    }
                }
                catch (Exception writeException) when (writeException is System.IO.IOException || writeException is UnauthorizedAccessException)
                {
                    // A failed write logs a warning and the game-over log still runs.
                    Debug.LogWarning("ACTOR_SOCIAL summary_write_failed");
                }
            }
            Debug.Log("ACTOR_SOCIAL game_over winner=" + summary.WinningSide + " reason=" + summary.WinReason + " duration_ms=" + summary.DurationMs);
        }

        /// <summary>
        /// Shape of the per-match fixture file; only the seed is read.
        /// </summary>
        [Serializable]
        private sealed class Fixture
        {
            public int seed;
        }

        /// <summary>
        /// Defaults used when no configuration is supplied. Rules copies every field into the
        /// authority's configuration one to one. Times are milliseconds, so 900,000 is a 15-minute
        /// match and 90,000 a 90-second discussion. Distances are in world units.
        /// </summary>
        [Serializable]
        private sealed class ConfigurationFile
        {
            public int MinPlayers = 4;
            public int MaxPlayers = 6;
            public int ImpostorCount = 1;
            public long MatchDurationMs = 900_000;
            public long DiscussionDurationMs = 90_000;
            public long VotingDurationMs = 60_000;
            public long KillCooldownMs = 30_000;
            public long EmergencyCooldownMs = 90_000;
            public long SabotageTimeoutMs = 150_000;
            public long WorkDurationMs = 12_000;
            public long ReconnectGraceMs = 30_000;
            public long CalibrationStepMs = 2_500;
            public long SensorSampleDelayMs = 8_000;
            public long TaskDecisionTimeoutMs = 30_000;
            public long SabotageCooldownMs = 90_000;
            public long WaitingTimeoutMs = 300_000;
            public double KillDistance = 0.9;
            public double VisibilityRadius = 3.5;
            public double BodyReportDistance = 1.2;
            public double InteractionRadius = 1.25;
            public int TaskThreshold = 8;
            public int MeetingLimit = 3;
            public int PlayerMeetingLimit = 1;
            public SocialMatchAuthority.Configuration Rules() => new()
            {
                MinPlayers = MinPlayers, MaxPlayers = MaxPlayers, ImpostorCount = ImpostorCount, MatchDurationMs = MatchDurationMs,
                DiscussionDurationMs = DiscussionDurationMs, VotingDurationMs = VotingDurationMs,
                KillCooldownMs = KillCooldownMs, EmergencyCooldownMs = EmergencyCooldownMs,
                SabotageTimeoutMs = SabotageTimeoutMs, WorkDurationMs = WorkDurationMs, ReconnectGraceMs = ReconnectGraceMs,
                CalibrationStepMs = CalibrationStepMs, SensorSampleDelayMs = SensorSampleDelayMs,
                TaskDecisionTimeoutMs = TaskDecisionTimeoutMs, SabotageCooldownMs = SabotageCooldownMs,
                WaitingTimeoutMs = WaitingTimeoutMs,
                KillDistance = KillDistance, VisibilityRadius = VisibilityRadius, BodyReportDistance = BodyReportDistance,
                InteractionRadius = InteractionRadius, TaskThreshold = TaskThreshold, MeetingLimit = MeetingLimit,
                PlayerMeetingLimit = PlayerMeetingLimit
            };
        }
    }
}
