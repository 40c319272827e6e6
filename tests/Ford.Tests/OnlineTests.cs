using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The village online as players play it: the rooms stand-in, the headless world it starts for a room, and two players
// (their own processes, keeping to the clock) on the rooms page of the HUD. It shares the machine with no other player
// test, so that each process keeps to the clock.
[Collection("players")]
public class OnlineTests
{
    // F4 opens the rooms page; the name field is cleared of its default and filled in.
    static string Named(string name) =>
        "5 down F4\n6 up F4\n120 mouse 640 563\n121 mousedown left\n122 mouseup left\n"
        + string.Concat(Enumerable.Range(0, 6).Select(i => $"{124 + 2 * i} down Backspace\n{125 + 2 * i} up Backspace\n"))
        + $"140 text {name}\n";

    static Process Player(string rooms, int frames, string keys, params string[] more)
    {
        var script = Path.GetTempFileName();
        File.WriteAllText(script, keys);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"), "--scene", "FordVillage", "--frames", frames.ToString(),
            "--keys", script, "--realtime", "-batchmode" }.Concat(more)) start.ArgumentList.Add(arg);
        // The rooms address comes through the environment, and --realtime keeps each player to the
        // clock.
        start.Environment["FORD_ROOMS_SERVER"] = rooms;
        return Process.Start(start);
    }

    /// <summary>
    /// This takes the 14 characters after "pos=", for example "(27.94, -22.31". [..6] is then the
    /// first coordinate, "(27.94", and [7..] is the second, " -22.31". Both rest on that fixed
    /// width.
    /// </summary>
    static string Body(string dump, string path) =>
        dump.Split('\n').First(l => l.Contains("Village drawings/" + path + " active")).Split("pos=")[1][..14];

    // The rooms stand-in on a free port, its worlds started with the further arguments; its output carries the worlds' logs.
    static Process Rooms(out string server, params string[] worldArguments)
    {
        int port = ArenaTests.FreePort();
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var roomsDll = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "FordRooms", "bin", output.Parent.Name, output.Name, "FordRooms.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { roomsDll, "--port", port.ToString(), "--player", Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"), "--" }
            .Concat(worldArguments)) start.ArgumentList.Add(arg);
        var rooms = Process.Start(start);
        Assert.StartsWith("rooms on", rooms.StandardOutput.ReadLine());
        server = $"http://127.0.0.1:{port}";
        return rooms;
    }

    [Fact]
    public void APlayerCreatesARoomAnotherJoinsFromTheListAndEachSeesTheOtherWalk()
    {
        using var rooms = Rooms(out string server);
        // This task drains the rooms' output, worlds' logs included, until the seat-release line.
        // It returns null if the stream ends first.
        var expiry = Task.Run(() => { string line; while ((line = rooms.StandardOutput.ReadLine()) != null && !line.Contains("gives up the seat of Ilya")) { } return line; });
        try
        {
            // Ilya names a room and creates it (he joins it); Z picks up the salt beside him, D walks him east; then he leaves
            // (F4, Leave).
            using var ilya = Player(server, 2510, Named("Ilya") + "180 mouse 530 509\n181 mousedown left\n182 mouseup left\n185 text Brod\n"
                + "240 mouse 874 509\n241 mousedown left\n242 mouseup left\n1500 down Escape\n1501 up Escape\n1550 dump\n1560 down Z\n1561 up Z\n1600 down D\n1700 up D\n2200 dump\n"
                + "2300 down F4\n2301 up F4\n2350 mouse 640 145\n2351 mousedown left\n2352 mouseup left\n2500 dump\n");
            // Marta first asks for a room by a code that no room has, then refreshes the list, joins its first room and walks
            // south (S); she stays to see Ilya go.
            using var marta = Player(server, 2500, Named("Marta") + "600 mouse 559 455\n601 mousedown left\n602 mouseup left\n605 text ZZZZZZ\n"
                + "640 mouse 849 455\n641 mousedown left\n642 mouseup left\n900 mouse 909 393\n901 mousedown left\n902 mouseup left\n"
                + "1000 mouse 640 339\n1001 mousedown left\n1002 mouseup left\n1500 down Escape\n1501 up Escape\n1550 dump\n1800 down S\n1900 up S\n2200 dump\n");
            // Both outputs are read at once so that neither player stalls on a full pipe while the
            // other is read.
            var seen = new[] { ilya, marta }.Select(p => Task.Run(() => p.StandardOutput.ReadToEnd())).ToArray();
            Task.WaitAll(seen);
            // Text before the first camera line is dropped. The dumps are then frame 1550 for
            // index 0, 2200 for index 1 and, for Ilya only, 2500 for index 2.
            var ilyaDumps = seen[0].Result.Split("[scene] Main Camera ").Skip(1).ToArray();
            var martaDumps = seen[1].Result.Split("[scene] Main Camera ").Skip(1).ToArray();
            foreach (var dumps in new[] { ilyaDumps, martaDumps })
            {
                // Ilya is the room's first seat (the Traveller), Marta the second (the baker's figure): each moved in both worlds.
                Assert.NotEqual(Body(dumps[0], "Traveller")[..6], Body(dumps[1], "Traveller")[..6]);
                Assert.NotEqual(Body(dumps[0], "Baker")[7..], Body(dumps[1], "Baker")[7..]);
            }
            // At frame 2200 both players see Ilya at the same place.
            Assert.Equal(Body(ilyaDumps[1], "Traveller"), Body(martaDumps[1], "Traveller"));
            // His pick-up went to the room's world as a command, and its state took the salt off Marta's road too.
            bool Salt(string dump) => dump.Split('\n').Any(l => l.Contains("/Соль блуждающих огней ") && l.Contains("sprite=WispSalt"));
            Assert.True(Salt(martaDumps[0]));
            Assert.False(Salt(martaDumps[1]));
            // Having left, Ilya's village is his own again, back at the start.
            Assert.Equal("(27.94, -22.31", Body(ilyaDumps[2], "Traveller"));
            // The wrong code got the game's refusal; Marta's room list showed Ilya come and go.
            Assert.Contains("FORD_ROOMS Комнаты с таким кодом нет", seen[1].Result);
            // (.|\n)* lets the match span lines between the two lists.
            Assert.Matches("players: Ilya, Marta(.|\n)*players: Marta\n", seen[1].Result);
            // The world keeps his seat for a while, then gives it up.
            Assert.True(expiry.Wait(TimeSpan.FromSeconds(60)) && expiry.Result != null);
        }
        finally { rooms.Kill(true); }
    }

    // The game proof: the room's world plays the village scenario (a watch, pockets, shared items, torches, bread, the
    // crossbow, salt and snares, runes, a dropped connection that comes back to its seat, the wolf, the rescue, the council's
    // bell, speech, ballots and verdict) and each stage must be seen alike by both players and the world.
    [Fact]
    public void TheGameProofPassesOnBothPlayersAndTheWorld()
    {
        var receipts = Directory.CreateTempSubdirectory("ford-proof-").FullName;
        using var rooms = Rooms(out string server, "--ford-scenario", "village", "--ford-game-server-proof", Path.Combine(receipts, "world.json"));
        try
        {
            using var ilya = Player(server, 9000, Named("Ilya") + "180 mouse 530 509\n181 mousedown left\n182 mouseup left\n185 text Brod\n"
                + "240 mouse 874 509\n241 mousedown left\n242 mouseup left\n600 down Escape\n601 up Escape\n", "--ford-game-proof", Path.Combine(receipts, "ilya.json"), "--ford-proof-quit");
            using var marta = Player(server, 9000, Named("Marta") + "900 mouse 909 393\n901 mousedown left\n902 mouseup left\n"
                + "1000 mouse 640 339\n1001 mousedown left\n1002 mouseup left\n1150 down Escape\n1151 up Escape\n", "--ford-game-proof", Path.Combine(receipts, "marta.json"), "--ford-proof-quit");
            // The rooms' output is drained and never awaited, so the worlds' logs cannot fill its
            // pipe.
            Task.Run(() => rooms.StandardOutput.ReadToEnd());
            // Ilya has 150 s, and Marta at most 10 s more once he has quit.
            Assert.True(ilya.WaitForExit(150_000) && marta.WaitForExit(10_000));
            // The world writes its receipt after the players, so it gets up to 5 s more.
            for (int wait = 0; wait < 50 && !File.Exists(Path.Combine(receipts, "world.json")); wait++) Thread.Sleep(100);
            foreach (var receipt in new[] { "ilya", "marta", "world" })
                Assert.Contains("\"passed\": true", File.ReadAllText(Path.Combine(receipts, receipt + ".json")));
            Assert.Equal(0, ilya.ExitCode);
        }
        finally { rooms.Kill(true); }
    }
}
