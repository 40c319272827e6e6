/*
 * Runs a scripted multiplayer self-test when the game starts with probe command-line arguments,
 * and writes the results as a JSON report. Start reads the arguments, joins a room, waits for this
 * client's owned character to spawn, and then drives it through the Commands input source to
 * record pass/fail checks. Role "P" runs the VerifyPrediction sequence; other roles run the
 * two-client checks, with a longer wall push for role "A". Update takes a snapshot of every
 * spawned character every 0.25 s and rewrites the report, so the file shows progress before the
 * run ends. OnLog collects logged errors and warnings for the final checks.
 */
#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Actor.Characters;
using Actor.Lobby;
using UnityEngine;

namespace Actor.Networking
{
    public sealed class MultiplayerProbe : MonoBehaviour
    {
        /// <summary>
        /// Settings for one probe run, built from command-line arguments. A relayPort of 0 means no
        /// relay, because a missing or unparsable argument falls back to 0.
        /// </summary>
        [Serializable]
        sealed class ProbeConfig
        {
            public string? roomCode;
            public string? playerName;
            public string? role;
            public string? outputPath;
            public int relayPort;
        }

        /// <summary>
        /// One named pass/fail result, stored in the report in the order the checks ran.
        /// </summary>
        [Serializable]
        sealed class Check
        {
            public string name = "";
            public bool passed;
            public string detail = "";
        }

        /// <summary>
        /// Snapshot of one spawned character at the moment Sample ran, showing both its root
        /// position and its presentation position.
        /// </summary>
        [Serializable]
        sealed class Peer
        {
            public string actorId = "";
            public string playerName = "";
            public bool owner;
            public ulong clientId;
            public Vector2 position, velocity;
            public Vector3 presentationPosition;
            public string facing = "";
        }

        /// <summary>
        /// Root object serialized with JsonUtility. It holds the config echo, the measured timings,
        /// the latest peer snapshot, the checks and the logged messages.
        /// </summary>
        [Serializable]
        sealed class Report
        {
            public string? role, playerName;
            public bool connected, completed;
            public float maxSpeed, visualResponseMs, authoritativeResponseMs, releaseResponseMs, idleError;
            public Peer[]? peers;
            public Check[]? checks;
            public string[]? errors, warnings;
            public MotionSample[]? trajectory;
        }

        /// <summary>
        /// One trajectory point for role "P". Stage holds the label of the test step that was
        /// running when the point was taken.
        /// </summary>
        [Serializable]
        sealed class MotionSample
        {
            public float time;
            public string? stage;
            public Vector3 root, visual;
            public Vector2 velocity;
        }

        /// <summary>
        /// Filled by Add, OnLog and Update during the run. Save copies each list to an array, so
        /// every write holds the full history.
        /// </summary>
        readonly List<Check> checks = new();
        readonly List<string> errors = new(), warnings = new();
        readonly List<MotionSample> trajectory = new();
        ProbeConfig? config;
        NetworkCharacter? own;
        /// <summary>
        /// maxSpeed is the highest owned-character speed seen by Sample. Because Update calls
        /// Sample only every 0.25 s, it is a sampled peak, not a per-frame one.
        /// </summary>
        float nextSample, maxSpeed, visualResponseMs, authoritativeResponseMs, releaseResponseMs, idleError;
        string? stage;
        bool completed;
        Peer[] peers = Array.Empty<Peer>();

        /// <summary>
        /// Coroutine that runs the whole probe. Each early yield break leaves the object inert,
        /// because Update returns while config is null or has no output path.
        /// </summary>
        IEnumerator Start()
        {
            var args = Environment.GetCommandLineArgs();
            // Returns the argument after the given key, or null if the key is absent or is the
            // last argument. For example, ["--auto-room", "X1"] gives "X1" for "--auto-room".
            string? Arg(string key)
            {
                int index = Array.IndexOf(args, key);
                return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
            }
            // In non-debug builds the probe runs only in batch mode with role "P". Role "O" always
            // opts out here and again after the config is built.
            if (!Debug.isDebugBuild && !(Application.isBatchMode && Arg("--probe-role") == "P")) yield break;
            if (Arg("--probe-role") == "O") yield break;
            if (Arg("--auto-room") != null)
            {
                config = new ProbeConfig
                {
                    roomCode = Arg("--auto-room"),
                    playerName = Arg("--player-name") ?? "Probe Player",
                    role = Arg("--probe-role") ?? "B",
                    outputPath = Arg("--probe-output"),
                    relayPort = int.TryParse(Arg("--probe-relay-port"), out int arg) ? arg : 0
                };
            }
            if (config?.role == "O") { config = null; yield break; }
            // Without an output path there is nowhere to report, so the probe stops before it
            // subscribes to the log or touches the lobby.
            if (config == null || string.IsNullOrEmpty(config.outputPath)) yield break;
            Application.logMessageReceived += OnLog;
            var menu = GetComponent<LobbyMenuView>();
            var controller = GetComponent<LobbyMenuController>();
            // Fills the lobby fields, then waits half a real-time second before joining.
            menu.PlayerName = config.playerName;
            menu.DirectRoomCode = config.roomCode;
            yield return new WaitForSecondsRealtime(.5f);
            if (config.relayPort > 0)
            {
                // Uses the first LobbyClientSettings object found in memory. LINQ First throws if
                // none is loaded.
                var relay = new LobbyApiClient(Resources.FindObjectsOfTypeAll<LobbyClientSettings>().First());
                yield return relay.Join(
                    config.roomCode!, config.playerName!,
                    admission =>
                    {
                        // Replaces the address the lobby returned, so the session connects to a
                        // listener on this machine at the relay port. The 100 ms gap check in
                        // VerifyPrediction runs only when this path is taken.
                        admission.host = "127.0.0.1";
                        admission.port = config!.relayPort;
                        GetComponent<MatchSession>().Connect(admission);
                    }, error => errors.Add(error));
            }
            else controller.JoinRoom(config.roomCode!);
            // Polls every 0.2 s for up to 65 s. Role "P" needs only its own spawned character,
            // while other roles also wait until at least two NetworkCharacters exist.
            float deadline = Time.realtimeSinceStartup + 65f;
            while (Time.realtimeSinceStartup < deadline)
            {
                foreach (var character in FindObjectsByType<NetworkCharacter>())
                    if (character.IsSpawned && character.IsOwner) own = character;
                if (own != null && (config.role == "P" || FindObjectsByType<NetworkCharacter>().Length >= 2)) break;
                yield return new WaitForSecondsRealtime(.2f);
            }
            // This repeats the loop condition so that a timeout can be told apart from a break. On
            // timeout, one failed check is saved and the run ends without swapping the input
            // source.
            if (own == null || (config.role != "P" && FindObjectsByType<NetworkCharacter>().Length < 2))
            {
                Add("Two clients spawned", false, "Connection timed out.");
                completed = true;
                Save();
                yield break;
            }
            // One extra second lets the spawned state settle before any measurement.
            yield return new WaitForSecondsRealtime(1);

            if (config.role == "P")
            {
                yield return VerifyPrediction();
                completed = true;
                Sample();
                Save();
                if (!Application.isBatchMode)
                    ScreenCapture.CaptureScreenshot(Path.ChangeExtension(config.outputPath, ".png"));
                Debug.Log("ACTOR_PROBE_COMPLETE role=P checks=" + checks.Count);
                yield break;
            }
            Sample();
            // Relies on the peers array that Sample just refreshed. Update keeps refreshing it in
            // the background during the later waits.
            Add("Two clients spawned", peers.Length >= 2);
            Add("Unique player identities and replicated names",
                peers.Select(p => p.actorId).Distinct().Count() == peers.Length && peers.All(p => !string.IsNullOrEmpty(p.playerName)));
            // On a client the owned character must have its motor disabled and a kinematic body,
            // so only the server moves it.
            Add("Client physics is non-authoritative",
                !own!.GetComponent<Actor.Characters.CharacterMotor2D>().enabled &&
                own.GetComponent<Rigidbody2D>().bodyType == RigidbodyType2D.Kinematic);
            // Replaces player input with the scripted source. The player input source is restored
            // before the run completes.
            var commands = new Commands();
            own.SetLocalInputSource(commands);
            var start = (Vector2)own.transform.position;
            // Role "A" pushes right for 5.5 s so that it reaches the wall, which the checks expect
            // below x = 6.3. Other roles move diagonally for 0.7 s. Either way, a move of more
            // than 0.3 units counts as independent movement.
            commands.Value = config.role == "A" ? Vector2.right : new Vector2(1, -1);
            yield return new WaitForSecondsRealtime(config.role == "A" ? 5.5f : .7f);
            Add("Owned input moves an independent character",
                Vector2.Distance(start, (Vector2)own.transform.position) > .3f);
            if (config.role == "A") Add("Authoritative wall blocks continued intent",
                own.Velocity.magnitude < .05f && own.transform.position.x < 6.3f, own.transform.position.ToString());
            commands.Value = Vector2.zero;
            yield return new WaitForSecondsRealtime(.6f);
            Add("Release stops the character", own.Velocity.magnitude < .05f);
            // Fails if the sampled peak never passed 2.4, or if it exceeded the character's
            // MaxSpeed by more than 0.05. For example, a MaxSpeed of 3 allows a peak of up to
            // 3.05.
            Add("Network speed stays normalized", maxSpeed > 2.4f && maxSpeed <= own.MaxSpeed + .05f, maxSpeed.ToString("F3"));

            if (config.role == "A")
            {
                // Teleports the client root far outside the play area. The check passes only if,
                // after 1.5 s, the server has put it back more than 20 units away and inside ±6.3.
                own.transform.position = new Vector3(50, 50, 0);
                yield return new WaitForSecondsRealtime(1.5f);
                Add("Client transform manipulation is corrected",
                    Vector2.Distance(own.transform.position, new Vector2(50, 50)) > 20f &&
                    Mathf.Abs(own.transform.position.x) < 6.3f && Mathf.Abs(own.transform.position.y) < 6.3f,
                    own.transform.position.ToString());
            }
            else
            {
                // Waits so that the other client's scripted move, done by role "A", is replicated.
                // Update's periodic Sample keeps peers current while this client waits.
                yield return new WaitForSecondsRealtime(7f);
                Add("Remote authoritative movement is visible",
                    peers.Any(p => !p.owner && p.position.x > 1.5f));
            }
            own.SetLocalInputSource(own.GetComponent<PlayerInputSource>());
            Add("No runtime errors", errors.Count == 0);
            // The final Sample and Save run with completed set, which stops trajectory recording.
            // The PNG shares the report's path, with its extension changed.
            completed = true;
            Sample();
            Save();
            ScreenCapture.CaptureScreenshot(Path.ChangeExtension(config.outputPath, ".png"));
            Debug.Log("ACTOR_PROBE_COMPLETE role=" + config.role + " checks=" + checks.Count);
        }

        /// <summary>
        /// Scripted movement input. The probe writes Value, and the character reads it back when it
        /// polls movement.
        /// </summary>
        sealed class Commands : Actor.Characters.IMovementInputSource
        {
            public Vector2 Value;
            public Vector2 ReadMovement() => Value;
        }

        /// <summary>
        /// Measures client-side prediction for role "P" as a sequence of labelled stages. Each
        /// stage sets the stage field that Update stamps on trajectory points, and each stage
        /// starts from the state the previous one left.
        /// </summary>
        IEnumerator VerifyPrediction()
        {
            Add("Client physics remains non-authoritative",
                !own!.GetComponent<CharacterMotor2D>().enabled &&
                own.GetComponent<Rigidbody2D>().bodyType == RigidbodyType2D.Kinematic);
            var commands = new Commands();
            own.SetLocalInputSource(commands);
            var visualStart = own.PresentationPosition;
            var rootStart = own.transform.position;
            float started = Time.realtimeSinceStartup;
            stage = "press";
            commands.Value = Vector2.right;
            bool visualMoved = false, rootMoved = false;
            // Samples every frame for 1.2 s and records the first time each position moves more
            // than 0.003 units. A time of 0 remains if it never moved.
            while (Time.realtimeSinceStartup - started < 1.2f)
            {
                yield return null;
                if (!visualMoved && Vector3.Distance(visualStart, own.PresentationPosition) > .003f)
                {
                    visualMoved = true;
                    visualResponseMs = (Time.realtimeSinceStartup - started) * 1000;
                }
                if (!rootMoved && Vector3.Distance(rootStart, own.transform.position) > .003f)
                {
                    rootMoved = true;
                    authoritativeResponseMs = (Time.realtimeSinceStartup - started) * 1000;
                }
            }
            Add("Local presentation responds within two frames", visualMoved && visualResponseMs < 70f, visualResponseMs.ToString("F1") + " ms");
            Add("Authoritative root still receives server movement", rootMoved, authoritativeResponseMs.ToString("F1") + " ms");
            // With a relay, the authoritative root must lag the presentation by more than 100 ms.
            // For example, 16.7 ms visual and 150 ms authoritative passes, because 150 > 116.7.
            if (config!.relayPort > 0)
                Add("Prediction hides the injected network delay", authoritativeResponseMs > visualResponseMs + 100f);

            commands.Value = Vector2.zero;
            stage = "release";
            started = Time.realtimeSinceStartup;
            // Waits until speed drops below 0.05, for at most 1 s. If the character never stops,
            // the time is about 1000 ms and the 160 ms check fails.
            while (own.Velocity.magnitude > .05f && Time.realtimeSinceStartup - started < 1f)
                yield return null;
            releaseResponseMs = (Time.realtimeSinceStartup - started) * 1000f;
            Add("Release decelerates locally without waiting for server",
                releaseResponseMs < 160f, releaseResponseMs.ToString("F1") + " ms");
            yield return new WaitForSecondsRealtime(.8f);
            // After 0.8 s at rest, the presentation should have converged to within 0.1 units of
            // the server root.
            idleError = Vector3.Distance(own.PresentationPosition, own.transform.position);
            Add("Idle reconciles to the server", idleError < .1f, idleError.ToString("F4"));

            // Eight 0.18 s steps that alternate left and right, starting with left, for 1.44 s in
            // total. The drift check then follows after a 0.8 s rest.
            for (int i = 0; i < 8; i++)
            {
                stage = "reversal-" + i;
                commands.Value = i % 2 == 0 ? Vector2.left : Vector2.right;
                yield return new WaitForSecondsRealtime(.18f);
            }
            commands.Value = Vector2.zero;
            yield return new WaitForSecondsRealtime(.8f);
            Add("Rapid reversals converge without accumulated drift",
                Vector3.Distance(own.PresentationPosition, own.transform.position) < .1f);

            commands.Value = Vector2.right;
            stage = "wall";
            // Holds right long enough to reach the wall, then takes a snapshot. The next second
            // must move the presentation by less than 0.04 units.
            yield return new WaitForSecondsRealtime(5.5f);
            var wallPosition = own.PresentationPosition;
            yield return new WaitForSecondsRealtime(1);
            Add("Predicted and authoritative wall collision agree",
                own.Velocity.magnitude < .05f && own.PresentationPosition.x < 6.3f && own.transform.position.x < 6.3f);
            Add("Holding into a wall does not drift or jitter",
                Vector3.Distance(wallPosition, own.PresentationPosition) < .04f);

            // Still pressed against the wall, the down-right input must drop y by more than 0.3
            // units in 0.6 s while x stays inside the wall.
            commands.Value = new Vector2(1, -1);
            stage = "slide";
            var slideStart = own.PresentationPosition;
            yield return new WaitForSecondsRealtime(.6f);
            Add("Diagonal wall contact slides instead of sticking",
                own.PresentationPosition.y < slideStart.y - .3f && own.PresentationPosition.x < 6.3f,
                "start=" + slideStart + " end=" + own.PresentationPosition);
            commands.Value = Vector2.left;
            stage = "escape";
            yield return new WaitForSecondsRealtime(.4f);
            Add("Can move away from a wall immediately", own.Velocity.x < -1f);
            commands.Value = Vector2.zero;
            yield return new WaitForSecondsRealtime(.8f);
            // Uses the same sampled peak as the two-client check, but here the upper bound is
            // strict.
            Add("Speed remains normalized", maxSpeed > 2.4f && maxSpeed < own.MaxSpeed + .05f, maxSpeed.ToString("F3"));

            own.transform.position = new Vector3(50, 50, 0);
            yield return new WaitForSecondsRealtime(1.5f);
            Add("Client root manipulation cannot become authoritative",
                Mathf.Abs(own.transform.position.x) < 6.3f && Mathf.Abs(own.PresentationPosition.x) < 6.3f);
            // Unlike the two-client run, logged warnings also fail this check.
            Add("No runtime errors or warnings", errors.Count == 0 && warnings.Count == 0);
            own.SetLocalInputSource(own.GetComponent<PlayerInputSource>());
        }

        void Update()
        {
            // Throttles sampling and report writes to every 0.25 real-time seconds. Writing
            // continues after completion for as long as the object exists.
            if (config == null || string.IsNullOrEmpty(config.outputPath) || Time.realtimeSinceStartup < nextSample)
                return;
            nextSample = Time.realtimeSinceStartup + .25f;
            if (!completed && config.role == "P" && own != null)
                trajectory.Add(new MotionSample
                {
                    time = Time.realtimeSinceStartup,
                    stage = stage,
                    root = own.transform.position,
                    visual = own.PresentationPosition,
                    velocity = own.Velocity
                });
            Sample();
            Save();
        }

        /// <summary>
        /// Rebuilds peers from scratch on each call and skips characters that are not spawned. Only
        /// owned characters feed maxSpeed.
        /// </summary>
        void Sample()
        {
            var all = new List<Peer>();
            foreach (var character in FindObjectsByType<NetworkCharacter>())
            {
                if (!character.IsSpawned) continue;
                var state = character.GetComponent<ActorCharacter>().CaptureState();
                all.Add(new Peer
                {
                    actorId = state.ActorId,
                    playerName = character.PlayerName,
                    owner = character.IsOwner,
                    clientId = character.OwnerClientId,
                    position = character.transform.position,
                    presentationPosition = character.PresentationPosition,
                    velocity = character.Velocity,
                    facing = character.Facing.ToString()
                });
                if (character.IsOwner) maxSpeed = Mathf.Max(maxSpeed, character.Velocity.magnitude);
            }
            peers = all.ToArray();
        }

        /// <summary>
        /// Creates the output directory if needed and overwrites the whole report each time.
        /// Pretty-printed JsonUtility output includes every public field of the nested serializable
        /// types.
        /// </summary>
        void Save()
        {
            var directory = Path.GetDirectoryName(config!.outputPath!);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var session = GetComponent<MatchSession>();
            var report = new Report
            {
                role = config.role, playerName = config.playerName,
                connected = session.IsConnected, completed = completed,
                peers = peers, checks = checks.ToArray(), maxSpeed = maxSpeed,
                visualResponseMs = visualResponseMs,
                authoritativeResponseMs = authoritativeResponseMs,
                releaseResponseMs = releaseResponseMs,
                idleError = idleError, errors = errors.ToArray(),
                warnings = warnings.ToArray(),
                trajectory = trajectory.ToArray()
            };
            File.WriteAllText(config.outputPath!, JsonUtility.ToJson(report, true));
        }

        void Add(string name, bool passed, string detail = "") => checks.Add(new Check { name = name, passed = passed, detail = detail });
        /// <summary>
        /// Error, Exception and Assert messages count as errors, and Warning messages are collected
        /// separately. No other log types are recorded.
        /// </summary>
        void OnLog(string message, string stack, LogType type)
        {
            if (type is LogType.Error or LogType.Exception or LogType.Assert)
                errors.Add(message);
            if (type == LogType.Warning) warnings.Add(message);
        }
        /// <summary>
        /// Removes the log handler. This is harmless even if Start returned before subscribing.
        /// </summary>
        void OnDestroy() => Application.logMessageReceived -= OnLog;
    }
}
