/*
 * Carries cooperation commands from an owning client to the server, and game payloads from the
 * server back to that owner, over Netcode RPCs as Protobuf bytes. On the client, Submit tags a
 * command with a one-byte kind and sends it. On the server, RequestRpc checks that the sender owns
 * this approved player object, rate-limits it, re-parses the bytes and hands the command to the
 * social or cooperative session. The server pushes results through Deliver, and
 * ReceivePermittedRpc on the owner folds them into peers, task state, progress, the inbox and
 * counters, acknowledging each received message.
 */
using QuabeTra.ActorProtocol.V1;
using Actor.Characters;
using Actor.Contracts;
using Actor.Protocol.Standard.Communication.V1;
using Google.Protobuf;
using Unity.Netcode;
using UnityEngine;

namespace Actor.Networking
{
    [RequireComponent(typeof(NetworkCharacter),typeof(NetworkRoomMembership))] public sealed class NetworkCooperation:NetworkBehaviour{
        /// <summary>
        /// Set in OnNetworkSpawn only on the owning client and cleared in OnNetworkDespawn, so it
        /// points at the local player's instance.
        /// </summary>
        internal static NetworkCooperation? LocalOwner{get;private set;}
        public CommunicationPeersObservation Peers{get;private set;}=new();
        public CalibrationTaskStateObservation TaskState{get;private set;}=new();public CalibrationProgressObservation Progress{get;private set;}=new();
        /// <summary>
        /// Holds at most 64 messages, because ReceivePermittedRpc drops the oldest once the count
        /// passes 64.
        /// </summary>
        internal readonly System.Collections.Generic.Queue<MessageReceivedEvent> Inbox=new();
        internal string LastAction{get;private set;}="";internal string LastMessageId{get;private set;}="";internal string LastMessageSender{get;private set;}="";internal string LastMessageTask{get;private set;}="";
        internal DiagnosticResultEvent? PrivateDiagnostic{get;private set;}
        /// <summary>
        /// taskStateRevision is the revision of the last accepted TaskState. It rejects older task
        /// states and diagnostics.
        /// </summary>
        private double latencyTotal;private ulong taskStateRevision;internal long MessageCount{get;private set;}internal long DiagnosticCount{get;private set;}internal long ServerAcceptedCount{get;private set;}internal long ClientReceivedCount{get;private set;}internal long RejectedCount{get;private set;}
        /// <summary>
        /// Example: three counted messages with latencies of 100, 200 and 300 ms give 600 / 3 = 200
        /// ms.
        /// </summary>
        internal double MeanMessageLatencyMs=>MessageCount==0?0:latencyTotal/MessageCount;
        /// <summary>
        /// Raised for messages, receipts, task changes, diagnostics, results and assignments.
        /// Peers, state and progress payloads return before it. tokens and ackTokens are
        /// server-side token buckets, and the next* fields are one-second throttles.
        /// </summary>
        public event System.Action<IMessage>? PermittedEvent;private double tokens=8,tokenAt,ackTokens=32,ackAt,nextInvalidReply,nextUnavailable,serverUnavailableAt;
        /// <summary>
        /// Remembers the last 256 message ids, with seenOrder giving the eviction order, so
        /// repeated deliveries reach the inbox once.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> seen=new();private readonly System.Collections.Generic.Queue<string> seenOrder=new();
        /// <summary>
        /// True only on the owning client while its PlayerInputSource is active and enabled.
        /// </summary>
        internal bool Human=>IsSpawned&&IsClient&&IsOwner&&GetComponent<PlayerInputSource>().isActiveAndEnabled;
        /// <summary>
        /// Runs on both server and client, so the buckets start full on the server, where
        /// RequestRpc and AcknowledgeRpc spend them.
        /// </summary>
        public override void OnNetworkSpawn(){if(IsClient&&IsOwner)LocalOwner=this;
            tokens=8;tokenAt=Time.realtimeSinceStartupAsDouble;ackTokens=32;ackAt=tokenAt;}
        /// <summary>
        /// The client-side 2048-byte limit matches the server's, so a command that passes here is
        /// not dropped for size later.
        /// </summary>
        public bool Submit(IMessage command){if(!IsSpawned||!IsOwner||!IsClient||command is null||command.CalculateSize()>2048)return false;
            // Kind ids 1 to 5 must match the parser switch in RequestRpc. In social mode only
            // SendMessageCommand (id 1) is allowed.
            byte id=command switch{SendMessageCommand=>1,StartCalibrationCommand=>2,InspectDiagnosticCommand=>3,SubmitCalibrationCommand=>4,CancelCalibrationCommand=>5,_=>0};if(id==0||(SocialVisibilitySystem.IsSocial(NetworkManager)&&id!=1))return false;
            RequestRpc(id,command.ToByteArray());return true;}
        /// <summary>
        /// Client throttle: at most one call per second of real time. The server applies its own
        /// one-second limit in ControlUnavailableRpc.
        /// </summary>
        public void RuntimeUnavailable(){if(!IsSpawned||!IsOwner||!IsClient||Time.realtimeSinceStartupAsDouble<nextUnavailable)return;
            nextUnavailable=Time.realtimeSinceStartupAsDouble+1;
            ControlUnavailableRpc();PrivateDiagnostic=null;}
        /// <summary>
        /// Falls back to the raw actor id when the peer is not in the current peer list.
        /// </summary>
        public string DisplayName(string actorId){foreach(CommunicationPeer peer in Peers.Peers)if(peer.ActorId==actorId)return peer.DisplayName;
            return actorId;}
        /// <summary>
        /// Passes only on the server when the caller is this object's owner, the MatchSession has
        /// approved that owner, and the owner's connected player object is this object.
        /// </summary>
        private bool Approved(RpcParams rpc){if(!IsServer||!IsSpawned||rpc.Receive.SenderClientId!=OwnerClientId)return false;var session=NetworkManager.GetComponent<MatchSession>();
            return session!=null&&session.TryGetApprovedPlayer(OwnerClientId,out _)
            &&NetworkManager.ConnectedClients.TryGetValue(OwnerClientId,out NetworkClient client)&&client.PlayerObject==NetworkObject;}
        /// <summary>
        /// Runs on the server. Rejected senders are dropped silently, with no reply.
        /// </summary>
        [Rpc(SendTo.Server,InvokePermission=RpcInvokePermission.Owner)]private void RequestRpc(byte kind,byte[] bytes,RpcParams rpc=default){if(!Approved(rpc))return;
            // The bucket holds up to 8 tokens and refills at 4 per second. Example: with 0 tokens,
            // a request 0.5 s later finds 2 tokens and spends 1. A token is spent before the size
            // check, so oversized payloads still use up the budget.
            double now=Time.realtimeSinceStartupAsDouble;tokens=System.Math.Min(8,tokens+System.Math.Max(0,now-tokenAt)*4);tokenAt=now;if(tokens<1)return;tokens--;
            // Unknown kinds parse to null and are ignored. A malformed payload only sets
            // LastAction, at most once per second.
            if(bytes==null||bytes.Length>2048)return;try{IMessage? command=kind switch{1=>SendMessageCommand.Parser.ParseFrom(bytes),2=>StartCalibrationCommand.Parser.ParseFrom(bytes),3=>InspectDiagnosticCommand.Parser.ParseFrom(bytes),4=>SubmitCalibrationCommand.Parser.ParseFrom(bytes),5=>CancelCalibrationCommand.Parser.ParseFrom(bytes),_=>null};
                // The else binds to the social check. In social mode, non-message commands are
                // dropped; otherwise every parsed command goes to CooperativeSession.
                if(command!=null)if(SocialVisibilitySystem.IsSocial(NetworkManager)){if(command is SendMessageCommand message)SocialMatchSession.Current?.RequestCommunication(GetComponent<NetworkCharacter>().AuthoritativeActorId,message);}
                    else CooperativeSession.Current?.Request(GetComponent<NetworkCharacter>().AuthoritativeActorId,command);}
            catch(InvalidProtocolBufferException){if(now>=nextInvalidReply){nextInvalidReply=now+1;LastAction="invalid_payload";}}}
        /// <summary>
        /// Ids longer than 64 characters are dropped before any token is spent.
        /// </summary>
        [Rpc(SendTo.Server,InvokePermission=RpcInvokePermission.Owner)]private void AcknowledgeRpc(string? messageId,string? matchId,RpcParams rpc=default){if(!Approved(rpc)||messageId is null||messageId.Length>64||matchId is null||matchId.Length>64)return;
            // A separate bucket of 32 tokens refilling at 16 per second, so acknowledgements never
            // compete with command requests.
            double now=Time.realtimeSinceStartupAsDouble;ackTokens=System.Math.Min(32,ackTokens+System.Math.Max(0,now-ackAt)*16);ackAt=now;if(ackTokens<1)return;ackTokens--;
            if(SocialVisibilitySystem.IsSocial(NetworkManager))SocialMatchSession.Current?.Acknowledge(GetComponent<NetworkCharacter>().AuthoritativeActorId,messageId,matchId);
            else CooperativeSession.Current?.Acknowledge(GetComponent<NetworkCharacter>().AuthoritativeActorId,messageId,matchId);}
        /// <summary>
        /// Server-side copy of the one-second throttle, so a client that skips RuntimeUnavailable's
        /// limit is still limited.
        /// </summary>
        [Rpc(SendTo.Server,InvokePermission=RpcInvokePermission.Owner)] private void ControlUnavailableRpc(RpcParams rpc=default)
        {if(!Approved(rpc)||Time.realtimeSinceStartupAsDouble<serverUnavailableAt)return;
            serverUnavailableAt=Time.realtimeSinceStartupAsDouble+1;
            if(SocialVisibilitySystem.IsSocial(NetworkManager))SocialMatchSession.Current?.ControlUnavailable(GetComponent<NetworkCharacter>().AuthoritativeActorId);
            else CooperativeSession.Current?.ControlUnavailable(GetComponent<NetworkCharacter>().AuthoritativeActorId);}
        /// <summary>
        /// Server side: the payload type picks a PayloadKind, which ReceivePermittedRpc uses to
        /// choose the parser. Any other message type throws ArgumentException.
        /// </summary>
        internal void Deliver(IMessage payload){byte kind=payload switch{CommunicationPeersObservation=>(byte)PayloadKind.Peers,MessageReceivedEvent=>(byte)PayloadKind.Message,
            MessageDeliveryResultEvent=>(byte)PayloadKind.Receipt,CalibrationTaskStateObservation=>(byte)PayloadKind.State,CalibrationProgressObservation=>(byte)PayloadKind.Progress,
            CalibrationAssignmentEvent=>(byte)PayloadKind.Assignment,CalibrationTaskChangedEvent=>(byte)PayloadKind.Changed,DiagnosticResultEvent=>(byte)PayloadKind.Diagnostic,CalibrationResultEvent=>(byte)PayloadKind.Result,_=>throw new System.ArgumentException("Unsupported game delivery.")};
            ReceivePermittedRpc(kind,payload.ToByteArray());}
        /// <summary>
        /// Payloads of up to 8192 bytes are accepted, larger than the 2048-byte command limit.
        /// </summary>
        [Rpc(SendTo.Owner,InvokePermission=RpcInvokePermission.Server)]private void ReceivePermittedRpc(byte kind,byte[] bytes){if(!IsOwner||!IsClient||bytes==null||bytes.Length>8192)return;
            IMessage? payload=(PayloadKind)kind switch{PayloadKind.Peers=>CommunicationPeersObservation.Parser.ParseFrom(bytes),PayloadKind.Message=>MessageReceivedEvent.Parser.ParseFrom(bytes),PayloadKind.Receipt=>MessageDeliveryResultEvent.Parser.ParseFrom(bytes),
                PayloadKind.State=>CalibrationTaskStateObservation.Parser.ParseFrom(bytes),PayloadKind.Progress=>CalibrationProgressObservation.Parser.ParseFrom(bytes),PayloadKind.Assignment=>CalibrationAssignmentEvent.Parser.ParseFrom(bytes),
                PayloadKind.Changed=>CalibrationTaskChangedEvent.Parser.ParseFrom(bytes),PayloadKind.Diagnostic=>DiagnosticResultEvent.Parser.ParseFrom(bytes),PayloadKind.Result=>CalibrationResultEvent.Parser.ParseFrom(bytes),_=>null};
            // Payloads from any other match id are discarded, which keeps stale deliveries from an
            // earlier match out.
            var current=NetworkManager.GetComponent<MatchSession>();if(payload==null||MatchOf(payload)!=current.MatchId)return;
            switch(payload){case CommunicationPeersObservation peers:Peers=peers;return;
                // Progress is replaced only by an equal or newer ServerRevision. A task-changed
                // event updates state and then still raises PermittedEvent.
                case CalibrationTaskStateObservation load:ApplyTaskState(load);return;case CalibrationProgressObservation progress:if(progress.ServerRevision>=Progress.ServerRevision)Progress=progress;return;case CalibrationTaskChangedEvent changed:ApplyTaskState(changed.State);break;
                case MessageReceivedEvent message:if(message.RecipientActorId!=GetComponent<NetworkCharacter>().AuthoritativeActorId)return;
                    // The acknowledgement is sent before the duplicate check, so repeated
                    // deliveries are acknowledged again but queued once. When more than 256 ids
                    // are stored, the oldest are forgotten.
                    AcknowledgeRpc(message.MessageId,message.MatchId);if(!seen.Add(message.MessageId))return;seenOrder.Enqueue(message.MessageId);while(seenOrder.Count>256)seen.Remove(seenOrder.Dequeue());
                    // Expired messages are acknowledged and remembered but not counted or queued.
                    if(message.ExpiresAtUnixMs<=System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())return;
                    MessageCount++;Inbox.Enqueue(message);while(Inbox.Count>64)Inbox.Dequeue();LastMessageId=message.MessageId;
                    // Latency is clamped to 0 to 300000 ms, so clock skew cannot add negative or
                    // huge values to the mean.
                    LastMessageSender=message.SenderActorId;LastMessageTask=message.TaskId;latencyTotal+=System.Math.Clamp(System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-message.ServerUnixMs,0,300_000);LastAction="Message from "+DisplayName(message.SenderActorId);break;
                case MessageDeliveryResultEvent receipt:if(receipt.Stage==MessageDeliveryStage.ServerAccepted)ServerAcceptedCount++;
                    if(receipt.Stage==MessageDeliveryStage.ClientReceived)ClientReceivedCount++;
                    if(receipt.Stage==MessageDeliveryStage.Rejected)RejectedCount++;
                    LastAction=receipt.ReasonCode+" · "+receipt.Stage;break;
                // The diagnostic is kept only if accepted, for the current task, not older than
                // the task state, while the task awaits authorization or a diagnostic, and not yet
                // expired. LastAction is updated either way.
                case DiagnosticResultEvent diagnostic:{DiagnosticCount++;if(diagnostic.Accepted&&diagnostic.TaskId==TaskState.TaskId&&diagnostic.ServerRevision>=taskStateRevision&&(TaskState.Status==CalibrationStatus.AwaitingAuthorization||TaskState.Status==CalibrationStatus.AwaitingDiagnostic)
                    &&diagnostic.ExpiresAtUnixMs>System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())PrivateDiagnostic=diagnostic;LastAction=diagnostic.Accepted?"Private diagnostic authorization received":diagnostic.ReasonCode;break;}
                case CalibrationResultEvent result:LastAction=result.Action+" · "+result.ReasonCode;break;
                case CalibrationAssignmentEvent assignment:LastAction="Assigned "+assignment.Role;break;
            }PermittedEvent?.Invoke(payload);}
        /// <summary>
        /// Null states, such as a task-changed event without a state, are ignored.
        /// </summary>
        private void ApplyTaskState(CalibrationTaskStateObservation? state){
            // A state with an empty task id is ranked at least as high as the current progress
            // revision. Example: such a state at revision 3 while progress is at 7 counts as 7, so
            // a later state at revision 5 is rejected.
            if(state==null)return;ulong revision=state.TaskId.Length==0?System.Math.Max(state.ServerRevision,Progress.ServerRevision):state.ServerRevision;
            if(revision<taskStateRevision)return;
            taskStateRevision=revision;TaskState=state;
            // Leaving the awaiting statuses discards any stored private diagnostic.
            if(state.Status!=CalibrationStatus.AwaitingAuthorization&&state.Status!=CalibrationStatus.AwaitingDiagnostic)PrivateDiagnostic=null;}
        /// <summary>
        /// Values 0 to 8 are sent as raw bytes, so Deliver and ReceivePermittedRpc depend on this
        /// exact order.
        /// </summary>
        internal enum PayloadKind:byte{Peers,Message,Receipt,State,Progress,Assignment,Changed,Diagnostic,Result}
        /// <summary>
        /// A task-changed event takes its match id from its nested state.
        /// </summary>
        private static string MatchOf(IMessage m)=>m switch{CommunicationPeersObservation o=>o.MatchId,MessageReceivedEvent o=>o.MatchId,MessageDeliveryResultEvent o=>o.MatchId,CalibrationTaskStateObservation o=>o.MatchId,CalibrationProgressObservation o=>o.MatchId,CalibrationAssignmentEvent o=>o.MatchId,CalibrationTaskChangedEvent o=>o.State?.MatchId,DiagnosticResultEvent o=>o.MatchId,CalibrationResultEvent o=>o.MatchId,_=>""};
        /// <summary>
        /// Clears per-match state so a respawned object starts with empty peers, task state,
        /// progress, inbox and duplicate history.
        /// </summary>
        public override void OnNetworkDespawn(){if(LocalOwner==this)LocalOwner=null;PrivateDiagnostic=null;Inbox.Clear();seen.Clear();seenOrder.Clear();taskStateRevision=0;Peers=new();TaskState=new();Progress=new();}
    }
}
