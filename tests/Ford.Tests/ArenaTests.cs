using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Actor.Contracts;
using Actor.Lobby;
using Actor.Networking;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

// The arena as players play it: the lobby stand-in (on a free port, which a copy of the game's lobby settings names), the
// game server it starts for each room, and players (their own processes, keeping to the clock) on the lobby scene.
[Collection("players")]
public class ArenaTests
{
    static readonly HttpClient http = new();

    // The lobby stand-in on a free port, and a copy of the player whose lobby settings name that port.
    internal sealed class Lobby : IDisposable
    {
        readonly Process process;
        readonly string game = Directory.CreateTempSubdirectory().FullName;
        public readonly string Api;
        public string Game => Path.Combine(game, "UnityPlayer.dll");
        public Lobby(Dictionary<string, string> environment = null)
        {
            int port = FreePort();
            var output = new DirectoryInfo(AppContext.BaseDirectory);
            // The test output sits at <root>/tests/Ford.Tests/bin/<configuration>/<framework>.
            // Five parents up is the root, which holds `stubs`.
            string stubs = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "stubs");
            // The player stub is taken from the same configuration and framework folders as the
            // tests' own output.
            string player = Path.Combine(stubs, "UnityPlayer", "bin", output.Parent.Name, output.Name);
            foreach (string file in Directory.EnumerateFiles(player, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(game, Path.GetRelativePath(player, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            string settings = Path.Combine(game, "Resources", "Arena", "LobbyClientSettings.asset.json");
            // Only the copy is rewritten, and every ":5080" in it is replaced. The stub build
            // stays as it is, and each Lobby gets its own port.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace(":5080", ":" + port));
            Api = $"http://127.0.0.1:{port}/api/v1/lobbies";
            var start = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(stubs, "ArenaLobby", "bin", output.Parent.Name, output.Name, "ArenaLobby.dll"), "--port", port.ToString(),
                    "--player", Path.Combine(game, "UnityPlayer.dll") },
                RedirectStandardOutput = true, UseShellExecute = false
            };
            // The lobby hands its environment (the game servers' settings) to the game servers it starts.
            foreach (var pair in environment ?? new()) start.Environment[pair.Key] = pair.Value;
            process = Process.Start(start);
            // The first line must announce the lobby before any test calls its API. ReadLine
            // blocks until that line arrives.
            Assert.StartsWith("lobby on", process.StandardOutput.ReadLine());
            // The rest of the lobby's output is discarded in the background, so a full stdout pipe
            // never blocks the lobby. This task is not awaited.
            process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        }
        /// <summary>
        /// Kill(true) ends the whole process tree, so the game servers the lobby started go with
        /// it. After that, the game copy is deleted.
        /// </summary>
        public void Dispose() { process.Kill(true); Directory.Delete(game, true); }

        // A player whose further keys answer what its screen shows: `answer` gets the output so far at each new line and gives keys or null.
        public Task<string> Player(int frames, string keys, Func<string, string> answer, params string[] args)
        {
            string prefs = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(prefs, "PlayerPrefs.json"), "{\"Arena.TutorialSeen\": 1}");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            foreach (var arg in new[] { Path.Combine(game, "UnityPlayer.dll"), "--scene", "ArenaLobby", "--frames", frames.ToString(),
                "--keys", "-", "--realtime", "-batchmode" }.Concat(args)) start.ArgumentList.Add(arg);
            start.Environment["UNITY_PERSISTENT_DATA_PATH"] = prefs;
            var player = Process.Start(start);
            // The initial keys are flushed at once, so the player has them before its first frame.
            // Later keys come from `answer`.
            player.StandardInput.Write(keys);
            player.StandardInput.Flush();
            return Task.Run(() =>
            {
                var text = new StringBuilder();
                for (string line; (line = player.StandardOutput.ReadLine()) != null;)
                {
                    text.Append(line).Append('\n');
                    // `answer` sees the whole output so far at every line, not just the new line.
                    // Callers must keep their own flag if they want to answer only once.
                    if (answer(text.ToString()) is string more) { player.StandardInput.Write(more); player.StandardInput.Flush(); }
                }
                player.WaitForExit();
                return text.ToString();
            });
        }

        // A room made through the lobby API, once its game server is Ready.
        public string Room(string mode)
        {
            // Sandbox rooms hold 8 players and other modes 6; the room list test expects 0/8 and
            // 0/6. The version values match those in the observer tickets below.
            var body = new StringContent($"{{\"displayName\":\"{mode} room\",\"gameMode\":\"{mode}\",\"maxPlayers\":{(mode == "Sandbox" ? 8 : 6)},\"gameVersion\":\"0.10.0\",\"protocolVersion\":\"4\"}}");
            string code = (string)JsonNode.Parse(http.PostAsync(Api, body).Result.Content.ReadAsStringAsync().Result)["roomCode"];
            // This polls at most 120 times, 250 ms apart, so about 30 s. The code is returned
            // either way.
            for (int i = 0; i < 120 && (string)JsonNode.Parse(http.GetStringAsync(Api + "/" + code).Result)["status"] != "Ready"; i++) Thread.Sleep(250);
            return code;
        }

        // A player on the lobby scene, with its own PlayerPrefs (the tutorial already seen).
        public Task<string> Player(int frames, string keys, params string[] args) => Player(frames, keys, out _, args);
        /// <summary>
        /// -batchmode is put first, so these players do not draw. Use Start directly for a player
        /// that must draw.
        /// </summary>
        public Task<string> Player(int frames, string keys, out Process player, params string[] args) => Start(frames, keys, new(), out player, args.Prepend("-batchmode").ToArray());
        public Task<string> Start(int frames, string keys, Dictionary<string, string> environment, params string[] args) => Start(frames, keys, environment, out _, args);

        // A player with more environment; without -batchmode it draws (a broadcast observer presents only what it draws).
        public Task<string> Start(int frames, string keys, Dictionary<string, string> environment, out Process player, params string[] args)
        {
            // Here the keys go in a file inside the player's own prefs folder. That folder is
            // deleted when the player exits.
            string prefs = Directory.CreateTempSubdirectory().FullName, script = Path.Combine(prefs, "keys.txt");
            File.WriteAllText(Path.Combine(prefs, "PlayerPrefs.json"), "{\"Arena.TutorialSeen\": 1}");
            File.WriteAllText(script, keys);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var arg in new[] { Path.Combine(game, "UnityPlayer.dll"), "--scene", "ArenaLobby", "--frames", frames.ToString(),
                "--keys", script, "--realtime" }.Concat(args)) start.ArgumentList.Add(arg);
            start.Environment["UNITY_PERSISTENT_DATA_PATH"] = prefs;
            foreach (var pair in environment) start.Environment[pair.Key] = pair.Value;
            // An out parameter cannot be used inside a lambda, so the task reads the process
            // through this local copy instead of `player`.
            var process = player = Process.Start(start);
            return Task.Run(() => { string text = process.StandardOutput.ReadToEnd(); process.WaitForExit(); Directory.Delete(prefs, true); return text; });
        }
    }

    /// <summary>
    /// One click takes three frames: move, press, release. Click(10, 640, 533) gives "10 mouse 640
    /// 533", "11 mousedown left", "12 mouseup left". Clicks in one script therefore need at least
    /// three frames between them.
    /// </summary>
    internal static string Click(int frame, int x, int y) => $"{frame} mouse {x} {y}\n{frame + 1} mousedown left\n{frame + 2} mouseup left\n";

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // The ACTOR runtime stand-in on a free port: the lines it prints, and commands typed into it.
    internal sealed class Runtime : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new();
        public readonly string Endpoint;
        public Runtime(string token)
        {
            var output = new DirectoryInfo(AppContext.BaseDirectory);
            int port = FreePort();
            Endpoint = "http://127.0.0.1:" + port;
            process = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "ActorRuntime", "bin", output.Parent.Name, output.Name, "ActorRuntime.dll"),
                    "--port", port.ToString(), "--token", token },
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false
            });
            Assert.StartsWith("listening", process.StandardOutput.ReadLine());
            // Both stdout and stderr are drained into one list under the lock. Awaits then see
            // both, and neither pipe fills up.
            Task.Run(() => { for (string line; (line = process.StandardOutput.ReadLine()) != null;) lock (lines) lines.Add(line); });
            Task.Run(() => { for (string line; (line = process.StandardError.ReadLine()) != null;) lock (lines) lines.Add(line); });
        }
        public void Dispose() => process.Kill(true);
        /// <summary>
        /// This returns a copy taken under the lock, so callers can scan it while the readers keep
        /// adding lines.
        /// </summary>
        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        // The first line (from the given one on) that starts with the given text and holds the others, within 30 s.
        public (string line, int at) Await(string start, int from = 0, params string[] holds) =>
            Await(l => l.StartsWith(start) && holds.All(l.Contains), from, $"'{start}' line with {string.Join(", ", holds)}");
        public (string line, int at) Await(Func<string, bool> match, int from, string what)
        {
            // There are 300 passes, 100 ms apart, so about 30 s. Each pass rescans from `from`
            // over a fresh snapshot.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                var seen = Lines;
                for (int at = from; at < seen.Length; at++)
                    if (match(seen[at])) return (seen[at], at);
            }
            // Observations arrive several times a second and would crowd out the last eight lines,
            // so they are left out of the message.
            throw new TimeoutException($"the runtime printed no {what}: " + string.Join("\n", Lines.Where(l => !l.StartsWith("observation")).TakeLast(8)));
        }
        /// <summary>
        /// Each command is one line on the runtime's stdin.
        /// </summary>
        public void Send(string command) => process.StandardInput.WriteLine(command);
    }

    // Keys pressed one after another, four frames apart.
    static string Keys(int frame, params string[] keys) => string.Concat(keys.Select((key, i) => $"{frame + 4 * i} down {key}\n{frame + 4 * i + 1} up {key}\n"));


    // The positions of the players' characters in each scene dump.
    static Vector2[][] Players(string output) => output.Split("[scene] Main Camera ").Skip(1).Select(dump => dump.Split('\n')
        .Where(l => l.StartsWith("[scene] Player(Clone) ")).Select(l => l.Split("pos=(")[1].Split(", ")).Select(p => new Vector2(float.Parse(p[0]), float.Parse(p[1]))).ToArray()).ToArray();

    // A player of the given lobby's game on the lobby scene, as fast as it runs, keeping its PlayerPrefs in the given folder.
    static string Alone(Lobby lobby, string prefs, int frames, string keys, params string[] args)
    {
        string script = Path.Combine(prefs, "keys.txt");
        File.WriteAllText(script, keys);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // There is no --realtime, so the player runs as fast as it can. The prefs folder belongs
        // to the caller, so a second run sees what the first one saved.
        foreach (var arg in new[] { lobby.Game, "--scene", "ArenaLobby", "--frames", frames.ToString(), "--keys", script, "-batchmode" }.Concat(args)) start.ArgumentList.Add(arg);
        start.Environment["UNITY_PERSISTENT_DATA_PATH"] = prefs;
        using var player = Process.Start(start);
        string text = player.StandardOutput.ReadToEnd();
        player.WaitForExit();
        return text;
    }

    // The lobby's "How to play" and "Settings": the tutorial read and closed, each setting changed (the menu's clicks sound
    // through ArenaAudio), and all of it still so when the game starts again.
    [Fact]
    public void TheSettingsAndTheTutorialSeenAreKeptAcrossARestart()
    {
        using var lobby = new Lobby();
        string prefs = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string first = Alone(lobby, prefs, 100, Click(10, 640, 533) + Click(20, 640, 368) + Click(30, 640, 518) + Click(40, 640, 458) + Click(50, 640, 398)
                + Click(60, 640, 383) + Click(70, 640, 368) + Click(80, 640, 353) + Click(90, 960, 773));
            Assert.Contains("[ui] Ready up with 4–6 players. Your assignment is private.", first);
            Assert.Contains("[ui] [Got it] @640,368", first);
            Assert.Contains("[audio] Click 0.8", first);
            // The same prefs folder is used again. Only what the first run saved can show the
            // tutorial as seen and the settings as changed.
            string again = Alone(lobby, prefs, 30, Click(10, 960, 867));
            // The welcome tutorial does not open again.
            Assert.DoesNotContain("[ui] Welcome to QuabeTra", again);
            foreach (string shown in new[] { "Master volume: 0.5", "Interface scale: 1.05", "[ ] Background blur", "[x] Reduced motion", "[x] Windowed", "Resolution: 1920 × 1080" })
                Assert.Contains("[ui] " + shown + " @", again);
            Assert.Contains("[audio] Click 0.5", again);
            Assert.Contains("\"Arena.TutorialSeen\": 1", File.ReadAllText(Path.Combine(prefs, "PlayerPrefs.json")));
        }
        finally { Directory.Delete(prefs, true); }
    }

    // The operator's UI-compatibility probe: the lobby's menu left off, the two cards drawn, its frames timed without and with
    // the backdrop blur, the captures and the report written. (The stand-in's screen captures are blank, so it does not pass.)
    [Fact]
    public void TheUICompatibilityProbeWritesItsReport()
    {
        using var lobby = new Lobby();
        string prefs = Directory.CreateTempSubdirectory().FullName, report = Path.Combine(prefs, "probe");
        try
        {
            string shown = Alone(lobby, prefs, 300, "", "--ui-compat-probe", report);
            Assert.Contains("[ui] NATIVE GLASS", shown);
            Assert.DoesNotContain("[Create room]", shown);
            var result = JsonNode.Parse(File.ReadAllText(Path.Combine(report, "compatibility.json")));
            Assert.Equal(("actor.ui-compatibility.v1", 90, 90, ""), ((string)result["schema"], (int)result["baseline_frames"], (int)result["blur_frames"], (string)result["failure"]));
            Assert.True(File.Exists(Path.Combine(report, "tinted-fallback.png")) && File.Exists(Path.Combine(report, "native-blur.png")));
        }
        finally { Directory.Delete(prefs, true); }
    }

    [Fact]
    public void TheRoomListShowsTheLobbysRooms()
    {
        using var lobby = new Lobby();
        // Both rooms are made and Ready before the player starts, so its first listing holds them.
        string social = lobby.Room("SocialDeduction"), sandbox = lobby.Room("Sandbox");
        string shown = lobby.Player(240, "").Result;
        Assert.Contains($"[ui] {social} · Social · 0/6 · Ready", shown);
        Assert.Contains($"[ui] {sandbox} · Sandbox · 0/8 · Ready", shown);
    }

    [Fact]
    public void APlayerCreatesASocialRoomAndAnotherJoinsItByItsCode()
    {
        using var lobby = new Lobby();
        var ann = lobby.Player(1500, Click(30, 640, 548));
        string code = null;
        // The lobby is fresh, so the first room listed is Ann's. This polls for up to 30 s while
        // her player creates it.
        for (int i = 0; i < 120 && code == null; i++, Thread.Sleep(250))
            code = JsonNode.Parse(http.GetStringAsync(lobby.Api).Result)["lobbies"].AsArray().Select(l => (string)l["roomCode"]).FirstOrDefault();
        Assert.NotNull(code);
        // Bee names herself, types the code and joins by it (the list above holds Ann's room).
        string name = Click(200, 640, 563) + string.Concat(Enumerable.Range(0, 6).Select(i => $"{204 + 2 * i} down Backspace\n{205 + 2 * i} up Backspace\n")) + "220 text Bee\n";
        // The code is typed at frame 304, after the field's click ends at frame 302. The join
        // click comes at frame 310.
        string bee = lobby.Player(900, name + Click(300, 640, 608) + $"304 text {code}\n" + Click(310, 640, 593)).Result;
        Assert.Contains($"[ui] ROOM {code}  ·  Bee", bee);
        Assert.Contains("[ui] ○ Bee", bee);
        Assert.Contains("[ui] ○ Player", bee);
        Assert.Contains($"[ui] ROOM {code}  ·  Player", ann.Result);
    }

    [Fact]
    public void PlayersJoiningByAutoRoomWalkAndEachSeesTheOtherMove()
    {
        using var lobby = new Lobby();
        string code = lobby.Room("Sandbox");
        // W is held from frame 300 to 420. The dump at frame 640 is the last one, and that is the
        // one Players(...).Last() reads.
        var ann = lobby.Player(700, "300 down W\n420 up W\n640 dump\n", "--auto-room", code, "--player-name", "Ann");
        var bee = lobby.Player(700, "300 down D\n420 up D\n640 dump\n", "--auto-room", code, "--player-name", "Bee");
        foreach (string seen in new[] { ann.Result, bee.Result })
        {
            // Ann went north, Bee east, as each of them sees both.
            var at = Players(seen).Last();
            Assert.Equal(2, at.Length);
            Assert.Contains(at, p => p.y > 2 && Math.Abs(p.x) < .1f);
            Assert.Contains(at, p => p.x > 2 && Math.Abs(p.y) < .1f);
        }
        // Each camera follows its own player.
        Assert.Contains("[scene] Main Camera active=true pos=(0.00, 5.", ann.Result);
        Assert.Contains("[scene] Main Camera active=true pos=(5.", bee.Result);
    }

    [Fact]
    public void ABadRoomCodeOrPlayerNameShowsTheLobbysMessage()
    {
        using var lobby = new Lobby();
        var lost = lobby.Player(300, "", "--auto-room", "ZZZZZZ", "--player-name", "Ann");
        var unnamed = lobby.Player(300, "", "--auto-room", lobby.Room("Sandbox"), "--player-name", "A!");
        Assert.Contains("[ui] No room has the code ZZZZZZ.", lost.Result);
        Assert.Contains("[ui] Use 2–24 letters, numbers, spaces, dots, underscores or hyphens for your name.", unnamed.Result);
    }

    [Fact]
    public void APlayerLeavesTheRoomAndTheOtherSeesItGo()
    {
        using var lobby = new Lobby();
        string code = lobby.Room("Sandbox");
        // Ann opens the menu and leaves; Bee looks before and after.
        var ann = lobby.Player(500, Click(300, 640, 683) + Click(320, 640, 518), "--auto-room", code, "--player-name", "Ann");
        // The dump at frame 250 comes before Ann leaves at frame 320, and the dump at frame 600
        // comes after. That gives 2 and then 1 characters.
        var bee = lobby.Player(650, "250 dump\n600 dump\n", "--auto-room", code, "--player-name", "Bee");
        Assert.Contains($"[ui] You left room {code}.", ann.Result);
        Assert.Equal(new[] { 2, 1 }, Players(bee.Result).Select(p => p.Length));
    }

    // A player in a Social room hands his character to the ACTOR runtime with ControlModeView (Tab to it, Enter, then Tab to
    // "ACTOR Runtime"; the social HUD lies over the toggle where no style sheet places it): the runtime gets the hello, the
    // manifest and observations; its commands move the character and ready him; a message in boarding, a vote out of a
    // meeting and a movement that is no number are refused; observations come at the rate asked; --actor-report writes the report.
    [Fact]
    public void APlayerHandsHisCharacterInASocialRoomToTheActorRuntime()
    {
        string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        // This setting is process-wide. ProcessStartInfo starts from this process's environment,
        // so the lobby, the game servers it starts and the players all inherit the token. It must
        // therefore be set before `new Lobby()`.
        Environment.SetEnvironmentVariable("ACTOR_BRIDGE_TOKEN", token);
        using var lobby = new Lobby();
        using var runtime = new Runtime(token);
        string report = Path.Combine(Directory.CreateTempSubdirectory().FullName, "actor.json");
        // Seven keys at frames 420, 424 … 444: Tab three times, Enter, then Tab twice and Enter
        // picks "ACTOR Runtime".
        var ann = lobby.Player(1000, Keys(420, "Tab", "Tab", "Tab", "Enter", "Tab", "Tab", "Enter"), "--auto-room", lobby.Room("SocialDeduction"), "--player-name", "Ann",
            "--actor-endpoint", runtime.Endpoint, "--actor-report", report, "--actor-observation-rate", "5");
        Assert.StartsWith("hello { \"gameId\": \"quabetra\"", runtime.Await("hello").line);
        var manifest = runtime.Await("manifest").line;
        foreach (string capability in new[] { "actor.standard.transform2d", "actor.standard.motion2d", "actor.standard.locomotion2d",
            "actor.standard.communication.send-message", "quabetra.room-membership", "quabetra.social-ready", "quabetra.social-cast-vote", "quabetra.social-task-step" })
            Assert.Contains($"\"capabilityId\": \"{capability}\"", manifest);
        var state = JsonNode.Parse(runtime.Await("observation", 0, "\"phase\": \"SOCIAL_PHASE_WAITING_FOR_PLAYERS\"").line.Substring("observation ".Length))["observations"].AsArray()
            .First(o => (string)o["capabilityId"] == "quabetra.social-match")["payload"];
        // The context object is left open: each command below appends its correlationId and closes
        // it, and then adds its own fields to the payload. The expiry is 10 s ahead, so all
        // commands must be sent within that time.
        string match = (string)state["matchId"], context = $"\"context\": {{\"matchId\": \"{match}\", \"phaseRevision\": {(string)state["phaseRevision"]}, \"expiresAtUnixMs\": {DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 10000}, \"connectionGeneration\": 1, ";
        // Later awaits look only at lines printed after this mark.
        int mark = runtime.Lines.Length;
        // This is the first command, so its result carries commandId "1". The NaN one below is
        // "2".
        runtime.Send("{\"capabilityId\": \"actor.standard.locomotion2d\", \"payload\": {\"desiredMoveX\": 1}}");
        runtime.Await("command_result", mark, "\"commandId\": \"1\"", "COMMAND_STATUS_ACCEPTED");
        // The character's x as the runtime observes it.
        static float X(string observation) => (float)JsonNode.Parse(observation.Substring("observation ".Length))["observations"].AsArray()
            .First(o => (string)o["capabilityId"] == "actor.standard.transform2d")["payload"]["x"];
        runtime.Await(l => l.StartsWith("observation") && X(l) > 0.3f, mark, "move east");
        runtime.Send("{\"capabilityId\": \"actor.standard.locomotion2d\", \"payload\": {\"desiredMoveX\": \"NaN\"}}");
        runtime.Send($"{{\"capabilityId\": \"actor.standard.communication.send-message\", \"payload\": {{\"channelId\": \"proximity\", \"text\": \"hello crew\", \"correlationId\": \"m1\", \"matchId\": \"{match}\"}}}}");
        runtime.Send($"{{\"capabilityId\": \"quabetra.social-ready\", \"payload\": {{{context}\"correlationId\": \"r1\"}}, \"ready\": true}}}}");
        runtime.Send($"{{\"capabilityId\": \"quabetra.social-cast-vote\", \"payload\": {{{context}\"correlationId\": \"v1\"}}, \"skip\": true}}}}");
        runtime.Await("command_result", mark, "\"commandId\": \"2\"", "COMMAND_STATUS_REJECTED", "InvalidMovement");
        runtime.Await("event", mark, "delivery-result", "\"correlationId\": \"m1\"", "communication_unavailable");
        runtime.Await("event", mark, "social-action-result", "\"correlationId\": \"r1\"", "\"accepted\": true", "ready_updated");
        runtime.Await("event", mark, "social-action-result", "\"correlationId\": \"v1\"", "\"accepted\": false", "invalid_request");
        // This waits for the player to finish its 1000 frames before awaiting the runtime's
        // "closed" line.
        string shown = ann.Result;
        runtime.Await("closed");
        // Five observations a second: between the game's first and last heartbeat (one a second).
        var seen = runtime.Lines.SkipWhile(l => !l.StartsWith("heartbeat")).ToList();
        seen = seen.Take(seen.FindLastIndex(l => l.StartsWith("heartbeat"))).ToList();
        double rate = seen.Count(l => l.StartsWith("observation")) / (double)seen.Count(l => l.StartsWith("heartbeat"));
        // The rate asked for is 5. The range allows for observations that land on either side of a
        // heartbeat.
        Assert.InRange(rate, 3.5, 6.5);
        Assert.Contains("[ui] [ACTOR Runtime ▾] @", shown);
        Assert.Contains("[ui] Connected", shown);
        var written = JsonNode.Parse(File.ReadAllText(report));
        Assert.Equal(("Runtime", false, "WaitingForPlayers"), ((string)written["mode"], (bool)written["keyboardEnabled"], (string)written["socialPhase"]));
        // Five commands were sent above, so at least five are counted.
        Assert.True((long)written["commands"] >= 5 && (long)written["observations"] > 0 && (float)written["position"]["x"] > 0.3f);
        Directory.Delete(Path.GetDirectoryName(report), true);
    }

    // A player who starts in a Sandbox room with --control-mode actor: the runtime's commands take a duty, send a station
    // message (accepted, received) and inspect the cooling (refused, no incident); "Human" in ControlModeView takes the
    // character back and the keys walk it.
    [Fact]
    public void APlayerStartsASandboxRoomUnderTheActorRuntimeAndTakesTheKeysBack()
    {
        string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        Environment.SetEnvironmentVariable("ACTOR_BRIDGE_TOKEN", token);
        using var lobby = new Lobby();
        using var runtime = new Runtime(token);
        string report = Path.Combine(Directory.CreateTempSubdirectory().FullName, "actor.json");
        // The runtime holds the character from the start. At frames 900 to 920, the keys pick
        // "Human", D then walks east from frame 1000 to 1060, and the dump comes at frame 1100.
        var bo = lobby.Player(1150, Keys(900, "Tab", "Tab", "Tab", "Enter", "Tab", "Enter") + "1000 down D\n1060 up D\n1100 dump\n", "--auto-room", lobby.Room("Sandbox"), "--player-name", "Bo",
            "--control-mode", "actor", "--actor-endpoint", runtime.Endpoint, "--actor-report", report);
        Assert.Contains("\"capabilityId\": \"quabetra.select-role\"", runtime.Await("manifest").line);
        string match = (string)JsonNode.Parse(runtime.Await("observation", 0, "quabetra.own-role").line.Substring("observation ".Length))["observations"].AsArray()
            .First(o => (string)o["capabilityId"] == "quabetra.own-role")["payload"]["matchId"];
        int mark = runtime.Lines.Length;
        runtime.Send($"{{\"capabilityId\": \"quabetra.select-role\", \"payload\": {{\"role\": \"CREW_ROLE_ENGINEER\", \"correlationId\": \"s1\", \"matchId\": \"{match}\"}}}}");
        runtime.Send($"{{\"capabilityId\": \"quabetra.inspect-cooling\", \"payload\": {{\"correlationId\": \"i1\", \"matchId\": \"{match}\"}}}}");
        runtime.Send($"{{\"capabilityId\": \"actor.standard.communication.send-message\", \"payload\": {{\"channelId\": \"station\", \"text\": \"hello station\", \"correlationId\": \"m1\", \"matchId\": \"{match}\", \"ttlMs\": 30000}}}}");
        runtime.Await("event", mark, "quabetra.role-result", "\"correlationId\": \"s1\"", "\"accepted\": true", "CREW_ROLE_ENGINEER");
        runtime.Await("event", mark, "quabetra.diagnostic-evidence", "\"correlationId\": \"i1\"", "\"accepted\": false", "incident_not_found");
        runtime.Await("event", mark, "delivery-result", "\"correlationId\": \"m1\"", "server_accepted");
        runtime.Await("event", mark, "message-received", "hello station");
        string shown = bo.Result;
        Assert.Contains("[ui] Choose local control", shown);
        // Only the keys could have moved the character this far east after the takeback.
        Assert.True(Players(shown).Last()[0].x > 2);
        var written = JsonNode.Parse(File.ReadAllText(report));
        Assert.Equal(("Human", true), ((string)written["mode"], (bool)written["keyboardEnabled"]));
        Directory.Delete(Path.GetDirectoryName(report), true);
    }

    // An observer ticket as the operator mints it: 002's ObserverTicketCodec with the lobby's join secret.
    static string ObserverTicket(string lobbyId, long expiresIn, string secret) => ObserverTicketCodec.Sign(JsonSerializer.Serialize(new ObserverTicketClaims
    {
        audience = ObserverTicketCodec.Audience, lobbyId = lobbyId, broadcastSessionId = Guid.NewGuid().ToString("N"), observerId = Guid.NewGuid().ToString("N"),
        gameVersion = "0.10.0", protocolVersion = "4", expiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn, nonce = Guid.NewGuid().ToString("N"),
        connectionGeneration = 1
    }, new JsonSerializerOptions { IncludeFields = true }), MatchSession.Secret(secret));

    // A broadcast observer of a Social room (--broadcast-observer --auto-room with ACTOR_OBSERVER_TICKET): it shows the
    // server's view of the match and acknowledges what it presents; the runtime at --actor-endpoint sees the presented view
    // and its quabetra.broadcast-select-view moves the camera to engineering; the probe picture and motion report are written.
    [Fact]
    public void ABroadcastObserverWatchesASocialMatchAndTheRuntimePicksTheView()
    {
        string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        Environment.SetEnvironmentVariable("ACTOR_BRIDGE_TOKEN", token);
        Environment.SetEnvironmentVariable("ACTOR_JOIN_SECRET", "arena test secret");
        using var lobby = new Lobby();
        using var runtime = new Runtime(token);
        string code = lobby.Room("SocialDeduction"), files = Directory.CreateTempSubdirectory().FullName;
        string lobbyId = (string)JsonNode.Parse(http.GetStringAsync(lobby.Api + "/" + code).Result)["lobbyId"];
        var ann = lobby.Player(1500, "", "--auto-room", code, "--player-name", "Ann");
        Thread.Sleep(3000);
        var watched = lobby.Start(1300, "1250 dump\n", new Dictionary<string, string>
        {
            ["ACTOR_OBSERVER_TICKET"] = ObserverTicket(lobbyId, 55, "arena test secret"),
            ["ACTOR_BROADCAST_PROBE_PNG"] = Path.Combine(files, "probe.png"), ["ACTOR_BROADCAST_MOTION_REPORT"] = Path.Combine(files, "motion.json")
        }, "--broadcast-observer", "--auto-room", code, "--actor-endpoint", runtime.Endpoint);
        Assert.Contains("\"capabilityId\": \"quabetra.broadcast-select-view\"", runtime.Await("manifest").line);
        var presented = JsonNode.Parse(runtime.Await("observation", 0, "quabetra.broadcast-presented-view").line.Substring("observation ".Length));
        var scope = presented["observations"].AsArray().First(o => (string)o["capabilityId"] == "quabetra.broadcast-presented-view")["payload"]["view"]["scope"];
        // The server lets a view stay 8 s before it may be changed.
        Thread.Sleep(9000);
        int mark = runtime.Lines.Length;
        // The scope is copied as the server presented it. A fresh correlation id and a 4 s expiry
        // go with it.
        runtime.Send($"{{\"capabilityId\": \"quabetra.broadcast-select-view\", \"payload\": {{\"scope\": {scope.ToJsonString()}, \"correlationId\": \"{Guid.NewGuid():N}\", " +
            $"\"anchorId\": \"engineering\", \"expiresAtUnixMs\": {DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 4000}}}}}");
        // The selected view is the second one after the first presented view, so its viewEpoch is
        // 2.
        runtime.Await("event", mark, "quabetra.broadcast-view-selection-result", "\"accepted\": true", "view_selected", "\"viewEpoch\": \"2\"");
        string shown = watched.Result;
        Assert.Contains("[ui] Broadcast · WaitingForPlayers", shown);
        Assert.Contains("[ui] View · main-hall", shown);
        Assert.Contains("[ui] View · engineering", shown);
        Assert.Contains("[scene] Main Camera active=true pos=(0.00, -6.54, -10.00)", shown);
        Assert.Contains(" UTC · Observed · Ann · main-hall", shown);
        var motion = JsonNode.Parse(File.ReadAllText(Path.Combine(files, "motion.json")));
        Assert.Equal("actor.broadcast-motion.v1", (string)motion["schema"]);
        Assert.True((long)motion["render"]["ack_completed"] > 0 && (long)motion["transport"]["client_views_accepted"] > 0);
        Assert.True(new FileInfo(Path.Combine(files, "probe.png")).Length > 0);
        // Ann's player must exit before the temporary files are deleted.
        ann.Wait();
        Directory.Delete(files, true);
    }

    [Fact]
    public void APlayerWhoseConnectionDropsReconnectsToItsSeat()
    {
        using var lobby = new Lobby();
        string code = lobby.Room("SocialDeduction");
        int game = (int)JsonNode.Parse(http.GetStringAsync(lobby.Api + "/" + code).Result)["gamePort"];
        // The player reaches the game server through a relay (MultiplayerProbe's --probe-relay-port) that drops the
        // connection five seconds in; then the menu's Reconnect resumes with the credential the server issued.
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        // The relay accepts only one connection. It pipes both ways, and after 5 s the `using`s
        // close both sockets, which drops the player's connection.
        var dropped = Task.Run(() =>
        {
            using var near = relay.AcceptTcpClient();
            using var far = new TcpClient("127.0.0.1", game);
            // These copies are not awaited; closing the sockets ends them.
            _ = near.GetStream().CopyToAsync(far.GetStream());
            _ = far.GetStream().CopyToAsync(near.GetStream());
            Thread.Sleep(5000);
        });
        string probe = Path.GetTempFileName();
        // The click at frame 840 is the menu's Reconnect. The dump at frame 1300 comes after it.
        string seen = lobby.Player(1400, Click(840, 640, 623) + "1300 dump\n", "--probe-role", "P", "--probe-output", probe,
            "--probe-relay-port", ((IPEndPoint)relay.LocalEndpoint).Port.ToString(), "--auto-room", code, "--player-name", "Ann").Result;
        dropped.Wait();
        relay.Stop();
        // The probe found the client's body kinematic, its motor off: the server alone simulates it.
        Assert.True((bool)JsonNode.Parse(File.ReadAllText(probe))["checks"].AsArray().First(c => (string)c["name"] == "Client physics remains non-authoritative")["passed"]);
        File.Delete(probe);
        int lost = seen.IndexOf("[ui] The connection to the game server was lost.");
        // The room header must show again after the loss message, not only before it.
        Assert.True(lost > 0 && seen.IndexOf($"[ui] ROOM {code}  ·  Ann", lost) > lost);
        // After the reconnect there is exactly one character: the seat was resumed, not
        // duplicated.
        Assert.Single(Players(seen).Last());
    }

    // The operator's two-client probe (--probe-role A and B, in a development build): each spawns with its name and moves its own
    // character, and B sees A's movement.
    [Fact]
    public void TheTwoClientProbeSeesBothPlayersMove()
    {
        using var lobby = new Lobby();
        string code = lobby.Room("Sandbox"), files = Directory.CreateTempSubdirectory().FullName;
        var ann = lobby.Player(1200, "", "--probe-role", "A", "--probe-output", Path.Combine(files, "A.json"), "--auto-room", code, "--player-name", "Ann");
        // A starts a second ahead, so B joins a room where A is already present.
        Thread.Sleep(1000);
        lobby.Player(1200, "", "--probe-role", "B", "--probe-output", Path.Combine(files, "B.json"), "--auto-room", code, "--player-name", "Bee").Wait();
        ann.Wait();
        var checks = new[] { "A", "B" }.SelectMany(role => JsonNode.Parse(File.ReadAllText(Path.Combine(files, role + ".json")))["checks"].AsArray())
            .Where(c => (bool)c["passed"]).Select(c => (string)c["name"]).ToList();
        // Each probe, A and B, must pass this check for its own character.
        Assert.Equal(2, checks.Count(c => c == "Owned input moves an independent character"));
        Assert.Contains("Remote authoritative movement is visible", checks);
        Directory.Delete(files, true);
    }

    // The admission MatchSession gives a Social game server: 002's signed join tickets, each fresh one once, in join order;
    // and observer tickets, signed for this lobby, fresh and used once.
    [Fact]
    public void TheGameServerRefusesForgedExpiredAndReusedTicketsKeepsTheJoinOrderAndAdmitsAnObserver()
    {
        Environment.SetEnvironmentVariable("ACTOR_JOIN_SECRET", "arena test secret");
        byte[] secret = MatchSession.Secret("arena test secret");
        var settings = ScriptableObject.CreateInstance<LobbyClientSettings>();
        string lobbyId = Guid.NewGuid().ToString("N");
        var holder = new GameObject("Network Manager");
        holder.SetActive(false);
        var manager = holder.AddComponent<NetworkManager>();
        holder.AddComponent<UnityTransport>();
        var session = holder.AddComponent<MatchSession>();
        // The private `settings` field is filled here because no scene assigns it in this test.
        typeof(MatchSession).GetField("settings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(session, settings);
        holder.SetActive(true);
        int port = FreePort();
        // Serve opens a Social room for four players on a free loopback port.
        session.Serve(new MatchSession.ServerSetting { lobbyId = lobbyId, roomCode = "ABCDEF", host = "127.0.0.1", gameMode = "SocialDeduction", port = port, maxPlayers = 4 });
        try
        {
            // Tickets differ only in name, expiry, signing key and their fresh nonce and actor id.
            // The versions come from the same settings the server checks.
            string Ticket(string name, long expiresIn, byte[] key) => JoinTicketCodec.Sign(JsonSerializer.Serialize(new JoinTicketClaims
            {
                lobbyId = lobbyId, playerName = name, gameVersion = settings.gameVersion, protocolVersion = settings.protocolVersion,
                expiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn, nonce = Guid.NewGuid().ToString("N"),
                actorId = Guid.NewGuid().ToString("N"), connectionGeneration = 1, resumeCredentialId = ""
            }, new JsonSerializerOptions { IncludeFields = true }), key);
            bool Admit(ulong client, string ticket)
            {
                var response = new NetworkManager.ConnectionApprovalResponse();
                // The approval callback is called directly, with no network in between.
                manager.ConnectionApprovalCallback(new NetworkManager.ConnectionApprovalRequest { ClientNetworkId = client, Payload = Encoding.UTF8.GetBytes(ticket) }, response);
                return response.Approved;
            }
            string ann = Ticket("Ann", 60, secret), bee = Ticket("Bee", 60, secret);
            // A ticket signed with another secret is refused.
            Assert.False(Admit(1, Ticket("Eve", 60, MatchSession.Secret("another secret"))));
            // A ticket that expired a second ago is refused.
            Assert.False(Admit(2, Ticket("Old", -1, secret)));
            Assert.True(Admit(3, ann));
            // Ann's ticket is used a second time, so it is refused.
            Assert.False(Admit(4, ann));
            Assert.True(Admit(5, bee));
            // Clients 3 and 5 were approved first and second. Client 4 was refused and gets
            // int.MaxValue.
            Assert.Equal((0, 1, int.MaxValue), (session.ApprovedJoinOrder(3), session.ApprovedJoinOrder(5), session.ApprovedJoinOrder(4)));
            Assert.True(session.TryGetApprovedPlayer(5, out var claims) && claims.playerName == "Bee");
            string watcher = ObserverTicket(lobbyId, 50, "arena test secret");
            Assert.False(Admit(6, ObserverTicket(lobbyId, 50, "another secret")));
            Assert.False(Admit(7, ObserverTicket(lobbyId, -1, "arena test secret")));
            Assert.False(Admit(8, ObserverTicket(Guid.NewGuid().ToString("N"), 50, "arena test secret")));
            Assert.True(Admit(9, watcher));
            Assert.False(Admit(10, watcher));
            // An admitted observer does not become a player.
            Assert.True(session.IsObserver(9) && !session.IsObserver(10) && !session.TryGetApprovedPlayer(9, out _));
            // A seat given up is free again, however many players have come and gone.
            var seats = new ResumeAdmissionRegistry(2, 1000);
            // Thirty-three fresh players in a row each get a seat only if the forfeited seats
            // before them were freed.
            for (ulong client = 1; client <= 33; client++)
            {
                var fresh = new JoinTicketClaims { actorId = Guid.NewGuid().ToString("N"), playerName = "Ann", connectionGeneration = 1, resumeCredentialId = "" };
                Assert.True(seats.TryAdmit(fresh, client, 0, out _, out _));
                seats.Disconnected(client, 0, forfeited: true);
            }
        }
        finally { manager.Shutdown(); UnityEngine.Object.DestroyImmediate(holder); }
    }

    // Sandbox: what a player's chat shows (the [ui] lines from T's sheet on).
    static string Chat(string shown) => shown.Substring(shown.IndexOf("[ui] Station communications"));

    [Fact]
    public void InTheSandboxChatAStationAndADirectMessageReachTheirRecipientsAndTheSenderSeesEachStage()
    {
        using var lobby = new Lobby();
        string code = lobby.Room("Sandbox");
        // Ann opens the chat with T and clicks Send with nothing typed; then sends a station message and a direct one.
        string keys = "300 down T\n301 up T\n" + Click(305, 640, 488) + Click(310, 640, 563) + Click(320, 640, 533) + "325 text all hands\n" + Click(330, 640, 503)
            + Click(400, 640, 548) + Click(410, 640, 503) + "415 text hello\n" + Click(420, 640, 473);
        var ann = lobby.Player(600, keys, "--auto-room", code, "--player-name", "Ann");
        var bee = lobby.Player(600, "300 down T\n301 up T\n", "--auto-room", code, "--player-name", "Bee");
        var cid = lobby.Player(600, "300 down T\n301 up T\n", "--auto-room", code, "--player-name", "Cid");
        string sent = Chat(ann.Result);
        Assert.Contains("[ui] [Send] @640,488 (disabled)", sent);
        // Each of the two messages shows Pending once.
        Assert.Equal(2, sent.Split("player claim · Pending").Length - 1);
        // The server's acceptance and the recipients' acknowledgement can reach Ann in one frame: one of the two shows it.
        Assert.Contains("player claim · Server accepted", sent);
        Assert.Contains("[ui] You · station · player claim · Receiving client acknowledged", sent);
        Assert.Contains("[ui] You · direct · player claim · Receiving client acknowledged", sent);
        // The direct message went to the one the "To" field named, and only to them.
        string to = sent.Split("[ui] To: ").Last().Split(' ')[0];
        var others = new Dictionary<string, string> { ["Bee"] = Chat(bee.Result), ["Cid"] = Chat(cid.Result) };
        Assert.Contains(to, others.Keys);
        foreach (var (name, shown) in others)
        {
            Assert.Contains("[ui] Ann · station · player claim\n[ui] all hands", shown);
            // Only the named recipient shows the direct message.
            Assert.Equal(name == to, shown.Contains("[ui] Ann · direct · player claim\n[ui] hello"));
        }
    }

    [Fact]
    public void AtTheSignalConsoleARoutineNoticeAndAnUrgentRecallReachEveryoneAndOneTooSoonIsRefused()
    {
        using var lobby = new Lobby();
        string code = lobby.Room("Sandbox");
        // Ann and Bee walk to the console (west, then south), open it from E's choices; Ann sends a routine notice, Bee an urgent
        // recall a third of a second later (refused), then again two seconds on.
        string walk = "300 down A\n384 up A\n390 down S\n432 up S\n450 down E\n451 up E\n" + Click(480, 640, 548);
        var ann = lobby.Player(800, walk + Click(490, 640, 548), "--auto-room", code, "--player-name", "Ann");
        // Bee's first urgent recall, at frame 510, falls too soon after Ann's notice at frame 490.
        // Her second, at frame 700, is accepted.
        var bee = lobby.Player(800, walk + Click(510, 640, 533) + Click(700, 640, 533), "--auto-room", code, "--player-name", "Bee");
        // Cid does nothing and must still receive both signals.
        var cid = lobby.Player(800, "", "--auto-room", code, "--player-name", "Cid");
        Assert.Contains("[ui] Station confirmed: Routine Notice", ann.Result);
        Assert.Contains("[ui] Please wait two seconds between signals.", bee.Result);
        Assert.Contains("[ui] Station confirmed: Urgent Recall", bee.Result);
        foreach (string shown in new[] { ann.Result, bee.Result, cid.Result })
        {
            Assert.Contains("[ui] Station · routine notice\n[ui] Routine station status update.", shown);
            Assert.Contains("[ui] Station · urgent recall\n[ui] All available personnel must return to Main Hall immediately.", shown);
        }
    }

    [Fact]
    public void TwoPlayersCalibrateWithTheCodeSentByDirectMessageAfterAWrongOneAndTheTechnicianCancelsTheNext()
    {
        using var lobby = new Lobby();
        string code = lobby.Room("Sandbox");
        // Ann walks to the diagnostic terminal (east, then north), starts with Bee, inspects, prepares the private message and sends
        // it; later she starts again.
        string coordinator = "300 down D\n384 up D\n390 down W\n432 up W\n450 down E\n451 up E\n" + Click(480, 640, 548) + Click(520, 640, 533)
            + Click(560, 640, 503) + Click(600, 640, 473) + Click(640, 640, 488) + Click(1150, 640, 623) + Click(1170, 640, 548) + Click(1190, 640, 533);
        var ann = lobby.Player(1300, coordinator, "--auto-room", code, "--player-name", "Ann");
        // Bee walks to the calibration console (south, then east) and reads her messages; once the code shows she opens the console,
        // submits it with a digit too many, then without it, and later cancels Ann's next calibration.
        string authorization = null;
        // The answer's click frames are absolute frame numbers.
        var bee = lobby.Player(1350, "300 down S\n486 up S\n490 down D\n535 up D\n600 down T\n601 up T\n", shown =>
        {
            // Answer once, and only after Ann's direct message shows its text.
            if (authorization != null || !shown.Contains("[ui] Ann · direct · player claim\n[ui] ")) return null;
            authorization = shown.Split("[ui] Ann · direct · player claim\n[ui] ")[1].Split('\n')[0];
            // First the code is submitted with an extra "0", which is refused. Then one Backspace
            // removes it and the code is submitted again.
            return Click(900, 640, 623) + Click(920, 640, 548) + Click(940, 640, 503) + $"945 text {authorization}0\n" + Click(950, 640, 488)
                + Click(1000, 640, 503) + "1005 down Backspace\n1006 up Backspace\n" + Click(1080, 640, 488) + Click(1250, 640, 533);
        }, "--auto-room", code, "--player-name", "Bee");
        // The code Bee read is the one Ann was given.
        Assert.Contains($"[ui] Your private authorization: {authorization}", ann.Result);
        Assert.Contains("[ui] You · direct · player claim · Receiving client acknowledged", ann.Result);
        Assert.Contains("[ui] Submit · invalid_authorization", bee.Result);
        Assert.Contains("[ui] Completed · Technician", bee.Result);
        Assert.Contains("[ui] Completed · Coordinator", ann.Result);
        Assert.Contains("[ui] Cancel · accepted", bee.Result);
        Assert.Contains("[ui] Cancelled · Coordinator", ann.Result);
    }

    // The incident's settings for a room (ACTOR_INCIDENT_CONFIG_DIRECTORY/<match>.json, the match being the lobby's id): circuit alpha
    // fails the given time after an engineer and a sheriff are on duty. The directory is set before the lobby starts its servers.
    static readonly string Scenarios = Directory.CreateTempSubdirectory().FullName;
    static void Scenario(Lobby lobby, string code, int delayMs)
    {
        // The file is named after the lobby's id, which is the match id the game server looks up.
        string match = (string)JsonNode.Parse(http.GetStringAsync(lobby.Api + "/" + code).Result)["lobbyId"];
        File.WriteAllText(Path.Combine(Scenarios, match + ".json"), $"{{\"seed\":1,\"naturalEnabled\":true,\"naturalDelayMs\":{delayMs},\"incidentTtlMs\":300000,\"repairDurationMs\":2000,\"activeCircuit\":\"alpha\"}}");
    }

    [Fact]
    public void TheCoolingIncidentIsInvestigatedByTheEngineerAndTheSheriffAfterACrewOverride()
    {
        // This must be set before the lobby starts, so the game servers it starts inherit the
        // directory.
        Environment.SetEnvironmentVariable("ACTOR_INCIDENT_CONFIG_DIRECTORY", Scenarios);
        using var lobby = new Lobby();
        string code = lobby.Room("Sandbox");
        // Circuit alpha fails 5 s after the engineer and the sheriff are on duty.
        Scenario(lobby, code, 5000);
        // Ann and Cid walk south to the cooling control and open it; Ann is the engineer, Cid stays crew and overrides circuit alpha.
        // Once the cooling fails Ann inspects it, starts a repair, cancels it, repairs again, and sends her diagnostic to the sheriff.
        string walk = "300 down S\n450 up S\n470 down E\n471 up E\n" + Click(490, 640, 548);
        var ann = lobby.Player(1550, walk + Click(520, 640, 413) + Click(900, 640, 533) + Click(940, 640, 518) + Click(960, 640, 503) + Click(1000, 640, 518)
            + Click(1160, 640, 488) + Click(1180, 640, 488), "--auto-room", code, "--player-name", "Ann");
        var cid = lobby.Player(1550, walk + Click(520, 640, 428) + Click(600, 640, 473), "--auto-room", code, "--player-name", "Cid");
        // Bee, at the security records beside her, is the sheriff; she reads the records, then her messages, and with the diagnostic's
        // id typed in she cites Cid's adjustment of alpha and reports manual interference.
        string evidence = null;
        var bee = lobby.Player(1550, "300 down E\n301 up E\n" + Click(320, 640, 548) + Click(520, 640, 398) + Click(900, 640, 533) + "1100 down T\n1101 up T\n", shown =>
        {
            if (evidence != null || !shown.Contains("[ui] Diagnostic evidence ")) return null;
            // The evidence id is the first word after "Diagnostic evidence ".
            evidence = shown.Split("[ui] Diagnostic evidence ")[1].Split(' ')[0];
            return Click(1400, 640, 623) + Click(1420, 640, 548) + Click(1440, 640, 518) + $"1445 text {evidence}\n" + Click(1460, 640, 443) + Click(1480, 640, 473);
        }, "--auto-room", code, "--player-name", "Bee");
        Assert.Contains("[ui] Engineer · cooling Failure · incident Active", ann.Result);
        Assert.Contains($"[ui] Diagnostic {evidence} · circuit alpha", ann.Result);
        Assert.Contains("[ui] Last · repair_started", ann.Result);
        Assert.Contains("[ui] Last · cooling_restored", ann.Result);
        Assert.Contains("[ui] You · direct · player claim · Receiving client acknowledged", ann.Result);
        Assert.Contains("[ui] Crew · cooling Operational · incident None\n[ui] Last · accepted", cid.Result);
        Assert.Contains("[ui] [✓ alpha · FlowAdjustment · Cid · confirmed]", bee.Result);
        Assert.Contains("[ui] Last · report_validated", bee.Result);
        foreach (string shown in new[] { bee.Result, cid.Result }) Assert.Contains("cooling Restored · incident Resolved", shown);
    }

    [Fact]
    public void TheSheriffCancelsTheCoolingInvestigation()
    {
        Environment.SetEnvironmentVariable("ACTOR_INCIDENT_CONFIG_DIRECTORY", Scenarios);
        using var lobby = new Lobby();
        string code = lobby.Room("Sandbox");
        // Here the failure comes after 1 s, well before Bee cancels at frame 550.
        Scenario(lobby, code, 1000);
        // Both open the security records where they start; Ann goes on duty as the engineer, Bee as the sheriff, who cancels.
        string open = "300 down E\n301 up E\n" + Click(320, 640, 548);
        var ann = lobby.Player(700, open + Click(360, 640, 413), "--auto-room", code, "--player-name", "Ann");
        // The click at frame 360 puts Bee on duty as sheriff, and the one at frame 550 cancels.
        var bee = lobby.Player(700, open + Click(360, 640, 398) + Click(550, 640, 443), "--auto-room", code, "--player-name", "Bee");
        Assert.Contains("[ui] Sheriff · cooling Failure · incident Active", bee.Result);
        Assert.Contains("[ui] Sheriff · cooling Failure · incident Cancelled\n[ui] Last · accepted", bee.Result);
        Assert.Contains("[ui] Engineer · cooling Failure · incident Cancelled", ann.Result);
    }
}
