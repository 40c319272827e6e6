/*
 * Carries per-observer broadcast views from a Unity Netcode server to observer clients as
 * length-prefixed protobuf named messages, and carries receipts, presentation acknowledgements and
 * view-selection requests back. On the server, Publish builds one view per connected observer
 * through a projector created on first use. A per-client delivery window caps how many unreceipted
 * views are in flight, and receipts retire its entries. On the client, ReceiveView keeps only
 * views newer by epoch and then by sequence, and answers each kept view with a receipt;
 * MarkPresented turns that view into a presentation ack and a cognition view. Handlers are
 * registered from Update once the manager is listening, and counters and sample windows feed
 * MotionDiagnostics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using QuabeTra.ActorProtocol.V1;
using Google.Protobuf;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Actor.Networking
{
/// <summary>
/// Runs on both server and client on the NetworkManager's object; which half does work depends on
/// IsServer or IsClient at the time a handler or method runs.
/// </summary>
[RequireComponent(typeof(NetworkManager))]
public sealed class BroadcastSession : MonoBehaviour
{
    const string ViewMessage="actor.broadcast.view.v1", ReceiptMessage="actor.broadcast.received.v1", PresentedMessage="actor.broadcast.presented.v1", SelectMessage="actor.broadcast.select.v1", ResultMessage="actor.broadcast.result.v1";
    /// <summary>
    /// Upper bound for a protobuf payload in views and in Send; the 4-byte length prefix is added
    /// on top, so writers are capped at MaxBytes+4.
    /// </summary>
    const int MaxBytes=49152;
    NetworkManager manager; MatchSession match;
    /// <summary>
    /// Server side, keyed by observer client id; each projector holds that observer's scope and
    /// what it has been told, so it lives until disconnect or Unregister.
    /// </summary>
    readonly Dictionary<ulong,BroadcastViewProjector> projectors=new Dictionary<ulong,BroadcastViewProjector>();
    readonly Dictionary<ulong,Transport> transports=new Dictionary<ulong,Transport>();
    /// <summary>
    /// LastSentAt stays -1 until the first send, so no send interval is sampled for a client's
    /// first view.
    /// </summary>
    sealed class Transport{ internal readonly BroadcastDeliveryWindow Window=new BroadcastDeliveryWindow(); internal double LastSentAt=-1;}
    /// <summary>
    /// Time of each client's last accepted selection request, used to allow at most one request per
    /// 0.5 s per sender.
    /// </summary>
    readonly Dictionary<ulong,double> requestAt=new Dictionary<ulong,double>();
    /// <summary>
    /// The -100 start times make the 0.5 s freshness checks fail until a real view arrives.
    /// nativeKnown maps evidence id to the version last presented, and nativeSemantic counts
    /// changes of the cognition signature.
    /// </summary>
    bool registered; double receivedAt=-100, presentedAt=-100; readonly Dictionary<string,ulong> nativeKnown=new Dictionary<string,ulong>(StringComparer.Ordinal); ulong nativeSemantic; string nativeSignature="";

    /// <summary>
    /// Ring buffer of the last 1024 samples plus an all-time count and maximum. Non-finite or
    /// negative values are dropped, so a source clock going backwards adds nothing.
    /// </summary>
    sealed class Samples{
        readonly double[] values=new double[1024];
        long count; double maximum=-1;
        internal void Add(double value){ if(!double.IsFinite(value)||value<0)return; values[count%values.Length]=value; count++; maximum=Math.Max(maximum,value); }
        /// <summary>
        /// Percentiles use nearest rank on a sorted copy: for n=10, p50 is index ceil(5)-1=4 and
        /// p95 is index ceil(9.5)-1=9, the window maximum. After more than 1024 samples every slot
        /// holds one of the latest 1024, so copying the first n slots is the whole window.
        /// </summary>
        internal Distribution Snapshot(){
            int n=(int)Math.Min(count,values.Length); Distribution d=new Distribution{count_all=count,count_window=n,max_all_ms=maximum};
            if(n==0)return d;
            double[] window=new double[n]; Array.Copy(values,window,n); Array.Sort(window);
            d.p50_ms=window[Math.Max(0,(int)Math.Ceiling(n*.5)-1)]; d.p95_ms=window[Math.Max(0,(int)Math.Ceiling(n*.95)-1)]; d.max_window_ms=window[n-1]; return d;
        }
    }
    /// <summary>
    /// A value of -1 means no sample was taken.
    /// </summary>
    [Serializable] internal sealed class Distribution{public long count_all; public int count_window; public double p50_ms=-1,p95_ms=-1,max_window_ms=-1,max_all_ms=-1;}
    [Serializable] internal sealed class MotionSnapshot{
        public long server_observer_due_ticks,server_no_observer_ticks,server_views_built,server_views_sent,server_view_protobuf_bytes,server_window_full_skips,server_oversize,server_send_failures,server_receipts_accepted,server_receipts_rejected,server_frames_retired,server_presented_accepted,server_presented_rejected,client_view_messages,client_views_accepted,client_views_rejected,client_presented;
        public int server_inflight_current_total,server_inflight_current_max,server_window_peak_per_transport;
        public Distribution server_build_ms,server_serialize_ms,server_send_interval_ms,server_receipt_rtt_ms,client_receive_interval_ms,client_source_observed_interval_ms,client_presented_interval_ms,client_receive_to_presented_ms;
        public double client_receive_span_seconds=-1,client_receive_mean_hz=-1,client_presented_span_seconds=-1,client_presented_mean_hz=-1;
    }
    readonly Samples buildMs=new Samples(), serializeMs=new Samples(), sendIntervalsMs=new Samples(), receiptRttMs=new Samples(), receiveIntervalsMs=new Samples(), sourceIntervalsMs=new Samples(), presentedIntervalsMs=new Samples(), receiveToPresentedMs=new Samples();
    long observerTicks,zeroObserverTicks,viewsBuilt,viewsSent,payloadBytes,windowFull,oversize,sendFailures,receiptsAccepted,receiptsRejected,retiredFrames,serverPresentedAccepted,serverPresentedRejected,clientMessages,clientAccepted,clientRejected,clientPresented;
    int windowPeak; double firstReceivedAt=-1,lastReceivedAt=-1,firstPresentedAt=-1,lastPresentedAt=-1;
    /// <summary>
    /// Mean rates count intervals, not messages: 31 accepted views with 1.5 s between the first and
    /// the last give (31-1)/1.5 = 20 Hz. With fewer than two, span and rate stay -1.
    /// </summary>
    internal MotionSnapshot MotionDiagnostics(){
        int current=0,peak=0; foreach(Transport transport in transports.Values){current+=transport.Window.Count;peak=Math.Max(peak,transport.Window.Count);}
        double receiveSpan=clientAccepted>1?lastReceivedAt-firstReceivedAt:-1, presentedSpan=clientPresented>1?lastPresentedAt-firstPresentedAt:-1;
        return new MotionSnapshot{server_observer_due_ticks=observerTicks,server_no_observer_ticks=zeroObserverTicks,server_views_built=viewsBuilt,server_views_sent=viewsSent,server_view_protobuf_bytes=payloadBytes,server_window_full_skips=windowFull,server_oversize=oversize,server_send_failures=sendFailures,server_receipts_accepted=receiptsAccepted,server_receipts_rejected=receiptsRejected,server_frames_retired=retiredFrames,server_presented_accepted=serverPresentedAccepted,server_presented_rejected=serverPresentedRejected,client_view_messages=clientMessages,client_views_accepted=clientAccepted,client_views_rejected=clientRejected,client_presented=clientPresented,server_inflight_current_total=current,server_inflight_current_max=peak,server_window_peak_per_transport=windowPeak,client_receive_span_seconds=receiveSpan,client_receive_mean_hz=receiveSpan>0?(clientAccepted-1)/receiveSpan:-1,client_presented_span_seconds=presentedSpan,client_presented_mean_hz=presentedSpan>0?(clientPresented-1)/presentedSpan:-1,server_build_ms=buildMs.Snapshot(),server_serialize_ms=serializeMs.Snapshot(),server_send_interval_ms=sendIntervalsMs.Snapshot(),server_receipt_rtt_ms=receiptRttMs.Snapshot(),client_receive_interval_ms=receiveIntervalsMs.Snapshot(),client_source_observed_interval_ms=sourceIntervalsMs.Snapshot(),client_presented_interval_ms=presentedIntervalsMs.Snapshot(),client_receive_to_presented_ms=receiveToPresentedMs.Snapshot()};
    }
    internal bool HasDeliveryCapacity => AvailableDelivery(false);
    internal bool BeginObserverTick() => AvailableDelivery(true);
    /// <summary>
    /// A connected observer with no Transport yet counts as available, because it has no window to
    /// fill. With recordTick, every full window adds one to windowFull, so one tick can add
    /// several.
    /// </summary>
    bool AvailableDelivery(bool recordTick)
    {
        if(manager==null||!manager.IsServer||!registered||match==null)return false;
        bool available=false; int clients=0;
        foreach(var binding in match.ObserverBindings)
        {
            if(!manager.ConnectedClients.ContainsKey(binding.Client))continue;
            clients++;
            if(transports.TryGetValue(binding.Client,out var transport)&&!transport.Window.CanSend){if(recordTick)windowFull++;continue;}
            available=true;
        }
        // A tick with observer bindings but none connected still counts as a no-observer tick.
        if(recordTick){observerTicks++;if(clients==0)zeroObserverTicks++;}
        return available;
    }
    public BroadcastScope ExpectedScope {get;private set;}
    public BroadcastView Received {get;private set;}
    public BroadcastPresentedViewObservation Presented {get;private set;}
    public event Action<BroadcastPresentedViewObservation> FramePresented;
    public event Action<BroadcastViewSelectionResultEvent> SelectionResult;
    /// <summary>
    /// Also needs Fresh, so a presentation goes stale as soon as its view does, even within 0.5 s
    /// of presenting.
    /// </summary>
    public bool PresentedFresh=>Fresh&&Presented!=null&&Time.realtimeSinceStartupAsDouble-presentedAt<=.5;
    public bool Fresh=>Received!=null&&manager!=null&&manager.IsConnectedClient&&Time.realtimeSinceStartupAsDouble-receivedAt<=.5;
    public static BroadcastSession Ensure(NetworkManager value)=>value.GetComponent<BroadcastSession>()??value.gameObject.AddComponent<BroadcastSession>();
    void Awake(){manager=GetComponent<NetworkManager>();match=GetComponent<MatchSession>();}
    /// <summary>
    /// Resets client view state for a new scope. The clone keeps later changes to the caller's
    /// object out of ExpectedScope.
    /// </summary>
    internal void Expect(BroadcastScope scope){ExpectedScope=scope.Clone();Received=null;Presented=null;receivedAt=-100;nativeKnown.Clear();nativeSignature="";nativeSemantic=0;}
    void Update(){
        if(manager==null||manager.CustomMessagingManager==null)return;
        // Registration waits until the manager is listening, because CustomMessagingManager
        // handlers need a running session; the registered flag stops repeat registration on later
        // frames.
        if(manager.IsListening&&!registered){registered=true;var custom=manager.CustomMessagingManager;custom.RegisterNamedMessageHandler(ViewMessage,ReceiveView);custom.RegisterNamedMessageHandler(ReceiptMessage,ReceiveReceipt);custom.RegisterNamedMessageHandler(PresentedMessage,ReceivePresented);custom.RegisterNamedMessageHandler(SelectMessage,ReceiveSelection);custom.RegisterNamedMessageHandler(ResultMessage,ReceiveResult);manager.OnClientDisconnectCallback+=Disconnected;}
        if(!manager.IsListening&&registered)Unregister();
        // Clears Presented once either the view or the presentation is older than 0.5 s.
        if(!Fresh||Time.realtimeSinceStartupAsDouble-presentedAt>.5)Presented=null;
    }
    /// <summary>
    /// Frame format shared with Send: a 4-byte int length, then exactly that many bytes. Null is
    /// returned for a missing prefix, a length outside 1..limit, or any shortfall or trailing
    /// bytes.
    /// </summary>
    static byte[] Read(FastBufferReader reader,int limit){ if(!reader.TryBeginRead(4))return null;reader.ReadValueSafe(out int length);if(length<1||length>limit||reader.Length-reader.Position!=length)return null;byte[] result=new byte[length];reader.ReadBytesSafe(ref result,length);return result;}
    /// <summary>
    /// Payloads over MaxBytes are dropped without notice, so a caller only knows a message was sent
    /// if it checked the size first, as Select does.
    /// </summary>
    void Send(string channel,ulong recipient,IMessage value){ var bytes=value.ToByteArray(); if(bytes.Length>MaxBytes)return; using(var writer=new FastBufferWriter(bytes.Length+4,Allocator.Temp,MaxBytes+4)){int length=bytes.Length;writer.WriteValueSafe(ref length);writer.WriteBytesSafe(bytes);manager.CustomMessagingManager.SendNamedMessage(channel,recipient,writer,NetworkDelivery.ReliableFragmentedSequenced);}}
    /// <summary>
    /// Ordering rule: a view is kept only if its epoch is higher, or the epoch is equal and the
    /// sequence is higher. With Received at epoch 3, sequence 40, a view at 3/40 or 2/99 is
    /// rejected and 4/1 is kept if ValidView passes. A new epoch replaces ExpectedScope and drops
    /// Presented. The receipt carries the raw 8-byte sequence so ReceiveReceipt can demand exactly
    /// 8 bytes.
    /// </summary>
    void ReceiveView(ulong sender,FastBufferReader reader){if(!manager.IsClient||sender!=NetworkManager.ServerClientId||ExpectedScope==null||!match.IsBroadcastObserver)return;clientMessages++;var bytes=Read(reader,MaxBytes);if(bytes==null){clientRejected++;return;}try{var view=BroadcastView.Parser.ParseFrom(bytes);if(!BroadcastPresentationRules.ValidView(view,ExpectedScope)||(Received!=null&&(view.Scope.ViewEpoch<Received.Scope.ViewEpoch||(view.Scope.ViewEpoch==Received.Scope.ViewEpoch&&view.Sequence<=Received.Sequence)))){clientRejected++;return;}double now=Time.realtimeSinceStartupAsDouble;if(lastReceivedAt>=0)receiveIntervalsMs.Add((now-lastReceivedAt)*1000);if(Received!=null)sourceIntervalsMs.Add(view.ObservedAtUnixMs-Received.ObservedAtUnixMs);if(firstReceivedAt<0)firstReceivedAt=now;lastReceivedAt=now;clientAccepted++;if(view.Scope.ViewEpoch!=ExpectedScope.ViewEpoch)ExpectedScope=view.Scope.Clone();if(Received==null||Received.Scope.ViewEpoch!=view.Scope.ViewEpoch)Presented=null;Received=view;receivedAt=now;using(var writer=new FastBufferWriter(8,Allocator.Temp)){ulong id=view.Sequence;writer.WriteValueSafe(ref id);manager.CustomMessagingManager.SendNamedMessage(ReceiptMessage,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced);}}catch(InvalidProtocolBufferException){clientRejected++;}}
    /// <summary>
    /// rtt comes back in seconds and is stored in milliseconds. Receipts from an observer with no
    /// Transport are counted as rejected.
    /// </summary>
    void ReceiveReceipt(ulong sender,FastBufferReader reader){if(!manager.IsServer||!match.IsObserver(sender))return;if(reader.Length-reader.Position!=8||!reader.TryBeginRead(8)){receiptsRejected++;return;}reader.ReadValueSafe(out ulong sequence);if(transports.TryGetValue(sender,out var transport)&&transport.Window.TryAcknowledge(sequence,Time.realtimeSinceStartupAsDouble,out int retired,out double rtt)){receiptsAccepted++;retiredFrames+=retired;receiptRttMs.Add(rtt*1000);}else receiptsRejected++;}
    /// <summary>
    /// Acks may be up to 8192 bytes, larger than the selection limit, and are checked against
    /// server wall-clock Unix milliseconds rather than Unity time.
    /// </summary>
    void ReceivePresented(ulong sender,FastBufferReader reader){if(!manager.IsServer||!match.IsObserver(sender)||!projectors.TryGetValue(sender,out var projector))return;var bytes=Read(reader,8192);if(bytes==null){serverPresentedRejected++;return;}try{if(projector.ConfirmPresented(BroadcastPresentationAck.Parser.ParseFrom(bytes),DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))serverPresentedAccepted++;else serverPresentedRejected++;}catch(InvalidProtocolBufferException){serverPresentedRejected++;}}
    /// <summary>
    /// The timestamp is written before the payload is read, so a malformed request also uses up the
    /// sender's 0.5 s slot. Parse failures get no reply.
    /// </summary>
    void ReceiveSelection(ulong sender,FastBufferReader reader){if(!manager.IsServer||!match.IsObserver(sender)||!projectors.TryGetValue(sender,out var projector))return;double now=Time.realtimeSinceStartupAsDouble;if(requestAt.TryGetValue(sender,out double last)&&now-last<.5)return;requestAt[sender]=now;var bytes=Read(reader,1024);if(bytes==null)return;try{Send(ResultMessage,sender,projector.Select(BroadcastSelectViewCommand.Parser.ParseFrom(bytes),DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));}catch(InvalidProtocolBufferException){}}
    /// <summary>
    /// Results for a scope other than the one expected are dropped, so subscribers never see a
    /// result for an older epoch or scope.
    /// </summary>
    void ReceiveResult(ulong sender,FastBufferReader reader){if(!manager.IsClient||!match.IsBroadcastObserver||sender!=NetworkManager.ServerClientId)return;var bytes=Read(reader,1024);if(bytes==null)return;try{var result=BroadcastViewSelectionResultEvent.Parser.ParseFrom(bytes);if(BroadcastPresentationRules.SameIdentity(result.Scope,ExpectedScope))SelectionResult?.Invoke(result);}catch(InvalidProtocolBufferException){}}
    /// <summary>
    /// CalculateSize is checked before ToByteArray, so an oversize view is never serialized; the
    /// serialize timer therefore also covers the size pass. Projectors are created with the current
    /// time and a line-of-sight delegate used for visibility checks.
    /// </summary>
    internal void Publish(SocialMatchStateObservation state,SocialEmergencyStateObservation emergency,SocialMeetingObservation meeting,BroadcastViewProjector.Actor[] actors,BroadcastViewProjector.Body[] bodies,SocialMatchSummary summary,long now){if(!HasDeliveryCapacity)return;foreach(var binding in match.ObserverBindings){if(!manager.ConnectedClients.ContainsKey(binding.Client))continue;if(!transports.TryGetValue(binding.Client,out var transport))transports[binding.Client]=transport=new Transport();if(!transport.Window.CanSend)continue;if(!projectors.TryGetValue(binding.Client,out var projector))projectors[binding.Client]=projector=new BroadcastViewProjector(binding.Scope,(x,y,tx,ty)=>SocialVisibilitySystem.LineOfSight(new Vector2(x,y),new Vector2(tx,ty)),now);long build=Stopwatch.GetTimestamp();var view=projector.Build(state,emergency,meeting,actors,bodies,summary,now);buildMs.Add((Stopwatch.GetTimestamp()-build)*1000.0/Stopwatch.Frequency);viewsBuilt++;long serialize=Stopwatch.GetTimestamp();if(view.CalculateSize()>MaxBytes){oversize++;continue;}var bytes=view.ToByteArray();serializeMs.Add((Stopwatch.GetTimestamp()-serialize)*1000.0/Stopwatch.Frequency);if(bytes.Length<1||bytes.Length>MaxBytes){oversize++;continue;}
                using(var writer=new FastBufferWriter(bytes.Length+4,Allocator.Temp,MaxBytes+4)){int length=bytes.Length;writer.WriteValueSafe(ref length);writer.WriteBytesSafe(bytes);
                double sentAt=Time.realtimeSinceStartupAsDouble;
                // The sequence enters the window before the send; if RecordSent refuses it, the
                // view is not sent and the writer is still disposed by the using block.
                if(!transport.Window.RecordSent(view.Sequence,sentAt))continue;windowPeak=Math.Max(windowPeak,transport.Window.PeakCount);
                // A send exception is counted and then rethrown, which ends this Publish call for
                // the observers left in the loop.
                try{manager.CustomMessagingManager.SendNamedMessage(ViewMessage,binding.Client,writer,NetworkDelivery.ReliableFragmentedSequenced);}catch{sendFailures++;throw;}
                if(transport.LastSentAt>=0)sendIntervalsMs.Add((sentAt-transport.LastSentAt)*1000);transport.LastSentAt=sentAt;viewsSent++;payloadBytes+=bytes.Length;}
            }}
    /// <summary>
    /// Returns the client ids whose projector reports that its observer could see the attack from
    /// the given positions.
    /// </summary>
    internal ulong[] AttackWitnesses(float ax,float ay,float vx,float vy,string attacker,string victim,long now)=>projectors.Where(p=>p.Value.Witnesses(attacker,victim,ax,ay,vx,vy,now)).Select(p=>p.Key).ToArray();
    internal void AttackCompleted(ulong[] witnesses,string attacker,string victim,string bodyId,long now){foreach(var id in witnesses)if(projectors.TryGetValue(id,out var projector))projector.Note("attack-witnessed",bodyId,attacker,victim,"","",now,0,bodyId,0);}
    /// <summary>
    /// One id is shared by all projectors, so every observer that notes this activity refers to it
    /// by the same evidence id.
    /// </summary>
    internal void VisibleActivity(float x,float y,string actor,string terminal,string activity,long now){
        string id=Guid.NewGuid().ToString("N");
        foreach(var projector in projectors.Values)
            if(projector.SeenActorRecently(actor,now)&&projector.Permits(x,y))
                projector.Note("activity-seen",id,actor,"","","",now,2,activity,0);
    }
    /// <summary>
    /// Discussion claims go to every projector with no visibility check.
    /// </summary>
    internal void PublicDiscussion(string id,string actor,string name,string text,long now){foreach(var projector in projectors.Values)projector.Note("discussion-claim",id,actor,"",text,"",now,2,name,0);}
    /// <summary>
    /// The 1024-byte limit matches the limit ReceiveSelection reads with. A true result only means
    /// the request was sent; the server's answer arrives later through SelectionResult.
    /// </summary>
    public bool Select(BroadcastSelectViewCommand command){if(!Fresh||command==null||command.CalculateSize()>1024||!BroadcastObserverRules.SameScope(command.Scope,Received.Scope))return false;Send(SelectMessage,NetworkManager.ServerClientId,command);return true;}
    internal bool MarkPresented(BroadcastView frame,IEnumerable<BroadcastEvidenceRef> references,ulong frameCounter,int width,int height,bool cameraTargetsPresented=false){
        // Only the view currently held in Received can be acknowledged, and only on a real
        // graphics device outside batch mode.
        if(!Fresh||!BroadcastPresentationRules.SameIdentity(frame?.Scope,ExpectedScope)||Received.Sequence!=frame.Sequence||!Received.Scope.Equals(frame.Scope)||Application.isBatchMode||SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)return false;
        var ack=new BroadcastPresentationAck{Scope=frame.Scope.Clone(),RenderedSequence=frame.Sequence,FrameCounter=frameCounter,PresentedAtMonotonicMs=Time.realtimeSinceStartupAsDouble*1000,Width=(uint)width,Height=(uint)height,CameraTargetsPresented=cameraTargetsPresented};
        ack.PresentedEvidence.Add(references.Select(r=>r.Clone()));
        if(!BroadcastPresentationRules.CanAcknowledge(frame,ack,false))return false;
        // ForCognition reads nativeKnown before this frame's evidence is added, so it sees what
        // earlier presentations reported. The revision rises only when the signature changes.
        // Afterwards each presented id keeps its latest version, and ids that are neither facts in
        // this frame nor revoked by it are removed.
        var cognitive=BroadcastPresentationRules.ForCognition(frame,ack,nativeKnown);var signature=BroadcastPresentationRules.SemanticSignature(cognitive);if(signature!=nativeSignature){nativeSignature=signature;nativeSemantic++;}cognitive.SemanticRevision=nativeSemantic;foreach(var reference in ack.PresentedEvidence)nativeKnown[reference.EvidenceId]=reference.Version;foreach(var id in nativeKnown.Keys.Where(id=>!frame.Facts.Any(f=>f.EvidenceId==id)&&!frame.RevokedEvidenceIds.Contains(id)).ToArray())nativeKnown.Remove(id);
        // The event gets a clone, so subscribers cannot change the stored Presented.
        presentedAt=Time.realtimeSinceStartupAsDouble;if(lastPresentedAt>=0)presentedIntervalsMs.Add((presentedAt-lastPresentedAt)*1000);if(firstPresentedAt<0)firstPresentedAt=presentedAt;lastPresentedAt=presentedAt;clientPresented++;receiveToPresentedMs.Add((presentedAt-receivedAt)*1000);Presented=new BroadcastPresentedViewObservation{View=cognitive,Presentation=ack};Send(PresentedMessage,NetworkManager.ServerClientId,ack);FramePresented?.Invoke(Presented.Clone());return true;}
    /// <summary>
    /// Server-side per-client state is dropped for any disconnect; client view state is cleared
    /// only when the disconnect is this client's own.
    /// </summary>
    void Disconnected(ulong client){projectors.Remove(client);transports.Remove(client);requestAt.Remove(client);if(manager.IsClient&&client==manager.LocalClientId){Received=null;Presented=null;ExpectedScope=null;}}
    /// <summary>
    /// Safe to call repeatedly because of the registered check, and it tolerates a destroyed
    /// manager or a missing messaging manager.
    /// </summary>
    void Unregister(){if(!registered)return;registered=false;if(manager!=null){manager.OnClientDisconnectCallback-=Disconnected;var custom=manager.CustomMessagingManager;if(custom!=null)foreach(var c in new[]{ViewMessage,ReceiptMessage,PresentedMessage,SelectMessage,ResultMessage})custom.UnregisterNamedMessageHandler(c);}projectors.Clear();transports.Clear();requestAt.Clear();Received=null;Presented=null;}void OnDestroy()=>Unregister();
}
}
