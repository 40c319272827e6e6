/*
 * Carries incident-investigation traffic for one networked player, in both directions. On the
 * owning client, Submit tags a known protobuf command with a byte and sends it to the server.
 * RequestRpc checks the sender, applies a per-object token bucket, parses the command and passes
 * it to IncidentSession.Current under the server-side actor id. The server calls Deliver to send
 * observations and events to the owner. The owner's ReceivePermittedRpc parses them, drops any
 * from another match, keeps the newest revision of each observation, updates counters and
 * LastAction, and clears held evidence when the role changes or the incident closes.
 */
using System;
using Actor.Contracts;
using QuabeTra.ActorProtocol.V1;
using Google.Protobuf;
using Unity.Netcode;
using UnityEngine;
namespace Actor.Networking{
[RequireComponent(typeof(NetworkCharacter), typeof(NetworkRoomMembership))]public sealed class NetworkInvestigation:NetworkBehaviour{
 /// <summary>
 /// View is private and is exposed only through CaptureOwnView's filtered copy; LocalOwner points
 /// at the instance spawned for the local owning client.
 /// </summary>
 public OwnRoleObservation Role{get;private set;}=new();public DutyRosterObservation Roster{get;private set;}=new();public CoolingStateObservation Cooling{get;private set;}=new();OwnInvestigationViewObservation view=new();internal string LastAction{get;private set;}="";internal static NetworkInvestigation LocalOwner{get;private set;}
 /// <summary>
 /// Token bucket holding at most 8 tokens and refilling at 4 per second, with tokenAt as the time
 /// of the last refill; nextUnavailable throttles the client and serverUnavailableAt throttles the
 /// server.
 /// </summary>
 double tokens=8,tokenAt;double nextUnavailable,serverUnavailableAt;public event Action<IMessage> PermittedEvent;
 internal long DiagnosticEvidenceCount{get;private set;}
 internal long SecurityEvidenceCount{get;private set;}
 internal long RepairCompletedCount{get;private set;}
 internal long ReportsValidatedCount{get;private set;}
 internal long ReportsRejectedCount{get;private set;}
 internal long RejectedActionsCount{get;private set;}
 internal long IncidentsStartedCount{get;private set;}
 internal bool Human=>IsSpawned&&IsClient&&IsOwner&&GetComponent<Actor.Characters.PlayerInputSource>().isActiveAndEnabled;
 string Self=>GetComponent<NetworkCharacter>().AuthoritativeActorId;
 /// <summary>
 /// True only when all four observations name the role's match and the role and view both name this
 /// actor; a roster left over from another match makes it false.
 /// </summary>
 internal bool HasOwnState=>Role.ActorId==Self&&Role.MatchId.Length>0&&Role.Role!=CrewRole.Unspecified&&Roster.MatchId==Role.MatchId&&Cooling.MatchId==Role.MatchId&&view.MatchId==Role.MatchId&&view.RecipientActorId==Self;
 /// <summary>
 /// Refill time starts at spawn, so the first request measures elapsed time from here.
 /// </summary>
 public override void OnNetworkSpawn(){if(IsClient&&IsOwner)LocalOwner=this;tokenAt=Time.realtimeSinceStartupAsDouble;}
 /// <summary>
 /// Returns a clone and leaves the stored view unchanged. The clone's evidence is emptied when it
 /// is addressed to another actor, has expired, or holds evidence the current role may not see:
 /// diagnostic evidence needs Engineer and security evidence needs Sheriff.
 /// </summary>
 public OwnInvestigationViewObservation CaptureOwnView(){var capture=view.Clone();if(capture.RecipientActorId!=Self||capture.ExpiresAtUnixMs<=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()||(capture.Diagnostic!=null&&Role.Role!=CrewRole.Engineer)||(capture.Security!=null&&Role.Role!=CrewRole.Sheriff)){capture.ClearEvidence();capture.ExpiresAtUnixMs=0;}return capture;}
 /// <summary>
 /// Tags 1 to 8 must match the parser switch in RequestRpc. A true result means only that the
 /// request was sent; acceptance comes back later as a result event.
 /// </summary>
 public bool Submit(IMessage command){if(SocialVisibilitySystem.IsSocial(NetworkManager)||!IsSpawned||!IsOwner||!IsClient||command==null||command.CalculateSize()>2048)return false;byte kind=command switch{SelectRoleCommand=>1,InspectCoolingCommand=>2,InspectSecurityRecordsCommand=>3,RepairCoolingCommand=>4,CancelCoolingRepairCommand=>5,MaintenanceOverrideCommand=>6,SubmitInvestigationReportCommand=>7,CancelInvestigationCommand=>8,_=>0};if(kind==0)return false;RequestRpc(kind,command.ToByteArray());return true;}
 /// <summary>
 /// Server-side gate: the sender must be this object's owner, that owner must be an approved player
 /// of the MatchSession, and its connected player object must be this NetworkObject.
 /// </summary>
 bool Approved(RpcParams rpc){if(SocialVisibilitySystem.IsSocial(NetworkManager)||!IsServer||!IsSpawned||rpc.Receive.SenderClientId!=OwnerClientId)return false;var session=NetworkManager.GetComponent<MatchSession>();return session!=null&&session.TryGetApprovedPlayer(OwnerClientId,out _)&&NetworkManager.ConnectedClients.TryGetValue(OwnerClientId,out var client)&&client.PlayerObject==NetworkObject;}
 // Reliable, bounded owner requests and permitted per-owner responses.
 [Rpc(SendTo.Server,Delivery=RpcDelivery.Reliable,InvokePermission=RpcInvokePermission.Owner)]private void RequestRpc(byte kind,byte[] bytes,RpcParams rpc=default){
   // Example: with 0 tokens, a request 0.5 s later finds 0 + 0.5 × 4 = 2 tokens, so two requests
   // pass and a third is dropped without reply. A token is spent before parsing, so malformed or
   // unknown-tag payloads still use one. The actor passed on is the server's own id for this
   // character, not anything taken from the payload.
   if(!Approved(rpc)||bytes==null||bytes.Length>2048)return;double now=Time.realtimeSinceStartupAsDouble;tokens=Math.Min(8,tokens+Math.Max(0,now-tokenAt)*4);tokenAt=now;if(tokens<1)return;tokens--;try{IMessage message=kind switch{1=>SelectRoleCommand.Parser.ParseFrom(bytes),2=>InspectCoolingCommand.Parser.ParseFrom(bytes),3=>InspectSecurityRecordsCommand.Parser.ParseFrom(bytes),4=>RepairCoolingCommand.Parser.ParseFrom(bytes),5=>CancelCoolingRepairCommand.Parser.ParseFrom(bytes),6=>MaintenanceOverrideCommand.Parser.ParseFrom(bytes),7=>SubmitInvestigationReportCommand.Parser.ParseFrom(bytes),8=>CancelInvestigationCommand.Parser.ParseFrom(bytes),_=>null};if(message!=null)IncidentSession.Current?.Request(Self,message);}catch(InvalidProtocolBufferException){}
 }
 // Channel pressure is control-only and bounded to one notification per second.
 public void RuntimeUnavailable(){if(!IsSpawned||!IsOwner||!IsClient||Time.realtimeSinceStartupAsDouble<nextUnavailable)return;nextUnavailable=Time.realtimeSinceStartupAsDouble+1;ControlUnavailableRpc();view.ClearEvidence();view.ExpiresAtUnixMs=0;}
 /// <summary>
 /// The server keeps its own one-second gate, separate from the client's nextUnavailable; the
 /// client also drops its local evidence when it sends this.
 /// </summary>
 [Rpc(SendTo.Server,Delivery=RpcDelivery.Reliable,InvokePermission=RpcInvokePermission.Owner)]private void ControlUnavailableRpc(RpcParams rpc=default){
   if(!Approved(rpc)||Time.realtimeSinceStartupAsDouble<serverUnavailableAt)return;serverUnavailableAt=Time.realtimeSinceStartupAsDouble+1;IncidentSession.Current?.ControlUnavailable(Self);
 }
 /// <summary>
 /// Enum order sets the byte tags on the wire, starting at Role = 0, so both ends depend on it.
 /// Deliver runs on the server and throws ArgumentException for an unsupported payload type instead
 /// of sending it.
 /// </summary>
 enum Kind:byte{Role,Roster,Cooling,View,RoleResult,Started,Changed,Diagnostic,Security,Repair,Report,Action}internal void Deliver(IMessage payload){if(SocialVisibilitySystem.IsSocial(NetworkManager))return;var kind=payload switch{OwnRoleObservation=>Kind.Role,DutyRosterObservation=>Kind.Roster,CoolingStateObservation=>Kind.Cooling,OwnInvestigationViewObservation=>Kind.View,RoleResultEvent=>Kind.RoleResult,IncidentStartedEvent=>Kind.Started,IncidentChangedEvent=>Kind.Changed,DiagnosticEvidenceEvent=>Kind.Diagnostic,SecurityEvidenceEvent=>Kind.Security,RepairResultEvent=>Kind.Repair,InvestigationResultEvent=>Kind.Report,IncidentActionResultEvent=>Kind.Action,_=>throw new ArgumentException("Unsupported incident delivery.")};ReceivePermittedRpc((byte)kind,payload.ToByteArray());}
 // Owner delivery is reliable.
 [Rpc(SendTo.Owner,Delivery=RpcDelivery.Reliable,InvokePermission=RpcInvokePermission.Server)]private void ReceivePermittedRpc(byte kind,byte[] bytes){
   // An unknown tag gives null, and the next line drops it.
   if(!IsOwner||!IsClient||bytes==null||bytes.Length>16384)return;IMessage message=(Kind)kind switch{Kind.Role=>OwnRoleObservation.Parser.ParseFrom(bytes),Kind.Roster=>DutyRosterObservation.Parser.ParseFrom(bytes),Kind.Cooling=>CoolingStateObservation.Parser.ParseFrom(bytes),Kind.View=>OwnInvestigationViewObservation.Parser.ParseFrom(bytes),Kind.RoleResult=>RoleResultEvent.Parser.ParseFrom(bytes),Kind.Started=>IncidentStartedEvent.Parser.ParseFrom(bytes),Kind.Changed=>IncidentChangedEvent.Parser.ParseFrom(bytes),Kind.Diagnostic=>DiagnosticEvidenceEvent.Parser.ParseFrom(bytes),Kind.Security=>SecurityEvidenceEvent.Parser.ParseFrom(bytes),Kind.Repair=>RepairResultEvent.Parser.ParseFrom(bytes),Kind.Report=>InvestigationResultEvent.Parser.ParseFrom(bytes),Kind.Action=>IncidentActionResultEvent.Parser.ParseFrom(bytes),_=>null};
   // Started and changed events carry their match id inside State, so a missing State yields null
   // and the message is dropped.
   if(message==null||MatchOf(message)!=NetworkManager.GetComponent<MatchSession>().MatchId)return;
   // Observations return early and never reach PermittedEvent subscribers; only events do. A role
   // result or evidence event for another actor also returns without raising the event. A rejected
   // report increments both ReportsRejectedCount and RejectedActionsCount.
   if(message is OwnRoleObservation role){ApplyRole(role);return;}
   else if(message is DutyRosterObservation roster){if(roster.ServerRevision>=Roster.ServerRevision)Roster=roster;return;}
   else if(message is CoolingStateObservation state){ApplyState(state);return;}
   else if(message is OwnInvestigationViewObservation own){if(own.RecipientActorId==Self&&own.ServerRevision>=view.ServerRevision)view=own;return;}
   else if(message is RoleResultEvent roleResult){if(roleResult.State?.ActorId!=Self)return;ApplyRole(roleResult.State);LastAction=roleResult.ReasonCode;CountRejected(roleResult.Accepted);}
   else if(message is IncidentStartedEvent started){ApplyState(started.State);IncidentsStartedCount++;}
   else if(message is IncidentChangedEvent changed)ApplyState(changed.State);
   else if(message is DiagnosticEvidenceEvent diagnostic){if(diagnostic.RecipientActorId!=Self)return;if(diagnostic.Accepted)DiagnosticEvidenceCount++;LastAction=diagnostic.ReasonCode;CountRejected(diagnostic.Accepted);}
   else if(message is SecurityEvidenceEvent security){if(security.RecipientActorId!=Self)return;if(security.Accepted)SecurityEvidenceCount++;LastAction=security.ReasonCode;CountRejected(security.Accepted);}
   else if(message is RepairResultEvent repair){if(repair.Accepted&&repair.Completed)RepairCompletedCount++;LastAction=repair.ReasonCode;CountRejected(repair.Accepted);}
   else if(message is InvestigationResultEvent report){if(report.Accepted&&report.ReportValidated)ReportsValidatedCount++;if(!report.Accepted)ReportsRejectedCount++;LastAction=report.ReasonCode;CountRejected(report.Accepted);}
   else if(message is IncidentActionResultEvent other){LastAction=other.ReasonCode;CountRejected(other.Accepted);}PermittedEvent?.Invoke(message);}
 void CountRejected(bool accepted){if(!accepted)RejectedActionsCount++;}
 /// <summary>
 /// Older revisions are ignored and equal ones replace the current role. A change of role clears
 /// evidence, because CaptureOwnView's evidence check depends on the role.
 /// </summary>
 void ApplyRole(OwnRoleObservation role){if(role==null||role.ActorId!=Self||role.ServerRevision<Role.ServerRevision)return;if(role.Role!=Role.Role){view.ClearEvidence();view.ExpiresAtUnixMs=0;}Role=role;}
 /// <summary>
 /// Evidence is cleared when the state names a different incident than the view or the incident has
 /// Failed, Expired or Resolved; the view's own incident id is left as it is.
 /// </summary>
 void ApplyState(CoolingStateObservation state){if(state==null||state.ServerRevision<Cooling.ServerRevision)return;Cooling=state;bool closed=view.IncidentId!=state.IncidentId||state.IncidentStatus is IncidentStatus.Failed or IncidentStatus.Expired or IncidentStatus.Resolved;if(closed){view.ClearEvidence();view.ExpiresAtUnixMs=0;}}
 /// <summary>
 /// Any other type maps to the empty string.
 /// </summary>
 static string MatchOf(IMessage value)=>value switch{OwnRoleObservation x=>x.MatchId,DutyRosterObservation x=>x.MatchId,CoolingStateObservation x=>x.MatchId,OwnInvestigationViewObservation x=>x.MatchId,RoleResultEvent x=>x.MatchId,IncidentStartedEvent x=>x.State?.MatchId,IncidentChangedEvent x=>x.State?.MatchId,DiagnosticEvidenceEvent x=>x.MatchId,SecurityEvidenceEvent x=>x.MatchId,RepairResultEvent x=>x.MatchId,InvestigationResultEvent x=>x.MatchId,IncidentActionResultEvent x=>x.MatchId,_=>""};
 /// <summary>
 /// Clears LocalOwner only when it points at this instance and resets every observation to an empty
 /// default; the token bucket and throttle times are kept.
 /// </summary>
 public override void OnNetworkDespawn(){if(LocalOwner==this)LocalOwner=null;Role=new();Roster=new();Cooling=new();view=new();}
}
}
