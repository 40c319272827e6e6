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
    const string Api = "http://127.0.0.1:5080/api/v1/lobbies";
    const string Config = "{\"KillCooldownMs\":1000,\"DiscussionDurationMs\":4000,\"VotingDurationMs\":6000,\"WorkDurationMs\":2000,\"CalibrationStepMs\":500," +
        "\"SensorSampleDelayMs\":1000,\"SabotageCooldownMs\":1000,\"SabotageTimeoutMs\":30000,\"EmergencyCooldownMs\":1000,\"ReconnectGraceMs\":8000}";
    static readonly HttpClient http = new();
    static readonly string[] Names = { "Ann", "Bee", "Cat", "Dan" };

    static string Output(string name) { var output = new DirectoryInfo(AppContext.BaseDirectory); return Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", name, "bin", output.Parent.Name, output.Name, name + ".dll"); }

    // The match: the lobby and its room, the fixture written as the room is made, then the four players a second and a half apart
    // (so the join order holds), each with its key script; their screens, and the summary directory.
    static string[] Match(int frames, out string settings, params string[] keys)
    {
        settings = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Output("ArenaLobby"), "--player", Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll") }) start.ArgumentList.Add(arg);
        start.Environment["ACTOR_SOCIAL_CONFIG"] = Config;
        start.Environment["ACTOR_SOCIAL_FIXTURE_DIRECTORY"] = start.Environment["ACTOR_SOCIAL_SUMMARY_DIRECTORY"] = settings;
        using var lobby = Process.Start(start);
        try
        {
            Assert.StartsWith("lobby on", lobby.StandardOutput.ReadLine());
            lobby.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            var body = new StringContent("{\"displayName\":\"Social room\",\"gameMode\":\"SocialDeduction\",\"maxPlayers\":6,\"gameVersion\":\"0.10.0\",\"protocolVersion\":\"4\"}");
            var room = JsonNode.Parse(http.PostAsync(Api, body).Result.Content.ReadAsStringAsync().Result);
            File.WriteAllText(Path.Combine(settings, (string)room["lobbyId"] + ".json"), "{\"seed\":7}");
            string code = (string)room["roomCode"];
            for (int i = 0; i < 120 && (string)JsonNode.Parse(http.GetStringAsync(Api + "/" + code).Result)["status"] != "Ready"; i++) Thread.Sleep(250);
            return Names.Select((name, i) => { Thread.Sleep(i > 0 ? 1500 : 0); return ArenaTests.Player(frames, keys[i], "--auto-room", code, "--player-name", name); })
                .ToArray().Select(player => player.Result).ToArray();
        }
        finally { lobby.Kill(true); }
    }

    static string Click(int frame, int x, int y) => ArenaTests.Click(frame, x, y);
    const string Ready = "300 mouse 640 563\n301 mousedown left\n302 mouseup left\n";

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
        Assert.Contains("[ui] Impostor", screens[0]);
        Assert.All(screens.Skip(1), screen => Assert.Matches(@"\[ui\] Crew( · (Engineer|Sheriff))?\n", screen));
    }
}
