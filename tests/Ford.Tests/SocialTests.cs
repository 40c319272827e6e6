using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

// A Social Deduction room played by four player processes (Ann, Bee, Cat, Dan, joining in that order) through the lobby stand-in,
// its game server reading the ACTOR_SOCIAL_* settings: short clocks, and a fixture whose seed deals Ann the Impostor.
[Collection("players")]
public class SocialTests
{
    /// <summary>
    /// The clocks are in milliseconds. The 8000 ms reconnect grace is the one the drop test works
    /// against. The resume test swaps "\"KillCooldownMs\":1000" by exact text, so that fragment
    /// must stay as written.
    /// </summary>
    const string Config = "{\"KillCooldownMs\":1000,\"DiscussionDurationMs\":4000,\"VotingDurationMs\":6000,\"WorkDurationMs\":2000,\"CalibrationStepMs\":500," +
        "\"SensorSampleDelayMs\":1000,\"SabotageCooldownMs\":1000,\"SabotageTimeoutMs\":30000,\"EmergencyCooldownMs\":1000,\"ReconnectGraceMs\":8000}";
    static readonly HttpClient http = new();
    static readonly string[] Names = { "Ann", "Bee", "Cat", "Dan" };


    // The match: the lobby and its room, the fixture written as the room is made, then the four players a second and a half apart
    // (so the join order holds), each with its key script; their screens, and the summary directory.
    static string[] Match(int frames, out string settings, params string[] keys) => Match(frames, out settings, null, keys);
    /// <summary>
    /// This overload uses the short clocks and gives no player extra arguments.
    /// </summary>
    static string[] Match(int frames, out string settings, Action<Process[]> meanwhile, params string[] keys) => Match(frames, out settings, Config, _ => Array.Empty<string>(), meanwhile, keys);
    static string[] Match(int frames, out string settings, string config, Func<int, string[]> args, Action<Process[]> meanwhile, params string[] keys)
    {
        // One temp folder serves as both the fixture directory and the summary directory.
        settings = Directory.CreateTempSubdirectory().FullName;
        using var lobby = new ArenaTests.Lobby(new() { ["ACTOR_SOCIAL_CONFIG"] = config, ["ACTOR_SOCIAL_FIXTURE_DIRECTORY"] = settings, ["ACTOR_SOCIAL_SUMMARY_DIRECTORY"] = settings });
        string code = lobby.Room("SocialDeduction");
        // The fixture is named after the room's lobby id, fetched by its code. It is written
        // before any player joins so the game server finds it when the match is dealt.
        File.WriteAllText(Path.Combine(settings, (string)JsonNode.Parse(http.GetStringAsync(lobby.Api + "/" + code).Result)["lobbyId"] + ".json"), "{\"seed\":7}");
        var players = new Process[4];
        // ToArray runs the lazy Select at once, so the joins happen in order 1.5 s apart, which is
        // 90 frames at 60 a second. players is also full before meanwhile sees it.
        var screens = Names.Select((name, i) => { Thread.Sleep(i > 0 ? 1500 : 0); return lobby.Player(frames, keys[i], out players[i], new[] { "--auto-room", code, "--player-name", name }.Concat(args(i)).ToArray()); }).ToArray();
        meanwhile?.Invoke(players);
        // This blocks until every player has finished and its screen is complete.
        return screens.Select(screen => screen.Result).ToArray();
    }

    static string Click(int frame, int x, int y) => ArenaTests.Click(frame, x, y);
    /// <summary>
    /// The key is held for `frames` frames; Key(1040, "D", 54) goes down at 1040 and up at 1094.
    /// </summary>
    static string Key(int frame, string key, int frames = 1) => $"{frame} down {key}\n{frame + frames} up {key}\n";
    // Walking covers about 2.5 units a second (60 frames); Ann's frame f is about Bee's f - 90, Cat's f - 180 and Dan's f - 270.
    static readonly string Ready = Click(450, 640, 563);

    [Fact]
    public void EveryPlayerMarksReadyInBoardingAndTheMatchStartsWithRolesDealt()
    {
        var screens = Match(900, out _, Ready, Ready, Ready, Ready);
        foreach (var screen in screens)
        {
            Assert.Contains("[ui] Boarding", screen);
            Assert.Contains("[ui] Readiness updated.", screen);
            Assert.Contains("[ui] Explore", screen);
        }
        // The fixture's seed deals the same way every run.
        Assert.Contains("[ui] Impostor", screens[0]);
        // The newline keeps plain Crew apart from "Crew · Sheriff" and "Crew · Engineer".
        Assert.Contains("[ui] Crew\n", screens[1]);
        Assert.Contains("[ui] Crew · Sheriff", screens[2]);
        Assert.Contains("[ui] Crew · Engineer", screens[3]);
    }

    // Bee steps east and Ann follows her, out of Cat's and Dan's sight (they went west): the only one offered is Bee, and Ann
    // eliminates her. Cat comes back, reports the body, writes in the meeting; Cat votes for someone, Ann and Dan skip, so no one is
    // ejected. Ann then eliminates Cat, and with one Crew left the Impostor reaches parity: every screen shows the summary. Cat
    // returns to the rooms and Dan starts a new expedition.
    [Fact]
    public void AnImpostorEliminatesInSightACrewmateReportsTheMeetingVotesAndTheMatchEndsWithTheSummary()
    {
        var screens = Match(2400, out string settings,
            Ready + Key(1040, "D", 54) + Key(1110, "E") + Click(1130, 640, 533) + Click(1700, 640, 548) + Click(1710, 640, 533) + Key(2100, "E") + Click(2120, 640, 533),
            Ready + Key(810, "D", 60),
            Ready + Key(720, "A", 120) + Key(980, "D", 180) + Key(1180, "E") + Click(1200, 640, 548) + Click(1260, 640, 488) + "1265 text Ann stood over Bee\n" +
                Click(1275, 640, 458) + Click(1520, 640, 623) + Click(1530, 640, 608) + Click(1540, 640, 533) + Click(2040, 640, 368),
            Ready + Key(630, "A", 120) + Click(1430, 640, 548) + Click(1440, 640, 533) + Click(1950, 640, 383));
        // The eliminate button is directly followed by the next task, so Bee is the only target
        // offered.
        Assert.Contains("[ui] [Eliminate nearby · Bee] @640,533\n[ui] Calibrate circuits", screens[0]);
        Assert.Contains("[ui] kill completed", screens[0]);
        Assert.Contains("[ui] [Report body · Bee] @640,548", screens[2]);
        Assert.Contains("[ui] Ann stood over Bee", screens[3]);
        foreach (var screen in new[] { screens[0], screens[2], screens[3] })
            Assert.Matches(@"\[ui\] No one was ejected.\n\[ui\] Skip\n\[ui\] 2 votes\n\[ui\] (Ann|Cat|Dan)\n\[ui\] 1 vote\n", screen);
        foreach (var screen in screens)
        {
            Assert.Contains("[ui] Impostor victory\n[ui] Impostor reached parity", screen);
            Assert.Contains("[ui] 2 eliminations · 1 reports · 1 meetings · 3 ballots", screen);
        }
        Assert.Contains("[ui] You left room ", screens[2]);
        // \1 requires the code Dan connects to, six word characters, to be the code in his new
        // room's header.
        Assert.Matches(@"\[ui\] Connecting to (\w{6})…\n(.*\n)*\[ui\] ROOM \1  ·  Dan", screens[3]);
        // Exactly one performance summary lands in the settings folder.
        Assert.Single(Directory.GetFiles(settings, "*.performance.json"));
    }

    // Bee holds the maintenance panel; Cat calibrates the engineering circuits step by step (each step shows the circuit to
    // select); Dan starts the sensor observation, cancels it, starts again and compares the samples (trying each answer in
    // turn). Ann sabotages life support and Cat, done with her circuits, repairs it; then Bee calls a meeting at the console.
    [Fact]
    public void CrewWorkTheStationTasksTheImpostorSabotagesLifeSupportACrewmateRepairsItAndAMeetingIsCalledAtTheConsole()
    {
        var screens = Match(2200, out _,
            Ready + Key(900, "A", 61) + Key(970, "S", 185) + Key(1160, "E") + Click(1500, 640, 533),
            Ready + Key(810, "A", 97) + Key(910, "W", 40) + Key(960, "E") + Click(1000, 640, 518) + Key(1300, "D", 100) + Click(1900, 640, 548),
            Ready + Key(720, "D", 61) + Key(790, "S", 117) + Key(920, "E") + Click(960, 640, 518) +
                string.Concat(Enumerable.Range(0, 6).Select(i => Click(1000 + 50 * i, 640, 488 - 15 * (i % 3)))) + Key(1340, "A", 124) + Key(1470, "S", 62) + Click(1560, 640, 533),
            Ready + Key(630, "D", 237) + Key(880, "W", 44) + Key(960, "E") + Click(1000, 640, 518) + Click(1080, 640, 458) + Click(1120, 640, 518) +
                Click(1200, 640, 503) + Click(1240, 640, 488) + Click(1280, 640, 473));
        Assert.Contains("[ui] Remain nearby · ", screens[1]);
        Assert.Matches(@"Step 1 / 3\n\[ui\] Select the indicated circuit: \w+\n(.*\n)*.*Step 2 / 3\n(.*\n)*.*Step 3 / 3\n", screens[2]);
        Assert.Contains("[ui] work cancelled", screens[3]);
        Assert.Matches(@"Sensor sample A: \d+ · B: \d+\n", screens[3]);
        Assert.Contains("[ui] Tasks 3/8", screens[0]);
        Assert.Contains("[ui] sabotage started", screens[0]);
        Assert.Matches(@"\[ui\] \[Repair life support\] @640,533\n(.*\n)*\[ui\] Work started. Stay near the panel.\n", screens[2]);
        foreach (var screen in screens)
        {
            Assert.Contains("[ui] LIFE SUPPORT · 30s", screen);
            // Repaired before the meeting: the emergency line goes, and the meeting is on every screen.
            Assert.True(screen.LastIndexOf("[ui] LIFE SUPPORT") < screen.IndexOf("[ui] Emergency meeting"));
        }
        Assert.Contains("[ui] Crew assembly called.", screens[1]);
    }

    // The player's connection to the game server drops: its sockets are destroyed (ss -K), as a lost network would close them.
    static void Drop(Process player)
    {
        // Runs ss and returns everything it printed, having waited for it to exit.
        static string Ss(string args) { using var ss = Process.Start(new ProcessStartInfo("ss", args) { RedirectStandardOutput = true, UseShellExecute = false }); string text = ss.StandardOutput.ReadToEnd(); ss.WaitForExit(); return text; }
        // With a state filter and -H, ss prints no State column or header, so field 2 is the local
        // address:port. The trailing comma keeps pid 12 from matching pid 123.
        foreach (var line in Ss("-tnpH state established").Split('\n').Where(line => line.Contains($"pid={player.Id},")))
            Ss($"-K sport = :{line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[2].Split(':').Last()}");
    }

    // Bee's and Cat's connections drop in exploration (the grace is 8 s). Bee reconnects at once and is back in her seat, Crew as
    // before; Cat tries after the grace and the game server refuses the seat.
    [Fact]
    public void APlayerWhoseConnectionDropsReconnectsWithinTheGraceAndKeepsHisSeatAndOneTooLateIsRefused()
    {
        // The sleep lands after the last player has joined and readied, in exploration. Bee tries
        // to reconnect at her frame 1200 and Cat at 1800, 600 frames (10 s) later, past the 8 s
        // grace.
        var screens = Match(2000, out _, players => { Thread.Sleep(14500); Drop(players[1]); Drop(players[2]); },
            Ready, Ready + Click(1200, 640, 623), Ready + Click(1800, 640, 623), Ready);
        Assert.Matches(@"\[ui\] Crew\n(.*\n)*\[ui\] The connection to the game server was lost.\n(.*\n)*\[ui\] \[Try reconnect · credential \d+s\] @640,623\n(.*\n)*\[ui\] Explore\n\[ui\] Crew\n", screens[1]);
        Assert.Contains("[ui] The seat could not be resumed.", screens[2]);
        Assert.DoesNotContain("The seat could not be resumed.", screens[1]);
    }

    // The operator's resume probe (--social-resume-report) on Ann, with a kill cooldown long enough for it: once it reports being
    // ready, her connection drops; the lobby refused her resume while she was still connected, she comes back to her seat.
    [Fact]
    public void TheResumeProbeVerifiesAResumeAfterADroppedConnection()
    {
        string report = Path.Combine(Directory.CreateTempSubdirectory().FullName, "resume.json");
        // With a 120 s kill cooldown Ann can eliminate no one while the probe runs. Only Ann gets
        // the probe argument.
        Match(6000, out _, Config.Replace("\"KillCooldownMs\":1000", "\"KillCooldownMs\":120000"), i => i == 0 ? new[] { "--social-resume-report", report } : Array.Empty<string>(), players =>
        {
            // Waits up to 150 s (600 × 250 ms) for the probe's ready marker, then up to 60 s for
            // it to complete. The players are then killed so Match can return their screens.
            for (int i = 0; i < 600 && !(File.Exists(report) && File.ReadAllText(report).Contains("ready_for_udp_blackhole")); i++) Thread.Sleep(250);
            Drop(players[0]);
            for (int i = 0; i < 240 && !File.ReadAllText(report).Contains("\"completed\": true"); i++) Thread.Sleep(250);
            foreach (var player in players) player.Kill();
        }, Ready, Ready, Ready, Ready);
        var written = JsonNode.Parse(File.ReadAllText(report));
        // All three report fields are compared at once as one tuple.
        Assert.Equal((true, true, "authoritative_resume_verified"), ((bool)written["connected_resume_rejected"], (bool)written["passed"], (string)written["reason_code"]));
    }

    // The privacy probe (--social-privacy-report) on Bee, whose character the ACTOR runtime drives (it readies her): Ann eliminates
    // two crewmates and the match ends; the probe saw the game's and the adapter's messages and no private or out-of-sight fact.
    [Fact]
    public void ThePrivacyProbeAuditsAMatchPlayedToItsEndUnderTheActorRuntime()
    {
        // The 24 random bytes become 48 hex characters. Set in this process's environment, the
        // token is inherited by the players started afterwards.
        string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        Environment.SetEnvironmentVariable("ACTOR_BRIDGE_TOKEN", token);
        using var runtime = new ArenaTests.Runtime(token);
        string report = Path.Combine(Directory.CreateTempSubdirectory().FullName, "privacy.json");
        // Bee has an empty key script because the runtime drives her; Ready comes from the message
        // sent below.
        var screens = Match(1800, out _, Config, i => i == 1 ? new[] { "--control-mode", "actor", "--actor-endpoint", runtime.Endpoint, "--social-privacy-report", report } : Array.Empty<string>(), _ =>
        {
            // The search starts at the current line count, so only a waiting-phase observation
            // arriving from now on matches. Its match payload supplies the match id and phase
            // revision, with 0 if the revision is absent.
            var state = JsonNode.Parse(runtime.Await("observation", runtime.Lines.Length, "SOCIAL_PHASE_WAITING_FOR_PLAYERS").line.Substring("observation ".Length))["observations"].AsArray()
                .First(o => (string)o["capabilityId"] == "quabetra.social-match")["payload"];
            // The request expires 10 s from now.
            runtime.Send($"{{\"capabilityId\": \"quabetra.social-ready\", \"payload\": {{\"context\": {{\"matchId\": \"{(string)state["matchId"]}\", \"phaseRevision\": {(string)state["phaseRevision"] ?? "0"}, " +
                $"\"expiresAtUnixMs\": {DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 10000}, \"connectionGeneration\": 1, \"correlationId\": \"r1\"}}, \"ready\": true}}}}");
        }, Ready + Key(1300, "E") + Click(1320, 640, 533) + Click(1450, 640, 518), "", Ready, Ready);
        Assert.Contains("[ui] Impostor victory", screens[0]);
        var written = JsonNode.Parse(File.ReadAllText(report));
        Assert.True((bool)written["passed"], written.ToJsonString());
        Assert.True((long)written["adapterWorldFrames"] > 0);
    }

    // Two probes in one match. Bee's (--social-protocol-fault-report) sends forged, expired, stale, self-targeted, replayed and
    // conflicting requests, starts and cancels the maintenance hold where she stands and, in the meeting she calls at the console,
    // tries to change her ballot. Ann's (--social-out-of-sight-kill-report), the Impostor, 90 s in, tries to eliminate one of the
    // crewmates seen at the start who has since gone west out of her sight.
    [Fact]
    public void TheProtocolFaultAndOutOfSightKillProbesSeeTheServerRefuse()
    {
        string reports = Directory.CreateTempSubdirectory().FullName, fault = Path.Combine(reports, "fault.json"), sight = Path.Combine(reports, "sight.json");
        // Ann runs the out-of-sight probe and Bee the fault probe. Cat and Dan walk west for 120
        // frames, about 5 units at 2.5 a second. The wait is up to 180 s (720 × 250 ms) for both
        // reports, then all players are killed.
        Match(7200, out _, Config, i => i switch { 0 => new[] { "--social-out-of-sight-kill-report", sight }, 1 => new[] { "--social-protocol-fault-report", fault }, _ => Array.Empty<string>() }, players =>
        {
            for (int i = 0; i < 720 && !new[] { fault, sight }.All(f => File.Exists(f) && File.ReadAllText(f).Contains("\"completed\": true")); i++) Thread.Sleep(250);
            foreach (var player in players) player.Kill();
        }, Ready, Ready + Key(810, "A", 97) + Key(910, "W", 40) + Key(1200, "E") + Key(1300, "D", 100) + Click(1900, 640, 548), Ready + Key(720, "A", 120), Ready + Key(630, "A", 120));
        foreach (var report in new[] { fault, sight }) Assert.True((bool)JsonNode.Parse(File.ReadAllText(report))["passed"], File.ReadAllText(report));
        Assert.Equal("authoritative_rejection_verified", (string)JsonNode.Parse(File.ReadAllText(sight))["outcome"]);
    }
}
