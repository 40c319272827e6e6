/*
 * Runs the player on a scene with a key script whose lines start with a frame number, and reads
 * back its output. Lines that start with "[scene] " are grouped into dumps, and each time the root
 * object's line appears a new dump begins. "[gui]" lines carry the OnGUI text. Position and
 * Distance turn a dump line under the hamlet root into coordinates, so the tests can measure
 * walking, camera orbit, zoom and a torch's visibility across successive dumps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

// The Ford hamlet as the player runs it: a key script in, the printed scene and OnGUI text out.
[Collection("players")]
public class HamletTests
{
    const string Hamlet = "Ford Orbit/Ford hamlet/";

    // Runs the player on a scene (the hamlet unless named); returns the printed lines and each scene dump (path -> line).
    internal static (string[] lines, List<Dictionary<string, string>> dumps) Play(int frames, string keys, string scene = "FordOrbit", string root = "Ford Orbit")
    {
        // The script is passed by path with --keys and deleted once the player has exited.
        var script = Path.GetTempFileName();
        File.WriteAllText(script, keys);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"), "--scene", scene,
            "--frames", frames.ToString(), "--keys", script, "-batchmode" }) start.ArgumentList.Add(arg);
        using var player = Process.Start(start);
        // Standard output is read to the end before WaitForExit, so a full pipe cannot leave the
        // player blocked while the test waits.
        var lines = player.StandardOutput.ReadToEnd().Split('\n');
        player.WaitForExit();
        File.Delete(script);
        Assert.Equal(0, player.ExitCode);
        var dumps = new List<Dictionary<string, string>>();
        foreach (var line in lines.Where(l => l.StartsWith("[scene] ")))
        {
            // The path is the text between "[scene] " (8 characters) and " active=". For example,
            // "[scene] Ford Orbit active=True" yields "Ford Orbit".
            var path = line[8..line.IndexOf(" active=")];
            // Lines that come before the first root line are dropped, and TryAdd keeps the first
            // line when a path repeats within one dump.
            if (path == root) dumps.Add(new());
            if (dumps.Count > 0) dumps[^1].TryAdd(path, line);
        }
        return (lines, dumps);
    }

    static float[] Position(Dictionary<string, string> dump, string path)
    {
        var line = dump[Hamlet + path];
        // Skips past "pos=(" to the closing parenthesis. For example, "pos=(1.5, 0, -2)" parses to
        // [1.5, 0, -2]; the invariant culture keeps "." as the decimal point on any locale.
        var at = line.IndexOf("pos=(") + 5;
        return line[at..line.IndexOf(')', at)].Split(", ").Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>
    /// Zip pairs the coordinates, so extra entries in the longer array are ignored.
    /// </summary>
    static float Distance(float[] a, float[] b) => MathF.Sqrt(a.Zip(b, (x, y) => (x - y) * (x - y)).Sum());

    [Fact]
    public void TheHamletIsBuiltFromCode()
    {
        // Single fails unless the output held exactly one dump.
        var scene = Play(2, "1 dump").dumps.Single();
        foreach (var path in new[] { "Orbit camera", "Water meadow/Reeve's bridge", "Wayfarers Inn/Inn roof", "Dyers House", "Woodcutters Shed",
            "Ford Well", "Market Cart", "Inn yard fence", "Inn footprint", "Crossroads oil brazier", "Lamplighter/Walking figure" })
            Assert.True(scene.ContainsKey(Hamlet + path), path);
        Assert.Contains("material=Wayfarers Inn • Aseprite cels", scene[Hamlet + "Wayfarers Inn/Inn roof"]);
        Assert.Contains("sprite=Lamplighter", scene[Hamlet + "Lamplighter/Walking figure"]);
    }

    [Fact]
    public void TheLamplighterWalksAndTheInnWallStopsHim()
    {
        // Q turns the view north; W walks north past the inn's corner, A walks west into its east wall (x = -2.0).
        var dumps = Play(262, "2 down Q\n3 up Q\n60 dump\n60 down W\n140 up W\n140 dump\n141 down A\n260 up A\n260 dump").dumps;
        float[] start = Position(dumps[0], "Lamplighter"), north = Position(dumps[1], "Lamplighter"), west = Position(dumps[2], "Lamplighter");
        Assert.True(north[2] - start[2] > 3f, "W walks north");
        // The wall is at x = -2.0, so he must stop 0.2 to 0.3 short of it.
        Assert.InRange(west[0], -1.8f, -1.7f);
        // Walking west must leave his z exactly as it was after the northward walk.
        Assert.Equal(north[2], west[2]);
    }

    [Fact]
    public void TheViewTurnsAndZooms()
    {
        var (lines, dumps) = Play(122, "10 dump\n11 down E\n12 up E\n60 dump\n61 scroll 3\n120 dump");
        float[] man = Position(dumps[0], "Lamplighter");
        float[] before = Position(dumps[0], "Orbit camera"), turned = Position(dumps[1], "Orbit camera"), zoomed = Position(dumps[2], "Orbit camera");
        // Distinct keeps the order of first appearance, so the heading label must read СВ before
        // the turn and В after it, with no other order.
        Assert.Equal(new[] { "[gui] СВ", "[gui] В" }, lines.Where(l => l is "[gui] СВ" or "[gui] В").Distinct());
        Assert.True(Distance(before, turned) > 5f, "E orbits the camera");
        // The orbit keeps the camera's distance to the lamplighter within 0.1.
        Assert.Equal(Distance(before, man), Distance(turned, man), 0.1);
        Assert.True(Distance(zoomed, man) < Distance(turned, man) - 1f, "the wheel brings it closer");
    }

    [Fact]
    public void FLightsTheTorchBesideTheLamplighter()
    {
        // Walk south, then east along the lane to the unlit bridge-approach brazier, and press F.
        var (lines, dumps) = Play(254, "2 down Q\n3 up Q\n60 down S\n80 up S\n81 down D\n247 up D\n249 dump\n250 down F\n251 up F\n252 dump");
        const string flame = Hamlet + "Bridge approach oil brazier/Flame and embers";
        // The flame is hidden before F is pressed and shown after it.
        Assert.Contains(" hidden ", dumps[0][flame]);
        Assert.DoesNotContain(" hidden ", dumps[1][flame]);
        // The latest F prompt offers to put the torch out, and the earlier offer to light it must
        // also have been printed.
        Assert.Equal("[gui] F  •  Погасить факел", lines.Last(l => l.StartsWith("[gui] F")));
        Assert.Contains("[gui] F  •  Зажечь факел", lines);
    }
}
