/*
 * Runs one persistent controller per process. It reads command-line options, can auto-join a lobby
 * room, and attaches to the locally owned NetworkCharacter. In Runtime mode it also hands that
 * character's AgentInputSource to a QuabeTraGameAdapter and an ActorBridgeClient. Update polls for
 * the local character, starts the bridge once authoritative state exists, pumps it, schedules
 * reconnects after errors, and periodically writes a JSON report. The controller and the adapter
 * share one AgentInputSource, which keeps only the latest movement until a short expiry.
 */
using System;
using System.Collections.Generic;
using Actor.Networking;
using Actor.Protocol.Standard.V1;
using Actor.Sdk;
using Actor.Transport.Grpc;
using QuabeTra.ActorProtocol.V1;
using UnityEngine;

namespace Actor.GameAdapter
{
    /// <summary>
    /// Human uses the character's keyboard source; Runtime is chosen only by passing
    /// "--control-mode actor".
    /// </summary>
    public enum ActorControlMode { Human, Runtime }

    /// <summary>
    /// The negative order makes Unity run this component's Update before components left at the
    /// default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-80)]
    public sealed class ActorControlController : MonoBehaviour
    {
        /// <summary>
        /// Runs once after the first scene loads. It skips observer processes and any scene that
        /// already has a controller, and DontDestroyOnLoad keeps the controller alive across scene
        /// changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--broadcast-observer") >= 0)
                return;
            if (FindAnyObjectByType<ActorControlController>() != null) return;
            var host = new GameObject("ACTOR Client Control");
            DontDestroyOnLoad(host); host.AddComponent<ActorControlController>();
        }

        /// <summary>
        /// The local, owned character currently being driven; null while none is attached.
        /// </summary>
        private NetworkCharacter owner;
        private Characters.PlayerInputSource keyboard;
        private AgentInputSource agent;
        private QuabeTraGameAdapter adapter;
        private ActorBridgeClient bridge;
        /// <summary>
        /// Taken from the bridge whenever it reports Connected, so the report can keep the last
        /// good counts while the bridge is reconnecting.
        /// </summary>
        private ActorBridgeDiagnostics lastAcceptedDiagnostics;
        private string lastAcceptedSessionId = "";
        private ActorControlMode mode = ActorControlMode.Human;
        private BridgeEndpoint endpoint;
        /// <summary>
        /// Once set, it blocks BeginBridge. Nothing in this class clears it, so the bridge stays
        /// off for the rest of the run.
        /// </summary>
        private string configurationError;
        private string reportPath;
        /// <summary>
        /// Seconds one movement command may drive the character, clamped to 0.05–2 in Awake and
        /// again in AgentInputSource.
        /// </summary>
        private float commandTimeout = 0.25f;
        private double observationRate = 15;
        /// <summary>
        /// All three are realtimeSinceStartup seconds: the next retry time, the next report write,
        /// and the start time used for elapsed time and mean FPS.
        /// </summary>
        private double reconnectAt, nextReport, startedAt;
        /// <summary>
        /// Exponent for the reconnect backoff; reset to 0 on Connected and on a mode change.
        /// </summary>
        private int reconnectAttempt;
        private bool retryScheduled;
        private bool shuttingDown;
        /// <summary>
        /// Counts Update calls, so meanFps in the report is frames divided by elapsed seconds.
        /// </summary>
        private long frames;
        private long heapStart;
        /// <summary>
        /// Both lists stop growing at 32 entries, which keeps the report size bounded.
        /// </summary>
        private readonly List<string> errors = new List<string>();
        private readonly List<string> warnings = new List<string>();

        public bool HasControlledCharacter => owner != null && owner.IsSpawned && owner.IsOwner;
        public ActorControlMode Mode => mode;

        private void Awake()
        {
            // Headless runs otherwise have no vsync limit, so the frame rate is capped at 60.
            if (Application.isBatchMode) Application.targetFrameRate = 60;
            // Any other value, or a missing flag, leaves Human mode.
            mode = string.Equals(Argument("--control-mode"), "actor", StringComparison.OrdinalIgnoreCase)
                ? ActorControlMode.Runtime : ActorControlMode.Human;
            // The else belongs to the inner if. An unparseable value silently keeps 0.25; only a
            // parsed non-finite value such as "NaN" sets an error. For example, "5" becomes 2.
            if (float.TryParse(Argument("--actor-command-timeout"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var timeout))
                if (float.IsFinite(timeout)) commandTimeout = Mathf.Clamp(timeout, 0.05f, 2f);
                else configurationError = "Movement timeout must be finite.";
            // Same pattern as the timeout. "0.5" becomes 1 Hz, "120" becomes 60 Hz, and a parse
            // failure keeps 15.
            if (double.TryParse(Argument("--actor-observation-rate"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var observationHz))
                if (!double.IsNaN(observationHz) && !double.IsInfinity(observationHz))
                    observationRate = Math.Clamp(observationHz, 1, 60);
                else configurationError = "Observation rate must be finite.";
            string token = Environment.GetEnvironmentVariable("ACTOR_BRIDGE_TOKEN");
            // If BeginBridge rejects the address or token, endpoint stays null and the error
            // message replaces the bridge start. The default target is a loopback address on port
            // 50051.
            try { endpoint = new BridgeEndpoint(Argument("--actor-endpoint", "http://127.0.0.1:50051"), token); }
            catch (ArgumentException) { configurationError = "Start the local Runtime launcher to configure a loopback endpoint and session token."; }
            catch (UriFormatException) { configurationError = "The ACTOR Runtime endpoint is not a valid loopback HTTP address."; }
            reportPath = Argument("--actor-report");
            // Log capture only matters for the report, so it is hooked only when a report path was
            // given; Shutdown unhooks it.
            if (reportPath != null) Application.logMessageReceived += OnLog;
            startedAt = Time.realtimeSinceStartupAsDouble;
            heapStart = GC.GetTotalMemory(false);
            // This event attaches as soon as the local owner spawns; Update's polling also covers
            // a character that spawned before the subscription.
            NetworkCharacter.LocalOwnerSpawned += Attach;
            StartCoroutine(AutoJoin());
        }

        /// <summary>
        /// Needs "--auto-room" and no "--probe-role". It tries for at most 90 seconds, checking
        /// every 0.25 s, and stops as soon as the MatchSession is connected.
        /// </summary>
        private System.Collections.IEnumerator AutoJoin()
        {
            string code = Argument("--auto-room");
            if (code == null || Argument("--probe-role") != null) yield break;
            double deadline = Time.realtimeSinceStartupAsDouble + 90;
            yield return new WaitForSecondsRealtime(0.5f);
            int attempts = 0;
            double nextAttempt = 0;
            while (!shuttingDown && Time.realtimeSinceStartupAsDouble < deadline)
            {
                var session = FindAnyObjectByType<Networking.MatchSession>();
                if (session != null && session.IsConnected) yield break;
                var menu = FindAnyObjectByType<Lobby.LobbyMenuController>();
                var view = FindAnyObjectByType<Lobby.LobbyMenuView>();
                // A join is only issued when the lobby UI exists, is idle, the session is present
                // but disconnected, and the backoff time has passed.
                if (menu != null && view != null && !view.Busy && session != null && !session.IsConnected
                    && Time.realtimeSinceStartupAsDouble >= nextAttempt)
                {
                    // At most 8 joins are made; the loop ends when a ninth would be due.
                    if (attempts >= 8) yield break;
                    view.PlayerName = Argument("--player-name", mode == ActorControlMode.Runtime ? "Agent Pilot" : "Human Player");
                    view.DirectRoomCode = code;
                    attempts++;
                    // The backoff doubles from 2.5 s and is capped at 20 s. After attempts 1 to 5
                    // the waits are 2.5, 5, 10, 20 and 20 seconds.
                    nextAttempt = Time.realtimeSinceStartupAsDouble + Math.Min(20, 2.5 * Math.Pow(2, attempts - 1));
                    menu.JoinRoom(code);
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }

        private void Update()
        {
            if (shuttingDown) return;
            frames++;
            // When the character is gone or despawned, any bridge is torn down. The
            // NetworkManager's local player object is then polled, and only an owned character is
            // attached.
            if (owner == null || !owner.IsSpawned)
            {
                if (bridge != null || adapter != null) Detach();
                var manager = Unity.Netcode.NetworkManager.Singleton;
                var localObject = manager != null && manager.IsConnectedClient ? manager.SpawnManager.GetLocalPlayerObject() : null;
                var character = localObject != null ? localObject.GetComponent<NetworkCharacter>() : null;
                if (character != null && character.IsOwner) Attach(character);
            }
            if (owner != null && owner.IsSpawned && mode == ActorControlMode.Runtime)
            {
                // The bridge is created once per attachment, and only after the character has an
                // authoritative snapshot and a non-empty actor id.
                if (bridge == null && endpoint != null && configurationError == null && owner.HasAuthoritativeSnapshot
                    && !string.IsNullOrEmpty(owner.AuthoritativeActorId))
                {
                    // In social matches the own social state must be present; otherwise the
                    // investigation component's own state must be present. A missing component
                    // counts as not ready.
                    bool socialReady = SocialVisibilitySystem.IsSocial(owner.NetworkManager)
                        ? owner.GetComponent<NetworkSocialMatch>() is { HasOwnState: true }
                        : owner.GetComponent<NetworkInvestigation>() is { HasOwnState: true };
                    if (socialReady) BeginBridge();
                }
                bridge?.Pump(Time.realtimeSinceStartupAsDouble);
                // On error the agent's movement is cleared first, so the character stops rather
                // than coasting on its last command.
                if (bridge != null && bridge.State == ActorConnectionState.Error)
                {
                    agent.Clear();
                    if (bridge.CanRetry && !retryScheduled && !SocialEnded)
                    {
                        retryScheduled = true;
                        // The delay is 1 << min(attempt, 2) seconds: 1, 2, 4, then 4 for every
                        // later attempt. No retry is scheduled after a social game is over or when
                        // the bridge reports it cannot retry.
                        reconnectAt = Time.realtimeSinceStartupAsDouble + Math.Min(5, 1 << Math.Min(reconnectAttempt++, 2));
                    }
                    if (retryScheduled && Time.realtimeSinceStartupAsDouble >= reconnectAt)
                    {
                        retryScheduled = false;
                        // The same bridge object is aborted and restarted rather than rebuilt; the
                        // adapter stays attached.
                        bridge.Abort();
                        bridge.StartAsync(endpoint);
                    }
                }
                else if (bridge?.State == ActorConnectionState.Connected)
                {
                    // A live connection resets the backoff and records the session and diagnostics
                    // that SaveReport falls back on.
                    reconnectAttempt = 0;
                    retryScheduled = false;
                    lastAcceptedSessionId = bridge.SessionId;
                    lastAcceptedDiagnostics = bridge.Diagnostics;
                }
            }
            if (reportPath != null && Time.realtimeSinceStartupAsDouble >= nextReport)
            {
                // The report is rewritten at most every 0.5 s of real time.
                nextReport = Time.realtimeSinceStartupAsDouble + 0.5;
                SaveReport();
            }
        }

        /// <summary>
        /// Repeat events for the same character are ignored. Switching to a different character
        /// detaches the old one first, which also closes its bridge. The accepted-session snapshot
        /// is cleared so the report does not mix two characters' counts.
        /// </summary>
        private void Attach(NetworkCharacter character)
        {
            if (shuttingDown || owner == character) return;
            if (owner != null) Detach();
            lastAcceptedSessionId = "";
            lastAcceptedDiagnostics = null;
            owner = character;
            keyboard = owner.GetComponent<Characters.PlayerInputSource>();
            // The agent source is added on demand, so every attached character has one whichever
            // mode is active.
            agent = owner.GetComponent<AgentInputSource>() ?? owner.gameObject.AddComponent<AgentInputSource>();
            agent.ConfigureTimeout(commandTimeout);
            // Passing false leaves the character's current input source untouched in Human mode;
            // only Runtime forces the agent source in.
            ApplyInputMode(false);
        }

        /// <summary>
        /// Enables exactly one of the two sources and clears any pending agent movement so no stale
        /// command survives a switch.
        /// </summary>
        private void ApplyInputMode(bool forceHumanSource = true)
        {
            if (owner == null) return;
            agent.Clear();
            keyboard.enabled = mode == ActorControlMode.Human;
            agent.enabled = mode == ActorControlMode.Runtime;
            if (mode == ActorControlMode.Runtime) owner.SetLocalInputSource(agent);
            else if (forceHumanSource) owner.SetLocalInputSource(keyboard);
        }

        /// <summary>
        /// The bridge is always closed on a change. Switching to Runtime lets Update start a fresh
        /// bridge once readiness holds again; switching to Human keeps it closed.
        /// </summary>
        public void SetMode(ActorControlMode next)
        {
            if (mode == next) return;
            CloseBridge();
            mode = next;
            reconnectAttempt = 0;
            retryScheduled = false;
            ApplyInputMode();
        }

        private void BeginBridge()
        {
            try
            {
                // The lambda is evaluated later by the adapter, so it reflects the current mode
                // and spawn state rather than the state at creation.
                adapter = new QuabeTraGameAdapter(owner, agent, Application.version,
                    () => mode == ActorControlMode.Runtime && owner != null && owner.IsSpawned);
                bridge = new ActorBridgeClient(adapter, () => new GrpcActorTransport(),
                    new ActorBridgeOptions { ObservationRateHz = observationRate });
                bridge.StartAsync(endpoint);
            }
            catch (Exception exception) { CloseBridge(); configurationError = $"Could not initialise the ACTOR bridge ({exception.GetType().Name})."; }
        }

        /// <summary>
        /// The bridge is aborted before it is disposed, and both references are nulled so Update
        /// can build new ones later.
        /// </summary>
        private void CloseBridge()
        {
            bridge?.Abort();
            bridge?.Dispose();
            bridge = null;
            adapter?.Dispose();
            adapter = null;
            if (agent != null) agent.Clear();
        }

        /// <summary>
        /// Clears the character references and any pending retry so a later Attach starts clean.
        /// </summary>
        private void Detach()
        {
            CloseBridge();
            owner = null;
            keyboard = null;
            agent = null;
            retryScheduled = false;
        }

        /// <summary>
        /// True only in a social match whose public phase is GameOver; it suppresses reconnects and
        /// changes the display text.
        /// </summary>
        private bool SocialEnded => owner != null && SocialVisibilitySystem.IsSocial(owner.NetworkManager) && owner.GetComponent<NetworkSocialMatch>().State.Phase == SocialPhase.GameOver;

        /// <summary>
        /// Checked in order: a finished match (Runtime only), Keyboard, a configuration error, then
        /// the bridge state. "Connecting" shows while no bridge exists yet.
        /// </summary>
        public string DisplayState => SocialEnded && mode == ActorControlMode.Runtime ? "Match ended" :
            mode == ActorControlMode.Human ? "Keyboard" :
            configurationError != null ? "Connection unavailable" : bridge?.State.ToString() ?? "Connecting";
        /// <summary>
        /// A finished match takes priority here in either mode. In Runtime the configuration error
        /// wins over the bridge's last error message.
        /// </summary>
        public string DisplayDetail => SocialEnded ? "Authoritative result received." :
            mode == ActorControlMode.Human ? "WASD / arrow keys" : configurationError ?? bridge?.LastErrorMessage ?? "";

        private void OnLog(string message, string stack, LogType type)
        {
            // Exceptions, errors and asserts all go to the errors list.
            if (type is LogType.Exception or LogType.Error or LogType.Assert) { if (errors.Count < 32) errors.Add(message); }
            if (type == LogType.Warning && warnings.Count < 32) warnings.Add(message);
        }

        /// <summary>
        /// Serializable with public fields, because JsonUtility only writes those. Each field
        /// mirrors one value read in SaveReport.
        /// </summary>
        [Serializable]
        private sealed class Report
        {
            public string mode, state, actorId, roomId, sessionId, lastAcceptedSessionId, errorCode, error, lobbyStatus;
            public string[] errors, warnings;
            public bool keyboardEnabled;
            public Vector2 position, velocity;
            public long observations, messagesSent, messagesReceived, commands, bytesSent, bytesReceived;
            public double meanFps, maxPumpMs, elapsedSeconds;
            public long managedHeapStart, managedHeapCurrent;
            public ulong stationSignals, lastSignalRevision;
            public string lastSignalId, lastSignalKind, lastSignalSourceActorId;
            public long commReceivedCount, receiptsServerAcceptedCount, receiptsClientReceivedCount, receiptsRejectedCount, diagnosticResultsCount;
            public string lastMessageId, lastMessageSenderActorId, lastMessageTaskId;
            public string calibrationTaskId, calibrationStatus, publicCalibrationStatus;
            public ulong calibrationRevision;
            public bool ownCalibrationAssignment;
            public double meanMessageLatencyMs;
            public string crewRole, incidentId, incidentStatus, coolingStatus;
            public bool investigationReportValidated, ownDiagnosticPresent, ownSecurityPresent;
            public string gameMode, socialMatchId, socialPhase, socialLife, socialWinningSide, socialWinReason, ownLastSocialAction;
            public ulong socialPhaseRevision, socialPublicRevision, socialOwnRevision;
            public bool socialAssigned, socialSummaryPresent;
            public int visibleActorCount, visibleBodyCount;
            public ulong visibilityGrants, visibilityRevocations, visibilityPolicyFailures;
            public long diagnosticEvidenceCount, securityEvidenceCount, repairCompletedCount;
            public long reportsValidatedCount, reportsRejectedCount, incidentsStartedCount;
        }

        private void SaveReport()
        {
            // The live diagnostics are used only when the bridge's session matches the last one
            // seen Connected. Otherwise the stored snapshot is reported, so a reconnecting bridge
            // does not reset the counts to its new session's.
            var bridgeDiagnostics = bridge != null && bridge.SessionId == lastAcceptedSessionId
                ? bridge.Diagnostics : lastAcceptedDiagnostics;
            var signals = Actor.World.SignalConsole.Current;
            var cooperation = owner != null ? owner.GetComponent<NetworkCooperation>() : null;
            var investigation = owner != null ? owner.GetComponent<NetworkInvestigation>() : null;
            var privateView = investigation?.CaptureOwnView();
            var social = owner != null ? owner.GetComponent<NetworkSocialMatch>() : null;
            bool isSocial = SocialVisibilitySystem.IsSocial(Unity.Netcode.NetworkManager.Singleton);
            var visibleWorld = social?.CaptureWorld();
            var visibility = Unity.Netcode.NetworkManager.Singleton != null
                ? Unity.Netcode.NetworkManager.Singleton.GetComponent<SocialVisibilitySystem>() : null;
            var latestSignal = signals != null ? signals.LastReceivedSignal : null;
            double elapsed = Time.realtimeSinceStartupAsDouble - startedAt;
            // Outside social mode the social fields are empty or zero. The winning side and own
            // revision are filled only at GameOver. Before GameOver a non-empty last action is
            // reported only as "private_action".
            var report = new Report
            {
                gameMode = isSocial ? "SocialDeduction" : "Sandbox",
                socialMatchId = isSocial ? social?.State.MatchId : "",
                socialPhase = isSocial ? social?.State.Phase.ToString() : "",
                socialLife = isSocial ? social?.Own.Life.ToString() : "",
                socialAssigned = isSocial && social != null && social.Own.Assigned,
                socialPhaseRevision = isSocial ? (social?.State.PhaseRevision ?? 0) : 0,
                socialPublicRevision = isSocial ? (social?.State.ServerRevision ?? 0) : 0,
                socialOwnRevision = isSocial && social?.State.Phase == SocialPhase.GameOver
                    ? (social?.Own.ServerRevision ?? 0) : 0,
                socialWinningSide = isSocial && social?.State.Phase == SocialPhase.GameOver
                    ? social.State.WinningSide.ToString() : "",
                socialWinReason = isSocial ? social?.State.WinReason : "",
                ownLastSocialAction = isSocial && social?.State.Phase == SocialPhase.GameOver
                    ? social.LastAction : isSocial && !string.IsNullOrEmpty(social?.LastAction) ? "private_action" : "",
                socialSummaryPresent = isSocial && social?.Postgame.Summary != null,
                visibleActorCount = (isSocial ? visibleWorld?.Actors.Count : 0) ?? 0,
                visibleBodyCount = (isSocial ? visibleWorld?.Bodies.Count : 0) ?? 0,
                visibilityGrants = visibility?.ObserverGrants ?? 0UL,
                visibilityRevocations = visibility?.ObserverRevocations ?? 0UL,
                visibilityPolicyFailures = visibility?.PolicyFailures ?? 0UL,
                mode = mode.ToString(), state = bridge?.State.ToString() ?? "Disconnected",
                actorId = owner?.AuthoritativeActorId,
                roomId = owner != null ? owner.GetComponent<NetworkRoomMembership>().CurrentRoomId : null,
                sessionId = bridge?.SessionId, errorCode = bridge?.LastErrorCode, error = bridge?.LastErrorMessage,
                lastAcceptedSessionId = lastAcceptedSessionId, errors = errors.ToArray(), warnings = warnings.ToArray(),
                lobbyStatus = SanitizedLobbyStatus(),
                keyboardEnabled = keyboard != null && keyboard.enabled,
                position = owner != null ? owner.AuthoritativePosition : Vector2.zero,
                velocity = owner != null ? owner.AuthoritativeVelocity : Vector2.zero,
                observations = bridgeDiagnostics?.ObservationsSent ?? 0,
                messagesSent = bridgeDiagnostics?.MessagesSent ?? 0,
                messagesReceived = bridgeDiagnostics?.MessagesReceived ?? 0,
                commands = bridgeDiagnostics?.CommandsDispatched ?? 0,
                bytesSent = bridgeDiagnostics?.BytesSent ?? 0,
                bytesReceived = bridgeDiagnostics?.BytesReceived ?? 0,
                maxPumpMs = bridgeDiagnostics?.MaxPumpMilliseconds ?? 0,
                elapsedSeconds = elapsed, meanFps = elapsed > 0 ? frames / elapsed : 0,
                managedHeapStart = heapStart, managedHeapCurrent = GC.GetTotalMemory(false),
                stationSignals = signals != null ? signals.ReceivedSignalCount : 0,
                lastSignalId = latestSignal?.SignalId,
                lastSignalKind = latestSignal?.SignalKind.ToString(),
                lastSignalSourceActorId = latestSignal?.SourceActorId,
                lastSignalRevision = latestSignal?.ServerRevision ?? 0UL,
                commReceivedCount = cooperation?.MessageCount ?? 0,
                receiptsServerAcceptedCount = cooperation?.ServerAcceptedCount ?? 0,
                receiptsClientReceivedCount = cooperation?.ClientReceivedCount ?? 0,
                receiptsRejectedCount = cooperation?.RejectedCount ?? 0,
                diagnosticResultsCount = cooperation?.DiagnosticCount ?? 0,
                lastMessageId = cooperation?.LastMessageId,
                lastMessageSenderActorId = cooperation?.LastMessageSender,
                lastMessageTaskId = cooperation?.LastMessageTask,
                calibrationTaskId = cooperation?.TaskState.TaskId,
                calibrationStatus = cooperation?.TaskState.Status.ToString(),
                publicCalibrationStatus = cooperation?.Progress.Status.ToString(),
                calibrationRevision = cooperation?.TaskState.ServerRevision ?? 0,
                ownCalibrationAssignment = cooperation != null && cooperation.TaskState.TaskId.Length > 0,
                meanMessageLatencyMs = cooperation?.MeanMessageLatencyMs ?? 0,
                crewRole = investigation?.Role.Role.ToString(),
                incidentId = investigation?.Cooling.IncidentId,
                incidentStatus = investigation?.Cooling.IncidentStatus.ToString(),
                coolingStatus = investigation?.Cooling.CoolingStatus.ToString(),
                investigationReportValidated = investigation?.Cooling.ReportValidated ?? false,
                ownDiagnosticPresent = privateView?.Diagnostic != null,
                ownSecurityPresent = privateView?.Security != null,
                diagnosticEvidenceCount = investigation?.DiagnosticEvidenceCount ?? 0,
                securityEvidenceCount = investigation?.SecurityEvidenceCount ?? 0,
                repairCompletedCount = investigation?.RepairCompletedCount ?? 0,
                reportsValidatedCount = investigation?.ReportsValidatedCount ?? 0,
                reportsRejectedCount = investigation?.ReportsRejectedCount ?? 0,
                incidentsStartedCount = investigation?.IncidentsStartedCount ?? 0
            };
            // GetFullPath resolves a relative path against the working directory, and any missing
            // directories are created before writing.
            System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(reportPath)));
            // Each save overwrites the whole file with pretty-printed JSON.
            System.IO.File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));
        }

        // Keep the lobby status to one bounded display line without control characters.
        private static string SanitizedLobbyStatus()
        {
            var view = FindAnyObjectByType<Lobby.LobbyMenuView>();
            string value = view?.Status;
            if (string.IsNullOrEmpty(value)) return "";
            // The status is truncated to 512 characters before control characters become spaces.
            // For example, "Joining\nroom" becomes "Joining room", then the result is trimmed.
            var characters = value.ToCharArray(0, Math.Min(512, value.Length));
            for (int index = 0; index < characters.Length; index++)
                if (char.IsControl(characters[index])) characters[index] = ' ';
            return new string(characters).Trim();
        }
        /// <summary>
        /// All three Unity callbacks share one Shutdown. The flag makes later calls no-ops, and
        /// Update and AutoJoin stop once it is set.
        /// </summary>
        private void OnDisable() => Shutdown();
        private void OnDestroy() => Shutdown();
        private void OnApplicationQuit() => Shutdown();
        private void Shutdown()
        {
            if (shuttingDown) return;
            shuttingDown = true;
            NetworkCharacter.LocalOwnerSpawned -= Attach;
            // A final report is written before the log hook is removed, so errors raised up to
            // shutdown are included.
            if (reportPath != null) { SaveReport(); Application.logMessageReceived -= OnLog; }
            Detach();
        }
        /// <summary>
        /// Returns the word after the first occurrence of the flag. A flag given as the last
        /// argument, with no value after it, yields the fallback.
        /// </summary>
        private static string Argument(string name, string fallback = null)
        {
            var args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }
    }

    /// <summary>Local motor-control source for the ordinary player character.</summary>
    public sealed class AgentInputSource : MonoBehaviour, Characters.IMovementInputSource
    {
        private Vector2 movement;
        /// <summary>
        /// Unscaled-time deadline; -100 keeps the source expired from the start.
        /// </summary>
        private float expiresAt = -100;
        private float commandTimeout = 0.25f;

        /// <summary>
        /// Uses the same 0.05–2 s range as the controller, so direct callers are bounded too.
        /// </summary>
        public void ConfigureTimeout(float seconds) => commandTimeout = Mathf.Clamp(seconds, 0.05f, 2);

        public Vector2 ReadMovement()
        {
            // Only an active, enabled source with an unexpired command drives the player.
            return isActiveAndEnabled && Time.unscaledTime < expiresAt ? movement : Vector2.zero;
        }

        /// <summary>
        /// Checks the command in order: a non-finite axis is rejected, then a deadline already past
        /// in wall-clock Unix milliseconds is rejected. Both rejections also clear held movement.
        /// </summary>
        public CommandOutcome Apply(CommandContext context, Locomotion2DCommand command)
        {
            if (!float.IsFinite(command.DesiredMoveX) || !float.IsFinite(command.DesiredMoveY))
            {
                Clear();
                return CommandOutcome.Rejected("InvalidMovement", "Movement intent must be finite.");
            }
            double remainingSeconds = (context.ExpiresAtUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000.0;
            if (remainingSeconds <= 0)
            {
                Clear();
                return CommandOutcome.Rejected("CommandTimedOut", "Movement intent expired.");
            }
            // Magnitude is capped at 1: (3, 4) becomes (0.6, 0.8), while (0.2, 0) is kept as is.
            movement = Vector2.ClampMagnitude(new Vector2(command.DesiredMoveX, command.DesiredMoveY), 1);
            // The hold is the shorter of the local timeout and the time left on the command. With
            // a 0.25 s timeout and 0.1 s remaining, the movement is read for 0.1 s.
            expiresAt = Time.unscaledTime + Mathf.Min(commandTimeout, (float)remainingSeconds);
            return CommandOutcome.Accepted(null);
        }

        public void Clear()
        {
            movement = Vector2.zero;
            expiresAt = -100;
        }

        /// <summary>
        /// Clearing on disable keeps a re-enabled source from replaying an old command.
        /// </summary>
        private void OnDisable() => Clear();
    }
}
