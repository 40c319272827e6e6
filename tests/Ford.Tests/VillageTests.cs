using System.Collections.Generic;
using System.Linq;
using Actor.Presentation;
using Xunit;

// The village as the player runs it: a key script in, the printed scene out; and the satchel's rules.
public class VillageTests
{
    const string Drawings = "Ford Village/Village drawings/";

    static List<Dictionary<string, string>> Play(int frames, string keys) => HamletTests.Play(frames, keys, "FordVillage", "Main Camera").dumps;

    static string Sprite(Dictionary<string, string> dump, string path) => dump[Drawings + path].Split(" sprite=")[1].Split(' ')[0];

    static float[] Position(Dictionary<string, string> dump, string path)
    {
        var line = dump[Drawings + path];
        var at = line.IndexOf("pos=(") + 5;
        return line[at..line.IndexOf(')', at)].Split(", ").Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    }

    [Fact]
    public void TheVillageIsBuiltFromItsLayoutAndTheTravellerWalks()
    {
        var dumps = Play(142, "5 dump\n10 down D\n70 up D\n75 dump\n80 down W\n140 up W\n141 dump");
        foreach (var path in new[] { "River valley", "Belfry", "Watermill", "RepairBridge", "Baker", "OilTorch", "Traveller" })
            Assert.True(dumps[0].ContainsKey(Drawings + path), path);
        Assert.Equal("Lamplighter_IdleSouth_0", Sprite(dumps[0], "Traveller"));
        float[] start = Position(dumps[0], "Traveller"), east = Position(dumps[1], "Traveller"), north = Position(dumps[2], "Traveller");
        Assert.True(east[0] - start[0] > 2f, "D walks east");
        Assert.True(north[1] - east[1] > 2f, "W walks north");
        Assert.StartsWith("Lamplighter_IdleNorth", Sprite(dumps[2], "Traveller"));
    }

    [Fact]
    public void NightFallsLightingTheLampsAndFLightsTheTorchAtHand()
    {
        // F at the torch beside the start; N three times skips to noon, dusk and night; Tab takes the next trade.
        var (lines, dumps) = HamletTests.Play(40, "5 dump\n8 down F\n9 up F\n10 down N\n11 up N\n13 down N\n14 up N\n16 down N\n17 up N\n20 down Tab\n21 up Tab\n30 dump",
            "FordVillage", "Main Camera");
        var torch = lines.Where(l => l.Contains("/OilTorch active=true pos=(28.28")).Select(l => l.Split(" sprite=")[1]).ToArray();
        Assert.StartsWith("OilTorch_Unlit", torch[0]);
        Assert.StartsWith("OilTorch_Lit", torch[1]);
        Assert.StartsWith("LampPost_Unlit", Sprite(dumps[0], "LampPost"));
        Assert.StartsWith("LampPost_Lit", Sprite(dumps[1], "LampPost"));
        Assert.StartsWith("Baker_", Sprite(dumps[1], "Traveller"));
    }

    [Fact]
    public void TheTravellerTakesDropsAndPicksUpFromTheSatchel()
    {
        // 2 takes the bread pocket in hand, B drops it on the road, Z picks it up again.
        var (lines, _) = HamletTests.Play(37, "5 dump\n10 down Digit2\n11 up Digit2\n15 dump\n20 down B\n21 up B\n25 dump\n30 down Z\n31 up Z\n35 dump",
            "FordVillage", "Main Camera");
        var dumps = string.Join("\n", lines).Split("[scene] Main Camera ").Skip(1).ToArray();
        bool Holds(string dump) => dump.Split('\n').Any(l => l.Contains("/В руке active") && !l.Contains(" hidden ") && l.Contains("sprite=Bread"));
        bool Lies(string dump) => dump.Contains("/Ржаной хлеб active=true");
        Assert.Equal(new[] { false, true, false, false }, dumps.Select(Holds));
        Assert.Equal(new[] { false, false, true, false }, dumps.Select(Lies));
    }

    [Fact]
    public void F2BringsASecondTravellerWhoTakesTheKeys()
    {
        var dumps = Play(82, "5 dump\n10 down F2\n11 up F2\n15 dump\n20 down D\n80 up D\n81 dump");
        Assert.False(dumps[0].ContainsKey(Drawings + "Спутник"));
        Assert.StartsWith("Baker_", Sprite(dumps[1], "Спутник"));
        Assert.True(Position(dumps[2], "Спутник")[0] - Position(dumps[1], "Спутник")[0] > 2f, "D walks the second traveller");
        Assert.Equal(Position(dumps[1], "Traveller"), Position(dumps[2], "Traveller"));
    }

    [Fact]
    public void TheSatchelStacksFillsPocketsAndTakesAllOrNothing()
    {
        var bag = new FordSatchel();
        Assert.Equal(12, bag.Add(FordItem.Bread, 12));
        Assert.Equal((9, 3), (bag.Count(0), bag.Count(1)));
        Assert.Equal(2, bag.Add(FordItem.Crossbow, 2));
        Assert.Equal((1, 15), (bag.Count(2), bag.RoomFor(FordItem.Bread)));
        Assert.False(bag.Take(FordItem.Bread, 13));
        Assert.Equal(12, bag.Total(FordItem.Bread));
        Assert.True(bag.Take(FordItem.Bread, 4));
        Assert.Equal((8, FordItem.None), (bag.Total(FordItem.Bread), bag.Item(1)));
        Assert.Equal(0, bag.Add(FordItem.None, 1));
    }

    [Fact]
    public void TheHandFollowsItsPocket()
    {
        var bag = new FordSatchel();
        bag.RestorePocket(4, FordItem.Flour, 2);
        bag.Select(3);
        Assert.Equal(-1, bag.Active);
        bag.Select(4);
        Assert.Equal(FordItem.Flour, bag.Equipped);
        bag.Move(4, 3);
        Assert.Equal((3, 2, 0), (bag.Active, bag.Count(3), bag.Count(4)));
        bag.Select(3);
        Assert.Equal(FordItem.None, bag.Equipped);
        bag.SelectNext();
        Assert.Equal(3, bag.Active);
        Assert.Equal(2, bag.RemoveAt(3, 5));
        Assert.Equal(-1, bag.Active);
    }
}
