/*
 * Connects a game to an external runtime over a pluggable transport while keeping adapter
 * callbacks on the thread that created the client. StartAsync builds a fresh Session, connects,
 * queues a hello and the capability manifest, then starts an off-thread writer and reader. The
 * reader checks stream order and the handshake and queues incoming commands. Pump, on the game
 * thread, checks timeouts, dispatches queued commands through the registry, captures observations
 * at a set rate and queues heartbeats. Per-session queues and counters are guarded by the
 * session's Gate and client-wide state by stateGate. Fail, StopAsync, Abort and Dispose end a
 * session through EndSession, and disconnect notifications reach the adapter only when drained on
 * the game thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Actor.Protocol.Core.V1;

namespace Actor.Sdk
{
    /// <summary>Game-thread bridge. Runtime I/O workers enqueue/publish; adapter callbacks never run there.</summary>
    public sealed class ActorBridgeClient : IDisposable
    {
        /// <summary>
        /// Per-connection state. Each StartAsync creates a new instance, so a worker still running
        /// for an older session fails IsActive's reference check against current and stops touching
        /// shared state.
        /// </summary>
        private sealed class Session
        {
            public readonly object Gate = new object();
            /// <summary>
            /// Stamped on every outgoing message by the writer. The reader fails the stream if an
            /// incoming message does not carry the same value.
            /// </summary>
            public readonly string Id = Guid.NewGuid().ToString("N");
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            /// <summary>
            /// FIFO of messages that must not be dropped. The writer drains it before the
            /// observation slot, and EnqueueReliable bounds it by QueueCapacity.
            /// </summary>
            public readonly Queue<GameToRuntime> Reliable = new Queue<GameToRuntime>();
            /// <summary>
            /// Commands awaiting dispatch in arrival order. A linked list lets a superseded
            /// latest-value command be removed from the middle in constant time.
            /// </summary>
            public readonly LinkedList<PendingCommand> Commands = new LinkedList<PendingCommand>();
            /// <summary>
            /// Maps a capability id to its one pending node for latest-delivery capabilities, so a
            /// newer command can find and replace the older one.
            /// </summary>
            public readonly Dictionary<string, LinkedListNode<PendingCommand>> LatestCommands =
                new Dictionary<string, LinkedListNode<PendingCommand>>(StringComparer.Ordinal);
            /// <summary>
            /// Maximum count of 1, so many wakes before the writer runs collapse into a single
            /// pending signal.
            /// </summary>
            public readonly SemaphoreSlim WriteSignal = new SemaphoreSlim(0, 1);
            public readonly ActorBridgeDiagnostics Diagnostics = new ActorBridgeDiagnostics();
            public IActorTransport Transport;
            public BridgeEndpoint Endpoint;
            public Task ConnectTask = Task.CompletedTask, ReaderTask = Task.CompletedTask, WriterTask = Task.CompletedTask;
            /// <summary>
            /// Single slot: a newer capture replaces an unsent one instead of queuing behind it.
            /// </summary>
            public GameToRuntime Observation;
            public Task ShutdownTask;
            /// <summary>
            /// IncomingSequence is the last accepted runtime sequence and is echoed in heartbeats.
            /// OutgoingSequence numbers sent messages. Revision is one counter shared by
            /// observations and events.
            /// </summary>
            public ulong IncomingSequence, OutgoingSequence, LastCommandId, Revision, LastEventRevision;
            /// <summary>
            /// Stopwatch timestamps used for the handshake and peer timeouts, independent of the
            /// game's pump clock.
            /// </summary>
            public long StartedAt = Stopwatch.GetTimestamp(), LastReceivedAt = Stopwatch.GetTimestamp();
            /// <summary>
            /// NaN schedules fire on the first accepted pump. Negative infinity lets any finite
            /// first pump time pass the monotonic check.
            /// </summary>
            public double NextObservation = double.NaN, NextHeartbeat = double.NaN, LastPump = double.NegativeInfinity;
            public bool Accepted;
            /// <summary>
            /// 0 while live, set to 1 through Interlocked. Once nonzero the session is inactive and
            /// further enqueues are ignored.
            /// </summary>
            public int Ending;
            /// <summary>
            /// Guards OnDisconnected to at most one call per session, because Fail and a later
            /// StopCore can each queue the same session.
            /// </summary>
            public int DisconnectNotified;
        }

        /// <summary>
        /// LatestKey is non-null only for latest-delivery commands. It is used to remove the index
        /// entry when the command leaves the queue.
        /// </summary>
        private sealed class PendingCommand
        {
            public CommandEnvelope Command;
            public string LatestKey;
        }

        /// <summary>
        /// Managed thread id captured by the constructor. RequireGameThread compares against it.
        /// </summary>
        private readonly int gameThread;
        private readonly IActorGameAdapter adapter;
        private readonly Func<IActorTransport> transportFactory;
        private readonly ActorBridgeOptions options;
        private readonly ActorCapabilityRegistry registry;
        private readonly CapabilityManifest manifest;
        /// <summary>
        /// Guards current, lastSession, state, the error fields, disposed and the notification
        /// queue. Fail takes it before session.Gate, so code must not take them in the reverse
        /// order.
        /// </summary>
        private readonly object stateGate = new object();
        private readonly Queue<Session> disconnectNotifications = new Queue<Session>();
        /// <summary>
        /// lastSession survives a stop, so SessionId and Diagnostics keep reporting the most recent
        /// session.
        /// </summary>
        private Session current, lastSession;
        private ActorConnectionState state = ActorConnectionState.Disconnected;
        private string lastErrorCode = "", lastErrorMessage = "";
        private bool canRetry, disposed;

        public ActorConnectionState State { get { lock (stateGate) return state; } }
        public string LastErrorCode { get { lock (stateGate) return lastErrorCode; } }
        public string LastErrorMessage { get { lock (stateGate) return lastErrorMessage; } }
        public bool CanRetry { get { lock (stateGate) return canRetry; } }
        public string SessionId { get { lock (stateGate) return current != null ? current.Id : (lastSession != null ? lastSession.Id : ""); } }
        /// <summary>
        /// Takes the session reference under stateGate, then copies the counters under the session
        /// Gate so the pending counts match the queues at one instant. Returns an empty object if
        /// no session has ever started.
        /// </summary>
        public ActorBridgeDiagnostics Diagnostics
        {
            get
            {
                Session snapshot;
                lock (stateGate) snapshot = current ?? lastSession;
                if (snapshot == null) return new ActorBridgeDiagnostics();
                lock (snapshot.Gate)
                {
                    var copy = snapshot.Diagnostics.Copy();
                    copy.PendingCommands = snapshot.Commands.Count;
                    copy.PendingReliableMessages = snapshot.Reliable.Count;
                    copy.PendingObservations = snapshot.Observation != null ? 1 : 0;
                    return copy;
                }
            }
        }

        /// <summary>
        /// Must run on the game thread, because that thread becomes the only one allowed to start,
        /// pump and receive events. The adapter registers its capabilities once, and the manifest
        /// built from them is reused for every session.
        /// </summary>
        public ActorBridgeClient(IActorGameAdapter adapter, Func<IActorTransport> transportFactory,
            ActorBridgeOptions options = null)
        {
            this.adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            this.transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
            // The client keeps the result of ValidatedCopy rather than the caller's object.
            this.options = (options ?? new ActorBridgeOptions()).ValidatedCopy();
            gameThread = Thread.CurrentThread.ManagedThreadId;
            registry = new ActorCapabilityRegistry();
            adapter.Register(registry);
            manifest = registry.BuildManifest(adapter.Identity, adapter.SelfActorId);
            registry.EventPublished += OnEvent;
        }

        /// <summary>
        /// Game thread only. Throws while a session is live. A session that has failed but is still
        /// current has Ending set, so a new start is allowed and the old one is cleaned up in the
        /// background. Connection errors are reported through Fail and State, not thrown.
        /// </summary>
        public async Task StartAsync(BridgeEndpoint endpoint)
        {
            RequireGameThread();
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
            Session session;
            lock (stateGate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(ActorBridgeClient));
                session = current;
                if (session != null && Volatile.Read(ref session.Ending) == 0)
                    throw new InvalidOperationException("Bridge is already starting or connected.");
            }
            // Delivers any pending OnDisconnected for an earlier session before the new session is
            // announced as connecting.
            DrainDisconnectNotifications();
            // Not awaited. ShutdownAsync returns one shared cleanup task, so repeated calls are
            // harmless.
            if (session != null) _ = ShutdownAsync(session);

            session = new Session { Endpoint = endpoint };
            lock (stateGate)
            {
                current = lastSession = session;
                state = ActorConnectionState.Connecting;
                lastErrorCode = lastErrorMessage = "";
                canRetry = false;
            }
            try
            {
                // A null transport is treated as a retryable TransportUnavailable failure.
                session.Transport = transportFactory() ?? throw new ActorTransportException(
                    "TransportUnavailable", "Transport factory returned no transport.", true);
                session.ConnectTask = session.Transport.ConnectAsync(endpoint, session.Cancellation.Token);
                await session.ConnectTask.ConfigureAwait(false);
                // A stop or restart during the connect leaves this session inactive, so nothing is
                // queued for it.
                if (!IsActive(session)) return;

                // Hello and manifest are queued before the writer starts, and nothing else is
                // queued before acceptance, so they go out as sequences 1 and 2.
                EnqueueReliable(session, new GameToRuntime
                {
                    Hello = new GameHello
                    {
                        GameId = manifest.GameId, GameVersion = manifest.GameVersion,
                        SelfActorId = manifest.SelfActorId, ProtocolVersion = ActorProtocol.Version
                    }
                });
                EnqueueReliable(session, new GameToRuntime { Manifest = manifest.Clone() });
                session.WriterTask = WriterAsync(session);
                session.ReaderTask = ReaderAsync(session);
            }
            catch (OperationCanceledException) when (Volatile.Read(ref session.Ending) != 0) { }
            catch (ActorTransportException ex) { Fail(session, ex.Code, ex.Message, ex.Retryable); }
            catch (Exception)
            {
                Fail(session, "TransportUnavailable", "Could not connect to the local ACTOR Runtime.", true);
            }
        }

        /// <summary>
        /// Game thread only, with a finite, non-decreasing time in seconds. Exceptions from adapter
        /// dispatch or capture become a non-retryable GameAdapterFailed.
        /// </summary>
        public void Pump(double monotonicSeconds)
        {
            RequireGameThread();
            if (double.IsNaN(monotonicSeconds) || double.IsInfinity(monotonicSeconds))
                throw new ArgumentOutOfRangeException(nameof(monotonicSeconds));
            long pumpStarted = Stopwatch.GetTimestamp();
            DrainDisconnectNotifications();
            Session session;
            lock (stateGate) session = current;
            if (session == null || !IsActive(session)) return;
            // Equal times are allowed. Only a backward step throws.
            if (monotonicSeconds < session.LastPump)
                throw new ArgumentException("Pump time must be monotonic.", nameof(monotonicSeconds));
            try
            {
                session.LastPump = monotonicSeconds;
                long pumpNow = Stopwatch.GetTimestamp();
                bool accepted; long lastPeer;
                lock (session.Gate) { accepted = session.Accepted; lastPeer = session.LastReceivedAt; }
                // Before acceptance, the only work done is the handshake timeout check, measured
                // from session start.
                if (!accepted)
                {
                    if (Seconds(pumpNow - session.StartedAt) > options.HandshakeTimeoutSeconds)
                        Fail(session, "HandshakeTimedOut", "ACTOR Runtime did not complete the handshake.", true);
                    return;
                }
                // LastReceivedAt advances on every valid incoming message, including heartbeats,
                // so a quiet but live runtime keeps the session alive.
                if (Seconds(pumpNow - lastPeer) > options.PeerTimeoutSeconds)
                {
                    Fail(session, "PeerTimedOut", "ACTOR Runtime stopped responding.", true);
                    return;
                }

                // At most MaxCommandsPerPump dispatches per call. The rest wait for the next pump.
                // The loop also stops if a dispatch ends the session.
                for (int i = 0; i < options.MaxCommandsPerPump && IsActive(session); i++)
                {
                    PendingCommand item;
                    lock (session.Gate)
                    {
                        if (session.Commands.Count == 0) break;
                        item = session.Commands.First.Value;
                        session.Commands.RemoveFirst();
                        // The index entry is dropped as the node leaves, so a later latest-value
                        // command is not matched against an already dispatched one.
                        if (item.LatestKey != null) session.LatestCommands.Remove(item.LatestKey);
                    }
                    // Dispatch runs outside the Gate, so adapter code never holds the session
                    // lock. Its result is queued reliably.
                    var result = registry.DispatchCommand(item.Command, manifest.SelfActorId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    lock (session.Gate) session.Diagnostics.CommandsDispatched++;
                    EnqueueReliable(session, new GameToRuntime { CommandResult = result });
                }
                if (!IsActive(session)) return;

                if (double.IsNaN(session.NextObservation) || monotonicSeconds >= session.NextObservation)
                {
                    // The next capture is scheduled from the actual pump time, with no catch-up.
                    // At 10 Hz, a pump at 3.05 after a due time of 3.0 sets the next capture to
                    // 3.15.
                    session.NextObservation = monotonicSeconds + 1.0 / options.ObservationRateHz;
                    // The revision is reserved before capture, so an event published during the
                    // capture receives a higher one.
                    ulong revision; lock (session.Gate) revision = ++session.Revision;
                    var frame = registry.CaptureObservations(manifest.SelfActorId, manifest.SelfActorId, revision);
                    // The frame is checked against a fixed byte bound before it is stored.
                    // Exceeding it ends the session without retry.
                    if (frame.CalculateSize() > 1048448)
                    {
                        Fail(session, "MessageTooLarge", "Observation frame exceeds the message size limit.", false);
                        return;
                    }
                    lock (session.Gate)
                    {
                        session.Diagnostics.ObservationsCaptured++;
                        // A frame older than the latest event is discarded. For example, a frame
                        // with revision 7 is dropped after an event raised during capture took
                        // revision 8.
                        if (frame.Revision < session.LastEventRevision) session.Diagnostics.ObservationsCoalesced++;
                        else
                        {
                            // A still-unsent observation is replaced and counted as coalesced.
                            if (session.Observation != null) session.Diagnostics.ObservationsCoalesced++;
                            session.Observation = new GameToRuntime { Observation = frame };
                        }
                    }
                    // Off-thread writer observes this signal and sends the coalesced observation.
                    WakeWriter(session);
                }
                // The heartbeat carries the last accepted incoming sequence as an acknowledgement.
                // It is scheduled from the actual pump time, like observations.
                if (double.IsNaN(session.NextHeartbeat) || monotonicSeconds >= session.NextHeartbeat)
                {
                    session.NextHeartbeat = monotonicSeconds + options.HeartbeatIntervalSeconds;
                    ulong ack; lock (session.Gate) ack = session.IncomingSequence;
                    EnqueueReliable(session, new GameToRuntime
                    {
                        Heartbeat = new Heartbeat { LastReceivedSequence = ack }
                    });
                }
            }
            catch (Exception)
            {
                Fail(session, "GameAdapterFailed", "Game adapter failed while capturing/dispatching ACTOR data.", false);
            }
            finally
            {
                // Returns inside try still pass through here, so pump timing is recorded on every
                // exit and failures raised during the pump are delivered to the adapter before
                // Pump returns.
                double elapsed = Seconds(Stopwatch.GetTimestamp() - pumpStarted) * 1000.0;
                lock (session.Gate)
                {
                    session.Diagnostics.LastPumpMilliseconds = elapsed;
                    session.Diagnostics.MaxPumpMilliseconds = Math.Max(session.Diagnostics.MaxPumpMilliseconds, elapsed);
                }
                DrainDisconnectNotifications();
            }
        }

        /// <summary>
        /// Raised by the registry on the game thread. Events before acceptance are dropped. The
        /// stamped copy, not the published envelope, gets the next revision. Any unsent observation
        /// is discarded because the event supersedes it.
        /// </summary>
        private void OnEvent(GameEventEnvelope envelope)
        {
            RequireGameThread();
            Session session; lock (stateGate) session = current;
            if (session == null || !IsActive(session)) return;
            lock (session.Gate)
            {
                if (!session.Accepted) return;
                envelope = envelope.Clone();
                // Preserve ordering; a future event supersedes every older capture.
                envelope.Revision = ++session.Revision;
                session.LastEventRevision = envelope.Revision;
                if (session.Observation != null) { session.Observation = null; session.Diagnostics.ObservationsCoalesced++; }
            }
            EnqueueReliable(session, new GameToRuntime { Event = envelope });
        }

        /// <summary>
        /// Single consumer of the outgoing queues. The session id and sequence are assigned under
        /// the Gate at dequeue time, so sequence order equals send order. Reliable messages go
        /// before the observation slot, and counters update only after a successful send.
        /// </summary>
        private async Task WriterAsync(Session session)
        {
            try
            {
                while (IsActive(session))
                {
                    GameToRuntime msg = null;
                    lock (session.Gate)
                    {
                        if (session.Reliable.Count > 0) msg = session.Reliable.Dequeue();
                        else if (session.Observation != null) { msg = session.Observation; session.Observation = null; }
                        if (msg != null) { msg.SessionId = session.Id; msg.Sequence = ++session.OutgoingSequence; }
                    }
                    if (msg == null)
                    {
                        // This wait ends on a wake or on session cancellation. Cancellation during
                        // an intentional end is swallowed below.
                        await session.WriteSignal.WaitAsync(session.Cancellation.Token).ConfigureAwait(false);
                        continue;
                    }
                    int size = msg.CalculateSize();
                    if (size > ActorProtocol.MaxMessageBytes)
                    {
                        Fail(session, "MessageTooLarge", "Outgoing message exceeds the message size limit.", false);
                        return;
                    }
                    await session.Transport.SendAsync(msg, session.Cancellation.Token).ConfigureAwait(false);
                    lock (session.Gate)
                    {
                        session.Diagnostics.MessagesSent++; session.Diagnostics.BytesSent += size;
                        if (msg.Observation != null) session.Diagnostics.ObservationsSent++;
                        if (msg.CommandResult != null) session.Diagnostics.CommandResultsSent++;
                    }
                }
            }
            catch (OperationCanceledException) when (Volatile.Read(ref session.Ending) != 0) { }
            catch (ActorTransportException ex) { Fail(session, ex.Code, ex.Message, ex.Retryable); }
            catch (Exception) { Fail(session, "TransportWriteFailed", "ACTOR Runtime stream could not be written.", true); }
        }

        /// <summary>
        /// For each message: null means the runtime closed the stream, size is bounded, the session
        /// id must match and the sequence must strictly increase. Gaps are allowed: after 5, both 6
        /// and 9 are accepted, while 5 fails.
        /// </summary>
        private async Task ReaderAsync(Session session)
        {
            try
            {
                while (IsActive(session))
                {
                    var msg = await session.Transport.ReceiveAsync(session.Cancellation.Token).ConfigureAwait(false);
                    if (!IsActive(session)) break;
                    if (msg == null) { Fail(session, "TransportClosed", "ACTOR Runtime closed its stream.", true); break; }
                    int size = msg.CalculateSize();
                    if (size > ActorProtocol.MaxMessageBytes)
                    { Fail(session, "MessageTooLarge", "Incoming message exceeds the message size limit.", false); break; }
                    if (msg.SessionId != session.Id || msg.Sequence == 0 || msg.Sequence <= session.IncomingSequence)
                    { Fail(session, "InvalidStreamOrder", "Runtime session/sequence is invalid.", false); break; }
                    lock (session.Gate)
                    {
                        session.IncomingSequence = msg.Sequence;
                        session.LastReceivedAt = Stopwatch.GetTimestamp();
                        session.Diagnostics.MessagesReceived++;
                        session.Diagnostics.BytesReceived += size;
                    }
                    switch (msg.BodyCase)
                    {
                        // Accepted once only. The runtime must accept, and its major and minor
                        // versions must equal the client's exactly.
                        case RuntimeToGame.BodyOneofCase.Hello:
                            if (session.Accepted || !msg.Hello.Accepted || msg.Hello.ProtocolVersion == null ||
                                msg.Hello.ProtocolVersion.Major != ActorProtocol.Major ||
                                msg.Hello.ProtocolVersion.Minor != ActorProtocol.Minor)
                            { Fail(session, "HandshakeRejected", "ACTOR Runtime rejected or repeated the protocol handshake.", false); return; }
                            lock (session.Gate) session.Accepted = true;
                            // Reports Connected only if this session is still current and live, so
                            // a late handshake cannot overwrite a newer state.
                            lock (stateGate) if (current == session && IsActive(session)) state = ActorConnectionState.Connected;
                            break;
                        case RuntimeToGame.BodyOneofCase.Command:
                            // A command before acceptance ends the session, so Pump never
                            // dispatches commands for an unaccepted session.
                            if (!session.Accepted) { Fail(session, "UnexpectedMessage", "Command arrived before handshake acceptance.", false); return; }
                            EnqueueCommand(session, msg.Command);
                            break;
                        case RuntimeToGame.BodyOneofCase.Error:
                            // Runtime errors are not retryable. A runtime disconnect is retryable
                            // and passes its reason through as the message.
                            Fail(session, msg.Error.Code, msg.Error.Message, false); return;
                        case RuntimeToGame.BodyOneofCase.Disconnect:
                            Fail(session, "RuntimeDisconnected", msg.Disconnect.Reason, true); return;
                        // Needs no handling beyond the LastReceivedAt refresh above.
                        case RuntimeToGame.BodyOneofCase.Heartbeat:
                            break;
                        default:
                            Fail(session, "UnexpectedMessage", "Runtime message has no recognized body.", false); return;
                    }
                }
            }
            catch (OperationCanceledException) when (Volatile.Read(ref session.Ending) != 0) { }
            catch (ActorTransportException ex) { Fail(session, ex.Code, ex.Message, ex.Retryable); }
            catch (Exception) { Fail(session, "TransportReadFailed", "ACTOR Runtime stream could not be read.", true); }
        }

        /// <summary>
        /// Runs on the reader thread. CommandId 0 skips the ordering check and does not advance
        /// LastCommandId. With a last id of 4, id 4 gets a CommandOutOfOrder result, 0 is queued,
        /// and 7 is queued and becomes the last id.
        /// </summary>
        private void EnqueueCommand(Session session, CommandEnvelope command)
        {
            if (command.CommandId != 0 && command.CommandId <= session.LastCommandId)
            { EnqueueReliable(session, Rejected(command.CommandId, "CommandOutOfOrder", "Command ID must increase within its session.")); return; }
            if (command.CommandId != 0) session.LastCommandId = command.CommandId;
            string latestKey = null;
            // Only commands for the self actor whose capability is a latest-delivery command are
            // keyed for replacement.
            if (command.TargetActorId == manifest.SelfActorId &&
                registry.TryGetCapability(command.CapabilityId, out var capability) &&
                capability.Kind == CapabilityKind.Command && capability.CommandDelivery == CommandDelivery.Latest)
                latestKey = command.CapabilityId;
            CommandEnvelope supersededCommand = null;
            bool overflow;
            lock (session.Gate)
            {
                if (Volatile.Read(ref session.Ending) != 0) return;
                session.Diagnostics.CommandsReceived++;
                // The older pending command is removed, and after the lock is released it is
                // answered with a CommandSuperseded rejection.
                if (latestKey != null && session.LatestCommands.TryGetValue(latestKey, out var existing))
                {
                    supersededCommand = existing.Value.Command;
                    session.Commands.Remove(existing);
                    session.LatestCommands.Remove(latestKey);
                    session.Diagnostics.CommandsSuperseded++;
                }
                // Capacity is checked after the replacement, so replacing a command never counts
                // as growth. A full queue ends the session instead of dropping the command.
                overflow = session.Commands.Count >= options.QueueCapacity;
                if (!overflow)
                {
                    var added = session.Commands.AddLast(new PendingCommand { Command = command.Clone(), LatestKey = latestKey });
                    if (latestKey != null) session.LatestCommands.Add(latestKey, added);
                }
            }
            if (supersededCommand != null) EnqueueReliable(session,
                Rejected(supersededCommand.CommandId, "CommandSuperseded", "Newer latest-value command replaced this pending command."));
            if (overflow) Fail(session, "BufferOverflow", "Runtime command buffer is full.", false);
        }

        /// <summary>
        /// Builds a rejected result whose error repeats the command id.
        /// </summary>
        private static GameToRuntime Rejected(ulong id, string code, string message)
        {
            return new GameToRuntime
            {
                CommandResult = new CommandResult
                {
                    CommandId = id,
                    Status = CommandStatus.Rejected,
                    Error = new ProtocolError { Code = code, Message = message, CommandId = id }
                }
            };
        }

        /// <summary>
        /// Silently ignored once the session is ending. Reaching QueueCapacity ends the session
        /// without retry. Otherwise the writer is woken after the lock is released.
        /// </summary>
        private void EnqueueReliable(Session session, GameToRuntime message)
        {
            bool overflow;
            lock (session.Gate)
            {
                if (Volatile.Read(ref session.Ending) != 0) return;
                overflow = session.Reliable.Count >= options.QueueCapacity;
                if (!overflow) session.Reliable.Enqueue(message);
            }
            if (overflow) { Fail(session, "BufferOverflow", "Reliable ACTOR message buffer is full.", false); return; }
            WakeWriter(session);
        }

        /// <summary>
        /// A full semaphore means a wake is already pending, and a disposed one means cleanup has
        /// finished. Both are ignored.
        /// </summary>
        private static void WakeWriter(Session session)
        {
            try { session.WriteSignal.Release(); }
            catch (SemaphoreFullException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Live means not ending, still the current session, and the client not disposed.
        /// </summary>
        private bool IsActive(Session session)
        {
            if (Volatile.Read(ref session.Ending) != 0) return false;
            lock (stateGate) return ReferenceEquals(current, session) && !disposed;
        }

        /// <summary>
        /// Only the first failure of the current session takes effect, enforced by the
        /// compare-exchange on Ending. It clears the queues, records Error with a default code of
        /// ProtocolError, removes the endpoint token from the message and queues one notification.
        /// EndSession is then called without queuing another.
        /// </summary>
        private void Fail(Session session, string code, string message, bool retryable)
        {
            lock (stateGate)
            {
                if (!ReferenceEquals(current, session) || Interlocked.CompareExchange(ref session.Ending, 1, 0) != 0) return;
                lock (session.Gate)
                {
                    session.Commands.Clear(); session.LatestCommands.Clear();
                    session.Reliable.Clear(); session.Observation = null;
                }
                state = ActorConnectionState.Error;
                lastErrorCode = string.IsNullOrEmpty(code) ? "ProtocolError" : code;
                lastErrorMessage = (message ?? "").Replace(session.Endpoint.Token, "[redacted]");
                canRetry = retryable;
                disconnectNotifications.Enqueue(session);
            }
            EndSession(session, notify: false);
        }

        /// <summary>
        /// StopAsync returns the shared cleanup task. Abort starts the same cleanup without waiting
        /// for it.
        /// </summary>
        public Task StopAsync()
        {
            var session = StopCore();
            return session != null ? ShutdownAsync(session) : Task.CompletedTask;
        }

        public void Abort()
        {
            var session = StopCore();
            if (session != null) _ = ShutdownAsync(session);
        }

        /// <summary>
        /// Detaches the current session, resets the state to Disconnected with no error, and ends
        /// the session with a notification. That notification is delivered now only on the game
        /// thread; otherwise it waits for the next drain.
        /// </summary>
        private Session StopCore()
        {
            Session session;
            lock (stateGate)
            {
                session = current; current = null; state = ActorConnectionState.Disconnected;
                lastErrorCode = lastErrorMessage = ""; canRetry = false;
                if (session != null) Interlocked.Exchange(ref session.Ending, 1);
            }
            if (session != null) EndSession(session);
            if (Thread.CurrentThread.ManagedThreadId == gameThread) DrainDisconnectNotifications();
            return session;
        }

        /// <summary>
        /// Cancellation and transport abort make the workers exit. Exceptions from either are
        /// ignored so teardown continues. The queues are cleared so nothing further is sent or
        /// dispatched.
        /// </summary>
        private void EndSession(Session session, bool notify = true)
        {
            try { session.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
            try { session.Transport?.Abort(); } catch (Exception) { }
            lock (session.Gate)
            {
                session.Commands.Clear(); session.LatestCommands.Clear();
                session.Reliable.Clear(); session.Observation = null;
            }
            if (notify) lock (stateGate) disconnectNotifications.Enqueue(session);
            if (Thread.CurrentThread.ManagedThreadId == gameThread) DrainDisconnectNotifications();
            _ = ShutdownAsync(session);
        }

        /// <summary>
        /// Game thread only. Each session is dequeued under stateGate, but the adapter is called
        /// outside the lock. Exceptions from the adapter are swallowed so the remaining
        /// notifications still run.
        /// </summary>
        private void DrainDisconnectNotifications()
        {
            RequireGameThread();
            while (true)
            {
                Session session;
                lock (stateGate)
                {
                    if (disconnectNotifications.Count == 0) break;
                    session = disconnectNotifications.Dequeue();
                }
                if (Interlocked.Exchange(ref session.DisconnectNotified, 1) == 0)
                {
                    try { adapter.OnDisconnected(); }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Creates CleanupAsync once per session under its Gate. Every caller shares that task.
        /// </summary>
        private Task ShutdownAsync(Session session)
        {
            lock (session.Gate)
                return session.ShutdownTask ?? (session.ShutdownTask = CleanupAsync(session));
        }

        /// <summary>
        /// Gives disconnect and the worker tasks 500 ms. If they finish, their exceptions are
        /// observed and ignored. Otherwise a continuation reads any later fault so it stays
        /// observed. The transport, cancellation source and signal are disposed in either case.
        /// </summary>
        private static async Task CleanupAsync(Session session)
        {
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)))
                {
                    Task disconnect;
                    try { disconnect = session.Transport?.DisconnectAsync(timeout.Token) ?? Task.CompletedTask; }
                    catch (Exception) { disconnect = Task.CompletedTask; }
                    var workers = Task.WhenAll(session.ConnectTask, session.ReaderTask, session.WriterTask, disconnect);
                    if (await Task.WhenAny(workers, Task.Delay(500)).ConfigureAwait(false) == workers)
                    {
                        try { await workers.ConfigureAwait(false); }
                        catch (Exception) { }
                    }
                    else workers.ContinueWith(task => { var ignored = task.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            finally
            {
                // Exit is bounded even when the non-cooperative concrete provider ignores cancellation.
                try { session.Transport?.Dispose(); } catch (Exception) { }
                session.Cancellation.Dispose();
                session.WriteSignal.Dispose();
            }
        }

        /// <summary>
        /// Idempotent. Unsubscribes from events, stops the session and blocks the caller up to 500
        /// ms for cleanup, ignoring its errors.
        /// </summary>
        public void Dispose()
        {
            lock (stateGate) { if (disposed) return; disposed = true; }
            registry.EventPublished -= OnEvent;
            var session = StopCore();
            if (session != null) { try { ShutdownAsync(session).Wait(500); } catch (Exception) { } }
        }

        private void RequireGameThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != gameThread)
                throw new InvalidOperationException("ActorBridgeClient must be pumped/started on its creating game thread.");
        }

        /// <summary>
        /// Converts Stopwatch ticks to seconds. For example, 2 × Frequency ticks gives 2.0.
        /// </summary>
        private static double Seconds(long ticks) { return (double)ticks / Stopwatch.Frequency; }
    }
}
