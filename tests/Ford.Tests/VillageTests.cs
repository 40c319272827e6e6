using System;
using System.Collections.Generic;
using System.Linq;
using Actor.Presentation;
using Xunit;

// The village as the player runs it: a key script in, the printed scene out; and the satchel's rules.
[Collection("players")]
public class VillageTests
{
    const string Drawings = "Ford Village/Village drawings/";

    /// <summary>
    /// One dictionary per dump, keyed by drawing path. Where a path repeats only one line can
    /// survive, so repeated pieces need Dumps.
    /// </summary>
    static List<Dictionary<string, string>> Play(int frames, string keys) => HamletTests.Play(frames, keys, "FordVillage", "Main Camera").dumps;

    // The text of each scene dump, in order (where a path stands more than once, as the village's pieces of one kind do).
    static string[] Dumps(int frames, string keys) =>
        string.Join("\n", HamletTests.Play(frames, keys, "FordVillage", "Main Camera").lines).Split("[scene] Main Camera ").Skip(1).ToArray();

    /// <summary>
    /// The sprite is the word after " sprite=", up to the next space.
    /// </summary>
    static string Sprite(Dictionary<string, string> dump, string path) => dump[Drawings + path].Split(" sprite=")[1].Split(' ')[0];

    static float[] Position(Dictionary<string, string> dump, string path)
    {
        var line = dump[Drawings + path];
        // Skips "pos=(" (5 characters). "(28.28, -20.03)" gives [28.28, -20.03], parsed
        // invariantly so a culture's decimal comma can't break it.
        var at = line.IndexOf("pos=(") + 5;
        return line[at..line.IndexOf(')', at)].Split(", ").Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    }

    [Fact]
    public void TheVillageIsBuiltFromItsLayoutAndTheTravellerWalks()
    {
        // Keys run as "<frame> down|up <key>" or "<frame> dump". W is held for frames 10–70 and D
        // for 80–140, with dumps at 5, 75 and 141.
        var dumps = Play(142, "5 dump\n10 down W\n70 up W\n75 dump\n80 down D\n140 up D\n141 dump");
        foreach (var path in new[] { "River valley", "Belfry", "Watermill", "RepairBridge", "Baker", "OilTorch", "Traveller" })
            Assert.True(dumps[0].ContainsKey(Drawings + path), path);
        Assert.Equal("Lamplighter_IdleSouth_0", Sprite(dumps[0], "Traveller"));
        float[] start = Position(dumps[0], "Traveller"), north = Position(dumps[1], "Traveller"), east = Position(dumps[2], "Traveller");
        Assert.True(north[1] - start[1] > 2f, "W walks north");
        Assert.True(east[0] - north[0] > 2f, "D walks east");
        Assert.StartsWith("Lamplighter_IdleEast", Sprite(dumps[2], "Traveller"));
    }

    [Fact]
    public void NightFallsLightingTheLampsAndFLightsTheTorchAtHand()
    {
        // F at the torch beside the start; N three times skips to noon, dusk and night; Tab takes the next trade.
        var (lines, dumps) = HamletTests.Play(40, "5 dump\n8 down F\n9 up F\n10 down N\n11 up N\n13 down N\n14 up N\n16 down N\n17 up N\n20 down Tab\n21 up Tab\n30 dump",
            "FordVillage", "Main Camera");
        // There are several torches; the one at x 28.28 is the one by the start. Its lines come
        // from the dumps at 5 and 30, in that order.
        var torch = lines.Where(l => l.Contains("/OilTorch active=true pos=(28.28")).Select(l => l.Split(" sprite=")[1]).ToArray();
        Assert.StartsWith("OilTorch_Unlit", torch[0]);
        Assert.StartsWith("OilTorch_Lit", torch[1]);
        Assert.StartsWith("LampPost_Unlit", Sprite(dumps[0], "LampPost"));
        Assert.StartsWith("LampPost_Lit", Sprite(dumps[1], "LampPost"));
        // Tab changed the traveller's trade, so his body is now the baker's.
        Assert.StartsWith("Baker_", Sprite(dumps[1], "Traveller"));
        Assert.Contains(" hidden ", dumps[0][Drawings + "Night air"]);
        Assert.DoesNotContain(" hidden ", dumps[1][Drawings + "Night air"]);
    }

    [Fact]
    public void GustsBendTheTreesAndTheBirdsHop()
    {
        // Dumps every 10 frames from 10 to 710. A sprite seen in any dump counts.
        var keys = string.Join("\n", Enumerable.Range(1, 71).Select(i => i * 10 + " dump"));
        var (lines, _) = HamletTests.Play(722, keys, "FordVillage", "Main Camera");
        var shown = lines.Where(l => l.StartsWith("[scene] ")).Select(l => l.Split(" sprite=").Last().Split(' ')[0]).ToHashSet();
        Assert.Contains("Oak_Calm_0", shown);
        Assert.Contains(shown, s => s.StartsWith("Oak_GustEast") || s.StartsWith("Oak_GustWest"));
        Assert.Contains(shown, s => s.StartsWith("Magpie_Hop") || s.StartsWith("Robin_Hop") || s.StartsWith("Tit_Hop"));
        Assert.Contains(shown, s => s.StartsWith("Glowworm_Drift"));
    }

    [Fact]
    public void TheTravellerTakesDropsPicksUpAndEatsFromTheSatchel()
    {
        // 2 takes the bread pocket in hand, B drops it on the road, Z picks it up again; 2 and X eat it, and 2 finds the pocket empty.
        var dumps = Dumps(62, "5 dump\n10 down Digit2\n11 up Digit2\n15 dump\n20 down B\n21 up B\n25 dump\n30 down Z\n31 up Z\n35 dump\n"
            + "40 down Digit2\n41 up Digit2\n45 down X\n46 up X\n55 down Digit2\n56 up Digit2\n60 dump");
        // Holds means the hand drawing is visible with a bread sprite.
        bool Holds(string dump) => dump.Split('\n').Any(l => l.Contains("/В руке active") && !l.Contains(" hidden ") && l.Contains("sprite=Bread"));
        bool Lies(string dump) => dump.Contains("/Ржаной хлеб active=true");
        // One flag per dump, at 5, 15, 25, 35 and 60: in hand after 2, on the road after B, and
        // neither after Z nor after eating.
        Assert.Equal(new[] { false, true, false, false, false }, dumps.Select(Holds));
        Assert.Equal(new[] { false, false, true, false, false }, dumps.Select(Lies));
    }

    [Fact]
    public void F2BringsASecondTravellerWhoTakesTheKeys()
    {
        var dumps = Play(82, "5 dump\n10 down F2\n11 up F2\n15 dump\n20 down W\n80 up W\n81 dump");
        Assert.False(dumps[0].ContainsKey(Drawings + "Спутник"));
        Assert.StartsWith("Baker_", Sprite(dumps[1], "Спутник"));
        Assert.True(Position(dumps[2], "Спутник")[1] - Position(dumps[1], "Спутник")[1] > 2f, "W walks the second traveller");
        // The first traveller stays exactly where he was while the keys drive the second.
        Assert.Equal(Position(dumps[1], "Traveller"), Position(dumps[2], "Traveller"));
    }

    [Fact]
    public void TheMarkedTravellerTakesThreeRunesAndBecomesTheWolfOnlyAtNight()
    {
        // Space at the east, west and south altars beside the start; T by day is refused; N three times to night, then T.
        var dumps = Dumps(232, "10 down D\n35 up D\n40 down Space\n41 up Space\n45 down A\n95 up A\n100 down Space\n101 up Space\n"
            + "105 down D\n130 up D\n135 down S\n170 up S\n175 down Space\n176 up Space\n177 down T\n178 up T\n179 dump\n"
            + "180 down N\n181 up N\n183 down N\n184 up N\n186 down N\n187 up N\n190 down T\n191 up T\n230 dump");
        int Emptied(string dump) => dump.Split('\n').Count(l => l.Contains("/Рунный алтарь active") && l.Contains("sprite=RuneCairn_Empty"));
        string Body(string dump) => dump.Split('\n').First(l => l.Contains("/Traveller active")).Split(" sprite=")[1];
        // At 179 two altars show empty and the daytime T leaves the lamplighter's body. At 230,
        // after three Ns and T, all three are empty and the body is the wolf's.
        Assert.Equal(2, Emptied(dumps[0]));
        Assert.StartsWith("Lamplighter_", Body(dumps[0]));
        Assert.Equal(3, Emptied(dumps[1]));
        Assert.StartsWith("Werewolf_", Body(dumps[1]));
    }

    // Runs a key script of Keys/ to its last frame; returns the text of each scene dump.
    static string[] PlayScript(string name)
    {
        var keys = System.IO.File.ReadAllText(System.IO.Path.Combine(System.AppContext.BaseDirectory, "Keys", name + ".keys"));
        // Only lines starting with a digit carry a frame. The run goes two frames past the last
        // one: a last "230 dump" gives 232 frames.
        int last = keys.Split('\n').Where(l => l.Length > 0 && char.IsDigit(l[0])).Max(l => int.Parse(l.Split(' ')[0]));
        return Dumps(last + 2, keys);
    }

    // The same, by the frame each dump was taken at.
    static Dictionary<int, string> PlayScriptByFrame(string name)
    {
        var keys = System.IO.File.ReadAllLines(System.IO.Path.Combine(System.AppContext.BaseDirectory, "Keys", name + ".keys"));
        // Dump frames in ascending order are paired with dumps in print order. A frame listed
        // twice would make ToDictionary throw.
        var frames = keys.Where(l => l.EndsWith(" dump") && char.IsDigit(l[0])).Select(l => int.Parse(l.Split(' ')[0])).OrderBy(f => f);
        return frames.Zip(PlayScript(name)).ToDictionary(p => p.First, p => p.Second);
    }

    /// <summary>
    /// Any visible line with the path whose sprite begins with the given text.
    /// </summary>
    static bool Shows(string dump, string path, string sprite) =>
        dump.Split('\n').Any(l => l.Contains(path) && !l.Contains(" hidden ") && l.Contains(" sprite=" + sprite));

    // Each trade at its bench (the bench's answer is dealt at random; each script tries them in turn): the work done shows.
    [Theory]
    [InlineData("carpenter", "/RepairBridge ", "RepairBridge_Repaired")]
    [InlineData("lamplighter", "/OilTorch active=true pos=(21.88, -20.03", "OilTorch_Lit")]
    [InlineData("baker", "/Ржаной хлеб ", "Bread")]
    [InlineData("herbalist", "/Льняная повязка ", "Bandage")]
    [InlineData("bellkeeper", "/В руке ", "WispSalt")]
    [InlineData("miller", "/В руке ", "Flour")]
    public void EachTradeFinishesItsWorkAtTheBench(string trade, string path, string sprite)
    {
        var dumps = PlayScript(trade);
        Assert.False(Shows(dumps[0], path, sprite), "before the bench");
        Assert.True(Shows(dumps[^1], path, sprite), "after the bench");
    }

    [Fact]
    public void AJointSetInTheWrongPlaceLeavesTheBridgeBroken()
    {
        var dumps = PlayScript("carpenter_wrong");
        Assert.True(Shows(dumps[^1], "/RepairBridge ", "RepairBridge_Broken"));
        Assert.True(Shows(dumps[^1], "/Traveller ", "Carpenter_Work"), "the bench stays open");
    }

    /// <summary>
    /// The raw position text is compared, so equality means the exact same printed position.
    /// </summary>
    static string Place(string dump, string path) => dump.Split('\n').First(l => l.Contains(path)).Split("pos=")[1].Split(')')[0];

    [Fact]
    public void TheBellCallsTheCouncilAtDuskAndItsBallotExilesOne()
    {
        // F3 starts the watch; C at the belfry door is refused by day and rings at dusk; at the fire Глеб is accused in
        // speech by both travellers (F2 hands the voice over) and each casts a ballot.
        var dumps = PlayScript("council");
        Assert.True(Shows(dumps[1], "/Belfry ", "Belfry_Still"), "no council by day");
        Assert.False(Shows(dumps[1], "/У совещательного огня", ""));
        Assert.True(Shows(dumps[3], "/Belfry ", "Belfry_Ring"));
        Assert.True(Shows(dumps[4], "/У совещательного огня · Carpenter ", ""), "the village gathers at the fire");
        Assert.True(Shows(dumps[7], "/Помост · изгнанник ", "Remembered"), "the verdict exiles one");
    }

    [Fact]
    public void AnOrderFromTheJobsBookPaysItsReward()
    {
        // The bell keeper drops his bread, walks the stops of each of his eight orders (one was dealt at random; the oil he
        // holds goes once the order that wants it has had its turn), then looks in each pocket.
        var dumps = PlayScript("jobs");
        var rewards = new[] { "Copper", "Glass", "Cloth", "WispSalt", "SilverDust", "Bread", "Oil" };
        // The last five dumps look in each pocket once; a reward in any of them passes.
        Assert.Contains(dumps[^5..], dump => rewards.Any(reward => Shows(dump, "/В руке ", reward)));
    }

    [Fact]
    public void TheMarketSellsMakesAndSalvagesByDayAndIsShutAtNight()
    {
        // Enter at the witch's counter opens her stall (walking stops), a click buys cloth; the engineer makes it into
        // bandages; F5 empties the salvage box. At night Enter opens nothing and W walks on.
        var dumps = PlayScript("market");
        // The same position across dumps 1 and 2 shows that the open stall stopped the walk.
        Assert.Equal(Place(dumps[1], "/Traveller "), Place(dumps[2], "/Traveller "));
        Assert.True(Shows(dumps[3], "/В руке ", "Cloth"));
        Assert.True(Shows(dumps[5], "/В руке ", "Bandage"));
        Assert.False(Shows(dumps[0], "/Утиль ", "SalvageBoxEmpty"));
        Assert.True(Shows(dumps[7], "/Утиль ", "SalvageBoxEmpty"));
        var night = PlayScript("market_night");
        Assert.NotEqual(Place(night[0], "/Traveller "), Place(night[1], "/Traveller "));
    }

    static string[] Lines(string dump, string path) => dump.Split('\n').Where(l => l.Contains(path)).ToArray();

    [Fact]
    public void TrackingSaltLeavesTheMarkedResidentsPrints()
    {
        // Z picks up the salt lying by the start, 4 takes it in hand, X casts it at the baker walking nearby.
        var dumps = PlayScript("salt");
        Assert.True(Shows(dumps[0], "/В руке ", "WispSalt"));
        // The first 14 characters of each print's position tell places apart, and at least two
        // distinct places are required.
        Assert.True(dumps.Skip(1).SelectMany(d => Lines(d, "/След на земле ")).Select(l => l.Split("pos=")[1][..14]).Distinct().Count() >= 2,
            "the prints follow his walk");
    }

    [Fact]
    public void ASnareHoldsWhoeverStepsInIt()
    {
        // The traveller lays the snare ahead (4, X), walks off and back onto it, and can't walk away for its seven seconds.
        var dumps = PlayScript("snare");
        Assert.True(Shows(dumps[0], "/Верёвочная петля ", "Петля расставлена"));
        Assert.True(Shows(dumps[2], "/Верёвочная петля ", "Петля стянулась"));
        Assert.Equal(Place(dumps[2], "/Traveller "), Place(dumps[3], "/Traveller "));
        Assert.NotEqual(Place(dumps[3], "/Traveller "), Place(dumps[4], "/Traveller "));
    }

    [Fact]
    public void ABoltFromTheCrossbowHoldsTheOneItHits()
    {
        // The bolts and the crossbow picked up; F2 brings a companion, whom the first traveller shoots (numpad 5, O);
        // the companion can't walk for the bolt's four seconds.
        var dumps = PlayScript("bolt");
        Assert.Contains(dumps.Skip(2).Take(5), d => Shows(d, "/Тупой болт ", "Тупой болт в полёте"));
        // Still in place from dump 1 to dump 8, and moving again by dump 9.
        Assert.Equal(Place(dumps[1], "/Спутник "), Place(dumps[8], "/Спутник "));
        Assert.NotEqual(Place(dumps[8], "/Спутник "), Place(dumps[9], "/Спутник "));
    }

    [Fact]
    public void TheWolfWoundsAResidentAndABandageRescuesHim()
    {
        // Three runes, night and T; the wolf lunges (Space) at the bell keeper; F2's companion bandages him (R).
        var dumps = PlayScript("wolf_rescue");
        bool Wounded(string dump) => Shows(dump, "/BellKeeper ", "BellKeeper_Wounded");
        Assert.StartsWith("Werewolf_", Lines(dumps[1], "/Traveller ")[0].Split("sprite=")[1]);
        Assert.False(Wounded(dumps[1]));
        Assert.Contains(dumps.Skip(2).Take(4), Wounded);
        Assert.Contains(dumps.Skip(7).Take(4), d => Shows(d, "/Спутник ", "Baker_Rescue"));
        Assert.False(Wounded(dumps[^1]));
    }

    // A watch of two travellers (F2, then LeftShift+F3: a duel, so the watch runs on night after night). The patrol is
    // called at random (a quarter of the nights) at dusk: each of 30 days walks into the first patrol route after the
    // briefing, dumping and pressing R (a wound from a guard's bolt is bandaged) through the patrol.
    static string PatrolKeys(int days)
    {
        // LeftShift is held across the F3 press to start the duel watch.
        var keys = new List<string> { "5 down F2", "7 up F2", "20 down LeftShift", "22 down F3", "24 up F3", "26 up LeftShift", "60 dump" };
        for (int day = 0; day < days; day++)
        {
            // Each day is 10800 frames from frame 22. For day 1 the dump falls at 15522, W is held
            // 16152–16622, and R is tapped every 60 frames from 16474.
            int start = 22 + day * 10800;
            keys.Add($"{start + 4700} dump");
            keys.Add($"{start + 5330} down W");
            keys.Add($"{start + 5800} up W");
            for (int frame = start + 5600; frame < start + 9200; frame += 12) keys.Add($"{frame} dump");
            for (int frame = start + 5652; frame < start + 9300; frame += 60) { keys.Add($"{frame} down R"); keys.Add($"{frame + 2} up R"); }
        }
        // Within a day the dump loop and the R loop overlap, so all keys are put in frame order.
        return string.Join("\n", keys.OrderBy(k => int.Parse(k.Split(' ')[0])));
    }

    [Fact]
    public void ThePatrolCalledAtDuskWalksItsRoutesAndShootsWhomItSees()
    {
        var keys = PatrolKeys(30);
        // Runs exactly 30 days: 22 + 30 × 10800 = 324022 frames.
        var dumps = Dumps(22 + 30 * 10800, keys);
        var guards = dumps.SelectMany(d => Lines(d, "/Дружинник ")).ToArray();
        Assert.True(guards.Select(l => l.Split("pos=")[1][..14]).Distinct().Count() > 10, "the guards walk their routes");
        Assert.Contains(guards, l => l.Contains("sprite=WatchGuard_Aim"));
        Assert.Contains(dumps, d => Shows(d, "/Болт дружины ", "Тупой болт в полёте"));
        Assert.Contains(dumps, d => Shows(d, "/Traveller ", "Baker_Rescue"));
    }

    // Watches of two travellers (F2, LeftShift+F3: a duel; half the nights are a vampire's): both take the east, west and
    // south runes (only the marked one gets them); at night T with each (F2 between; it is refused during a change, so the
    // keys stay with the monster); three lunges end the watch at dawn; the monster walks to the ferry roost and presses X,
    // then tries the roost the fire seats are near (where a patrol night puts the travellers).
    static string BatKeys(int watches)
    {
        var keys = new List<string> { "5 down F2", "7 up F2" };
        // A key is held for the given number of frames. Walk leaves three frames after the release
        // before the next key.
        void Key(int frame, string key, int hold = 1) { keys.Add($"{frame} down {key}"); keys.Add($"{frame + hold} up {key}"); }
        int Walk(int frame, string key, int hold) { Key(frame, key, hold); return frame + hold + 3; }
        // East by the given count to the first altar, 50 west, then 25 east and 35 south to the
        // third, with Space at each.
        int Runes(int f, int east)
        {
            f = Walk(f, "D", east); Key(f, "Space"); f += 5;
            f = Walk(f, "A", 50); Key(f, "Space"); f += 5;
            f = Walk(f, "D", 25); f = Walk(f, "S", 35); Key(f, "Space");
            return f + 5;
        }
        for (int watch = 0; watch < watches; watch++)
        {
            int start = 22 + watch * 10800;
            // LeftShift goes down two frames before F3 and comes up at start + 4, after F3's
            // release at start + 2.
            keys.Add($"{start - 2} down LeftShift"); Key(start, "F3", 2); keys.Add($"{start + 4} up LeftShift");
            int f = Runes(start + 60, 25) + 5;
            Key(f, "F2", 2);
            Runes(f + 10, 11);
            // The night's keys start at a fixed offset, however long the rune runs took.
            f = start + 5450;
            Key(f, "T"); f += 150;
            Key(f, "F2", 2); f += 10; Key(f, "T"); f += 5; Key(f, "F2", 2); f += 155;
            Key(f, "Space"); f += 75;
            f = Walk(f, "D", 3); f = Walk(f, "S", 13); Key(f, "Space"); f += 75;
            f = Walk(f, "W", 26); Key(f, "Space"); f += 75;
            f = Walk(f, "S", 13);
            f = Walk(f, "D", 175); f = Walk(f, "W", 13) + 5;
            Key(f, "X");
            // Dumps every 6 frames for the 160 frames after X.
            for (int g = f + 2; g < f + 160; g += 6) keys.Add($"{g} dump");
            f = Walk(f + 165, "D", 55); f = Walk(f, "W", 20) + 5;
            Key(f, "X");
            for (int g = f + 2; g < f + 160; g += 6) keys.Add($"{g} dump");
        }
        return string.Join("\n", keys.OrderBy(k => int.Parse(k.Split(' ')[0])));
    }

    [Fact]
    public void TheVampireFliesAsABatFromRoostToRoost()
    {
        var dumps = Dumps(22 + 14 * 10800, BatKeys(14));
        Assert.Contains(dumps, d => Shows(d, "/Стая у переправы", "BatFlight_Flight"));
        Assert.Contains(dumps, d => Shows(d, "/Traveller ", "Vampire_"));
    }

    [Fact]
    public void TheMarketRefusesARecipeWithoutItsIngredientsAndABuyWithoutCoins()
    {
        // The bandage dropped, the engineer's bandages (a cloth and a coin) are refused; at the witch, cloth (2 of the 3
        // coins) is bought and resin (2) refused; back at the engineer the bandages are made. After each step digits 1-5
        // take each pocket in hand in turn.
        var dumps = PlayScript("market_rules");
        bool Holds(int dump, string item) => Shows(dumps[dump], "/В руке ", item);
        Assert.False(Holds(4, ""), "no bandages without cloth");
        Assert.True(Holds(10, "Cloth"));
        Assert.False(Holds(11, "") || Holds(12, ""), "no resin for the last coin");
        Assert.True(Holds(16, "Bandage"));
    }

    [Fact]
    public void TheCouncilExilesNobodyWhenAllAbstainAndRefusesAVoteForOneself()
    {
        // A duel watch (no wolf among the residents to accuse anyone): with every ballot blank nobody is exiled; when a
        // traveller votes for his own seat the ballot isn't cast, and the verdict waits for the other one's vote.
        var none = PlayScriptByFrame("council_none");
        Assert.False(Shows(none[5500], "/Помост · изгнанник ", "Remembered"));
        Assert.True(Shows(none[5860], "/Carpenter ", "Carpenter_"), "Глеб stays");
        var self = PlayScriptByFrame("council_self");
        Assert.False(Shows(self[5680], "/Помост · изгнанник ", "Remembered"));
        Assert.True(Shows(self[5740], "/Помост · изгнанник ", "Remembered"));
    }

    // A duel watch (F2, F2, LeftShift+F3) whose lamplighter stands at (x, y) every night from before the patrol's release
    // (a first patrol night releases at 5338 + 10800 d) to the next dawn: S to the south edge, A to the west edge, then D
    // and W for fixed counts (1.3 px a frame).
    static string SentryKeys(float x, float y, int days)
    {
        // Counts frames of D and W at 1.3 px a frame from the corner the edges meet at. x = 968
        // gives round(964.5 / 1.3) = 742 D frames. y = 880 gives round(394.2 / 1.3) = 303 W
        // frames, and y = 920 gives 272.
        int east = (int)MathF.Round((x - 3.5f) / 1.3f), north = (int)MathF.Round((1274.2f - y) / 1.3f);
        var keys = new List<string> { "10 down F2", "12 up F2", "20 down F2", "22 up F2", "30 down LeftShift", "32 down F3", "34 up F3", "36 up LeftShift",
            "60 down S", "90 up S", "93 down D", "150 up D" };
        void Stand(int start)
        {
            // 450 frames of S and 900 of A reach the edges, with 3-frame gaps between keys.
            keys.AddRange(new[] { $"{start} down S", $"{start + 450} up S", $"{start + 453} down A", $"{start + 1353} up A",
                $"{start + 1356} down D", $"{start + 1356 + east} up D", $"{start + 1359 + east} down W", $"{start + 1359 + east + north} up W" });
        }
        Stand(160);
        for (int day = 0; day < days; day++)
        {
            int release = 5338 + day * 10800;
            // The traveller is placed again each day from 150 frames before the release, with
            // dumps every 60 frames from 700 before to 4700 after it.
            Stand(release - 150);
            for (int frame = release - 700; frame < release + 4700; frame += 60) keys.Add($"{frame} dump");
        }
        return string.Join("\n", keys.OrderBy(k => int.Parse(k.Split(' ')[0])));
    }

    // The guards of a patrol night see 100 px ahead in a 48° cone, inside their route's bounds: one standing by the third
    // route is seen, shot and wounded; one just outside its bounds never is.
    [Theory]
    [InlineData(968f, 880f, true)]
    [InlineData(968f, 920f, false)]
    public void APatrolShootsOnlyWhomItsRouteLetsItSee(float x, float y, bool seen)
    {
        // Runs to 4702 frames past the 30th day's release: 5338 + 29 × 10800 + 4702 = 323240.
        var dumps = Dumps(5338 + 29 * 10800 + 4702, SentryKeys(x, y, 30));
        // A patrol must have come at all, or a false "seen" would pass without testing anything.
        Assert.Contains(dumps, d => Shows(d, "/Звонарь дружины ", "BellKeeper_Work") || Shows(d, "/Дружинник ", "WatchGuard_"));
        Assert.Equal(seen, dumps.Any(d => Shows(d, "/Traveller ", "Lamplighter_Wounded")));
    }

    [Fact]
    public void TheSatchelStacksFillsPocketsAndTakesAllOrNothing()
    {
        var bag = new FordSatchel();
        // Bread stacks nine to a pocket, so 12 fills pocket 0 and puts 3 in pocket 1.
        Assert.Equal(12, bag.Add(FordItem.Bread, 12));
        Assert.Equal((9, 3), (bag.Count(0), bag.Count(1)));
        Assert.Equal(2, bag.Add(FordItem.Crossbow, 2));
        // Two crossbows are taken, but pocket 2 holds one. Room for bread, 15, is the 6 left in
        // pocket 1 plus 9 in one empty pocket.
        Assert.Equal((1, 15), (bag.Count(2), bag.RoomFor(FordItem.Bread)));
        // Asking for more than is carried takes nothing.
        Assert.False(bag.Take(FordItem.Bread, 13));
        Assert.Equal(12, bag.Total(FordItem.Bread));
        // Taking 4 empties the 3 in pocket 1 and takes 1 from pocket 0, and the emptied pocket
        // reads None.
        Assert.True(bag.Take(FordItem.Bread, 4));
        Assert.Equal((8, FordItem.None), (bag.Total(FordItem.Bread), bag.Item(1)));
        Assert.Equal(0, bag.Add(FordItem.None, 1));
    }

    [Fact]
    public void TheHandFollowsItsPocket()
    {
        var bag = new FordSatchel();
        bag.RestorePocket(4, FordItem.Flour, 2);
        // Selecting an empty pocket leaves the hand empty (-1).
        bag.Select(3);
        Assert.Equal(-1, bag.Active);
        bag.Select(4);
        Assert.Equal(FordItem.Flour, bag.Equipped);
        // The hand follows the items to their new pocket.
        bag.Move(4, 3);
        Assert.Equal((3, 2, 0), (bag.Active, bag.Count(3), bag.Count(4)));
        bag.Select(3);
        Assert.Equal(FordItem.None, bag.Equipped);
        // With pocket 3 the only filled one, SelectNext ends on it.
        bag.SelectNext();
        Assert.Equal(3, bag.Active);
        // Removing 5 from a pocket of 2 removes 2 and empties the hand.
        Assert.Equal(2, bag.RemoveAt(3, 5));
        Assert.Equal(-1, bag.Active);
        bag.RestorePocket(3, FordItem.Flour, 2);
        bag.RestorePocket(0, FordItem.Flour, 1);
        bag.Select(0);
        // Moving 1 flour onto 2 merges them into 3, empties pocket 0 and moves the hand to pocket
        // 3.
        bag.Move(0, 3);
        Assert.Equal((3, 3, FordItem.None), (bag.Active, bag.Count(3), bag.Item(0)));
    }
}
