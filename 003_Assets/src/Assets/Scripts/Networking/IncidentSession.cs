/*
 * Runs the incident scenario on the server and connects it to the players in a Netcode match.
 * About every quarter second it rebuilds the participant list from approved, spawned player
 * objects and maps each actor id to its NetworkInvestigation endpoint. It then passes terminal
 * positions to an IncidentAuthority and sends each endpoint its role, roster, state and own-view
 * observations. Without an authority it sends fixed crew and operational observations instead.
 * Requests create the authority on first use, from a per-match JSON file or a random seed, and
 * route its deliveries to endpoints. Sensitive direct messages from engineer to sheriff wait in a
 * pending table until a client-received receipt turns them into delivered evidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Actor.Protocol.Standard.Communication.V1;
using QuabeTra.ActorProtocol.V1;
using Google.Protobuf;
using Unity.Netcode;
using UnityEngine;
using Actor.World;

namespace Actor.Networking
{
    public sealed class IncidentSession : MonoBehaviour
    {
        /// <summary>
        /// Keyed by authoritative actor id and rebuilt on every Refresh. Dispatch delivers only to
        /// actors found here, so output for an actor missing from the latest refresh is dropped.
        /// </summary>
        readonly Dictionary<string, NetworkInvestigation> endpoints = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by message id. Holds copies of accepted evidence messages that are still waiting
        /// for a client receipt, and never grows past 64 entries.
        /// </summary>
        readonly Dictionary<string, MessageReceivedEvent> pending = new(StringComparer.Ordinal);
        IncidentAuthority authority;
        double nextRefresh;
        /// <summary>
        /// Stays set once configuration loading fails, and OnDisable does not clear it, so
        /// Initialize makes no further attempt for this component.
        /// </summary>
        bool invalidConfiguration;
        public static IncidentSession Current { get; private set; }
        /// <summary>
        /// Unix milliseconds, the same unit as the message timestamps it is compared against.
        /// </summary>
        long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        void OnEnable() => Current = this;
        void OnDisable()
        {
            if (Current == this) Current = null;
            // With authority cleared, the next Request builds a new one from configuration.
            authority = null; endpoints.Clear(); pending.Clear();
        }
        void Update()
        {
            if (NetworkManager.Singleton == null ||
                !NetworkManager.Singleton.IsServer ||
                Time.realtimeSinceStartupAsDouble < nextRefresh)
                return;
            // Throttles refreshes, e.g. a refresh at 10.10 s sets the next one to 10.35 s, and
            // frames in between return early.
            nextRefresh = Time.realtimeSinceStartupAsDouble + 0.25;
            Refresh();
        }
        void Initialize(string match)
        {
            // The authority is created at most once, so the call from every Request costs little
            // after the first.
            if (authority != null || invalidConfiguration) return;
            try
            {
                // The match id must be 32 hex digits with no hyphens, which also keeps the file
                // name below a plain name. On failure it returns without setting
                // invalidConfiguration, so later requests try again.
                if (!Guid.TryParseExact(match,"N",out _)) return;
                // The default seed is four bytes from the cryptographic generator, read as an
                // Int32.
                var seed = new byte[4]; using var random = RandomNumberGenerator.Create(); random.GetBytes(seed);
                var settings = new IncidentAuthority.ScenarioConfiguration { Seed = BitConverter.ToInt32(seed,0) };
                var root = Environment.GetEnvironmentVariable("ACTOR_INCIDENT_CONFIG_DIRECTORY");
                if (string.IsNullOrEmpty(root)) root = "/etc/actor/incident-scenarios";
                var path = Path.Combine(root,match+".json");
                if (File.Exists(path))
                {
                    // Oversized or unparsable files throw instead of falling back to the defaults.
                    if (new FileInfo(path).Length > 4096) throw new InvalidDataException();
                    var file = JsonUtility.FromJson<ConfigurationFile>(File.ReadAllText(path));
                    if (file == null) throw new InvalidDataException();
                    // When a file exists, its values replace every setting, including the random
                    // seed. A null activeCircuit becomes an empty string.
                    settings = new IncidentAuthority.ScenarioConfiguration
                    {
                        Seed=file.seed, NaturalEnabled=file.naturalEnabled,
                        NaturalDelayMs=file.naturalDelayMs, IncidentTtlMs=file.incidentTtlMs,
                        RepairDurationMs=file.repairDurationMs, ActiveCircuit=file.activeCircuit ?? ""
                    };
                }
                authority = new IncidentAuthority(match,settings);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)
            {
                // The authority stays null, so Refresh and Request use the crew-only fallback from
                // now on.
                invalidConfiguration = true;
                Debug.LogError("ACTOR_INCIDENT configuration_invalid");
            }
        }
        /// <summary>
        /// Field names match the JSON keys read by JsonUtility, and the initializers supply the
        /// default values.
        /// </summary>
        [Serializable] sealed class ConfigurationFile
        {
            public int seed=1; public bool naturalEnabled=true; public long naturalDelayMs=15000;
            public long incidentTtlMs=300000; public long repairDurationMs=2000; public string activeCircuit="";
        }
        void Refresh()
        {
            // Social matches skip incident handling entirely.
            var manager=NetworkManager.Singleton; if (manager==null || !manager.IsServer || SocialVisibilitySystem.IsSocial(manager)) return;
            var match=manager.GetComponent<MatchSession>(); if (match==null || string.IsNullOrEmpty(match.MatchId)) return;
            var participants=new List<IncidentAuthority.Participant>(); endpoints.Clear();
            foreach(var pair in manager.ConnectedClients)
            {
                // A player takes part only if the match approved them and they have spawned
                // character and investigation components with a non-empty actor id.
                if(!match.TryGetApprovedPlayer(pair.Key,out var claims) ||
                    pair.Value.PlayerObject==null) continue;
                var actor=pair.Value.PlayerObject.GetComponent<NetworkCharacter>();
                var terminal=pair.Value.PlayerObject.GetComponent<NetworkInvestigation>();
                if(actor==null || !actor.IsSpawned || terminal==null || !terminal.IsSpawned ||
                    string.IsNullOrEmpty(actor.AuthoritativeActorId)) continue;
                // The participant's position is the centre of the capsule collider's bounds, not
                // the transform position.
                var bounds=actor.GetComponent<CapsuleCollider2D>().bounds;
                participants.Add(new IncidentAuthority.Participant
                {
                    Id=actor.AuthoritativeActorId,Name=actor.PlayerName,
                    Room=actor.GetComponent<NetworkRoomMembership>().CurrentRoomId,
                    X=bounds.center.x,Y=bounds.center.y
                });
                endpoints[actor.AuthoritativeActorId]=terminal;
            }
            if(authority!=null)
            {
                IncidentTerminal2D coolingTerminal = null;
                IncidentTerminal2D securityTerminal = null;
                // Active terminals whose WorldEntity ids and room match are used. File kind counts
                // as cooling and any other kind as security. If several share a role, the last one
                // enumerated wins.
                foreach (var terminal in UnityEngine.Object.FindObjectsByType<IncidentTerminal2D>())
                {
                    var entity = terminal.GetComponent<WorldEntity>();
                    if (!terminal.isActiveAndEnabled || entity == null ||
                        entity.EntityId != terminal.EntityId || entity.RoomId != terminal.RoomId)
                        continue;
                    if (terminal.Kind == IncidentTerminal2D.TerminalKind.File) coolingTerminal = terminal;
                    else securityTerminal = terminal;
                }
                // A missing terminal is reported as absent, with zero coordinates and radius.
                authority.SetTerminals(
                    coolingTerminal != null, coolingTerminal != null ? coolingTerminal.InteractionPoint.x : 0f,
                    coolingTerminal != null ? coolingTerminal.InteractionPoint.y : 0f,
                    coolingTerminal != null ? coolingTerminal.Radius : 0f,
                    securityTerminal != null, securityTerminal != null ? securityTerminal.InteractionPoint.x : 0f,
                    securityTerminal != null ? securityTerminal.InteractionPoint.y : 0f,
                    securityTerminal != null ? securityTerminal.Radius : 0f);
                // Event deliveries go out first, then each endpoint gets its role, the roster, the
                // state and its own view, in that order.
                Dispatch(authority.Refresh(participants,Now));
                foreach(var pair in endpoints)
                {
                    pair.Value.Deliver(authority.OwnRole(pair.Key));
                    pair.Value.Deliver(authority.Roster());
                    pair.Value.Deliver(authority.State());
                    pair.Value.Deliver(authority.OwnView(pair.Key));
                }
            }
            else
            {
                // Fallback: every participant is shown as Crew, and cooling is reported
                // operational at "engineering" with no incident.
                var roster=new DutyRosterObservation{MatchId=match.MatchId};
                roster.Entries.Add(participants.Select(p=>new DutyRoleEntry{ActorId=p.Id,DisplayName=p.Name,Role=CrewRole.Crew}));
                foreach(var pair in endpoints)
                {
                    pair.Value.Deliver(new OwnRoleObservation{ActorId=pair.Key,Role=CrewRole.Crew,MatchId=match.MatchId});
                    pair.Value.Deliver(roster);
                    pair.Value.Deliver(new CoolingStateObservation{MatchId=match.MatchId,CoolingStatus=CoolingStatus.Operational,IncidentStatus=IncidentStatus.None,Severity=CoolingSeverity.Normal,LocationId="engineering",ReasonCode="operational"});
                    pair.Value.Deliver(new OwnInvestigationViewObservation{MatchId=match.MatchId,RecipientActorId=pair.Key});
                }
            }
            // Drops pending messages that have expired, are more than 10,000 ms old, or belong to
            // another incident. All of them are dropped when there is no active authority.
            foreach(var key in pending.Where(p=>p.Value.ExpiresAtUnixMs<=Now || Now-p.Value.ServerUnixMs>10000 || authority==null || !authority.Active || p.Value.TaskId!=authority.IncidentId).Select(p=>p.Key).ToArray()) pending.Remove(key);
        }
        internal void Request(string actor,Google.Protobuf.IMessage command)
        {
            var manager=NetworkManager.Singleton; if(manager==null || !manager.IsServer || SocialVisibilitySystem.IsSocial(manager)) return;
            // Initializing and refreshing first ensures the authority exists and endpoints reflect
            // the current players before the command runs.
            Initialize(manager.GetComponent<MatchSession>().MatchId); Refresh();
            // Without an authority only SelectRoleCommand gets a reply, a rejection with
            // configuration_unavailable that leaves the actor as Crew. Other commands are ignored.
            if(authority!=null) Dispatch(authority.Execute(actor,command,Now));
            else if(command is SelectRoleCommand role && endpoints.TryGetValue(actor,out var terminal))
                terminal.Deliver(new RoleResultEvent{CorrelationId=role.CorrelationId,Accepted=false,ReasonCode="configuration_unavailable",MatchId=manager.GetComponent<MatchSession>().MatchId,State=new OwnRoleObservation{ActorId=actor,Role=CrewRole.Crew,MatchId=manager.GetComponent<MatchSession>().MatchId}});
        }
        /// <summary>
        /// False when no authority exists.
        /// </summary>
        internal bool AllowsTaskMessage(string actor,string task) => authority?.AllowsTaskMessage(actor,task) ?? false;
        /// <summary>
        /// Returns the authority's verdict string, or an empty string when there is no authority.
        /// </summary>
        internal string ValidateEvidenceMessage(string actor,SendMessageCommand message)
            => authority?.ValidateEvidenceMessage(
                actor,message.RecipientActorId,message.ChannelId,message.TaskId,
                message.Text,message.Sensitive) ?? "";
        internal void MessageAccepted(MessageReceivedEvent message)
        {
            // Only unexpired, sensitive, direct messages from the engineer to the sheriff about
            // the current incident are recorded.
            if (authority == null || !authority.Active ||
                message.MatchId != authority.MatchId ||
                message.TaskId != authority.IncidentId ||
                message.ChannelId != "direct" || !message.Sensitive ||
                message.SenderActorId != authority.EngineerActorId ||
                message.RecipientActorId != authority.SheriffActorId ||
                message.ExpiresAtUnixMs <= Now)
                return;
            // When 64 messages are waiting, the one with the smallest ServerUnixMs is evicted to
            // make room. The stored clone is not affected by later changes to the caller's
            // message.
            if (pending.Count >= 64)
                pending.Remove(pending.OrderBy(pair => pair.Value.ServerUnixMs).First().Key);
            pending[message.MessageId] = message.Clone();
        }
        internal void MessageReceipt(MessageDeliveryResultEvent receipt)
        {
            if (receipt.Stage != MessageDeliveryStage.ClientReceived ||
                !receipt.AcceptedByServer || authority == null ||
                !pending.TryGetValue(receipt.MessageId, out var message))
                return;
            // The entry is removed before the checks, so a receipt uses it up even if it is then
            // rejected, and duplicate receipts find nothing.
            pending.Remove(receipt.MessageId);
            // The receipt must match the stored message and arrive in time. For example, a message
            // with ServerUnixMs 1000 is ignored at 11001, since its age of 10001 is over 10000.
            if (receipt.MatchId != message.MatchId ||
                receipt.TaskId != message.TaskId ||
                receipt.RecipientActorId != message.RecipientActorId ||
                message.ExpiresAtUnixMs <= Now ||
                Now - message.ServerUnixMs > 10000)
                return;
            authority.OnDeliveredEvidence(
                message.SenderActorId, message.RecipientActorId,
                message.TaskId, message.Text, Now);
        }
        internal void ControlUnavailable(string actor)
        {
            if (authority == null) return;
            // After the authority's deliveries are sent, pending messages sent or received by this
            // actor are discarded. If the authority is no longer active, every pending message is
            // discarded.
            Dispatch(authority.ControlUnavailable(actor,Now));
            foreach(var key in pending.Where(p=>!authority.Active ||
                p.Value.SenderActorId==actor || p.Value.RecipientActorId==actor)
                .Select(p=>p.Key).ToArray()) pending.Remove(key);
        }
        void Dispatch(IEnumerable<IncidentAuthority.Delivery> deliveries)
        {
            foreach(var delivery in deliveries)
            {
                // Deliveries to actors without a spawned endpoint are skipped silently.
                if(!endpoints.TryGetValue(delivery.Recipient,out var terminal) || terminal==null || !terminal.IsSpawned) continue;
                terminal.Deliver(delivery.Payload);
                // Only report results and incident changes are logged. Other payloads are
                // delivered without a log line.
                if (delivery.Payload is InvestigationResultEvent result)
                {
                    Debug.Log("ACTOR_INCIDENT report actor=" + delivery.Recipient + " accepted=" + result.Accepted + " reason=" + result.ReasonCode + " status=" + result.IncidentStatus);
                }
                else if (delivery.Payload is IncidentChangedEvent changed)
                {
                    Debug.Log("ACTOR_INCIDENT changed status=" + changed.State.IncidentStatus + " cooling=" + changed.State.CoolingStatus + " revision=" + changed.State.ServerRevision);
                }
            }
        }
    }
}
