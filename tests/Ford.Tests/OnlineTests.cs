using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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

    static Process Player(string rooms, int frames, string keys)
    {
        var script = Path.GetTempFileName();
        File.WriteAllText(script, keys);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"), "--scene", "FordVillage", "--frames", frames.ToString(),
            "--keys", script, "--realtime", "-batchmode" }) start.ArgumentList.Add(arg);
        start.Environment["FORD_ROOMS_SERVER"] = rooms;
        return Process.Start(start);
    }

    static string Body(string dump, string path) =>
        dump.Split('\n').First(l => l.Contains("Village drawings/" + path + " active")).Split("pos=")[1][..14];

    [Fact]
    public void APlayerCreatesARoomAnotherJoinsFromTheListAndEachSeesTheOtherWalk()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var roomsDll = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "FordRooms", "bin", output.Parent.Name, output.Name, "FordRooms.dll");
        using var rooms = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { roomsDll, "--port", port.ToString(), "--player", Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll") },
            RedirectStandardOutput = true, UseShellExecute = false
        });
        try
        {
            Assert.StartsWith("rooms on", rooms.StandardOutput.ReadLine());
            string server = $"http://127.0.0.1:{port}";
            // Ilya names a room and creates it (he joins it); Z picks up the salt beside him, D walks him east; then he leaves
            // (F4, Leave).
            using var ilya = Player(server, 2510, Named("Ilya") + "180 mouse 530 509\n181 mousedown left\n182 mouseup left\n185 text Brod\n"
                + "240 mouse 874 509\n241 mousedown left\n242 mouseup left\n1500 down Escape\n1501 up Escape\n1550 dump\n1560 down Z\n1561 up Z\n1600 down D\n1700 up D\n2200 dump\n"
                + "2300 down F4\n2301 up F4\n2350 mouse 640 145\n2351 mousedown left\n2352 mouseup left\n2500 dump\n");
            // Marta refreshes the list, joins its first room and walks south (S).
            using var marta = Player(server, 2210, Named("Marta") + "900 mouse 909 393\n901 mousedown left\n902 mouseup left\n"
                + "1000 mouse 640 339\n1001 mousedown left\n1002 mouseup left\n1500 down Escape\n1501 up Escape\n1550 dump\n1800 down S\n1900 up S\n2200 dump\n");
            var seen = new[] { ilya, marta }.Select(p => Task.Run(() => p.StandardOutput.ReadToEnd())).ToArray();
            Task.WaitAll(seen);
            var ilyaDumps = seen[0].Result.Split("[scene] Main Camera ").Skip(1).ToArray();
            var martaDumps = seen[1].Result.Split("[scene] Main Camera ").Skip(1).ToArray();
            foreach (var dumps in new[] { ilyaDumps, martaDumps })
            {
                // Ilya is the room's first seat (the Traveller), Marta the second (the baker's figure): each moved in both worlds.
                Assert.NotEqual(Body(dumps[0], "Traveller")[..6], Body(dumps[1], "Traveller")[..6]);
                Assert.NotEqual(Body(dumps[0], "Baker")[7..], Body(dumps[1], "Baker")[7..]);
            }
            Assert.Equal(Body(ilyaDumps[1], "Traveller"), Body(martaDumps[1], "Traveller"));
            // His pick-up went to the room's world as a command, and its state took the salt off Marta's road too.
            bool Salt(string dump) => dump.Split('\n').Any(l => l.Contains("/Соль блуждающих огней ") && l.Contains("sprite=WispSalt"));
            Assert.True(Salt(martaDumps[0]));
            Assert.False(Salt(martaDumps[1]));
            // Having left, Ilya's village is his own again, back at the start.
            Assert.Equal("(27.94, -22.31", Body(ilyaDumps[2], "Traveller"));
        }
        finally { rooms.Kill(true); }
    }
}
