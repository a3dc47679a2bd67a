/*
 * Checks the tracker's rules mostly through its static APIs rather than the UI: personal-best
 * selection, run scoring and tier splits, imports and damaged files, random mutator picks,
 * run-timer mutators, the reverse-clock cap, no-perks pricing, config-change recording, and the
 * seed, map, ghost and dig codecs. Tests that touch tracker state begin with World.Fresh; the pure
 * ones do not. The private run-timer patch is reached through reflection.
 */
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace SCTSpeedrun.Tests;

public class RulesTests
{
    /// <summary>
    /// Builds an attempt with equal RTA and IGT values: both splits from t1 and t2, and the total
    /// equal to t2; set changes flags before it is returned.
    /// </summary>
    private static Attempt A(string id, float t1, float t2, bool finished, Action<Attempt> set = null)
    {
        var a = new Attempt { id = id, tier1Split = t1, tier1SplitIgt = t1, tier2Split = t2, tier2SplitIgt = t2, finished = finished, time = t2, igt = t2 };
        set?.Invoke(a);
        return a;
    }

    [Fact]
    public void PersonalBestsKeepLocalRecordsOfTheCategory()
    {
        var history = new[]
        {
            HistoryTests.Done("done"),
            A("abandoned", 200, -1, false, a => { a.abandoned = true; a.runs.Add(new RunRecord { tier = 1, scored = true, score = 50 }); }),
            A("imported", 10, 20, true, a => a.imported = true),
            A("practice", 10, 20, true, a => a.practice = true),
            A("assisted", 20, 100, true, a => a.assisted = true),
            A("vanilla", 5, 6, true, a => a.vanilla = true),
        };
        // Imported, practice, assisted and vanilla attempts are left out. The abandoned attempt
        // still gives tier 1 its 200 and its scored run 50, and the sum of best adds the best
        // tiers, 200 + 600 = 800, under the 900 best total.
        var pb = PersonalBests.Compute(history, "Normal", false, TimingMethod.IGT);
        Assert.Equal((200f, 600f, 900f, 800f), (pb.Tier1Time, pb.Tier2Time, pb.TotalTime, pb.SumOfBest));
        Assert.Equal((50, 0, 40), (pb.Tier1Score, pb.Tier2Score, pb.TotalScore));
        // Passing true lets the assisted attempt in: its tier 2 is 100 − 20 = 80. The faster
        // vanilla attempt is not picked in either call.
        pb = PersonalBests.Compute(history, "Normal", true, TimingMethod.RTA);
        Assert.Equal((20f, 80f, 100f, 100f), (pb.Tier1Time, pb.Tier2Time, pb.TotalTime, pb.SumOfBest));
        // With an abandoned attempt alone, only tier 1 has a time; -1 marks each missing value,
        // and a sum of best needs both tiers.
        pb = PersonalBests.Compute(history.Skip(1).Take(1), "Normal", false, TimingMethod.IGT);
        Assert.Equal((200f, -1f, -1f, -1f, -1), (pb.Tier1Time, pb.Tier2Time, pb.TotalTime, pb.SumOfBest, pb.TotalScore));
    }

    [Fact]
    public void ResultsScoreTheEndedRunAndSplitOnCompletion()
    {
        World.Fresh();
        Tracker.StartAttempt(GameMode.Normal, "", new(), null, false);
        Attempt a = Tracker.Active;
        Tracker.OnRunStart(1, 1, false, 5);
        Tracker.OnRunResults(10, new() { (ResourceType.Coal, 10), (ResourceType.Coal, 2) }, 1, 1, false);
        // A second results call for the same run is ignored, and the two Coal lines of the first
        // merge: score 10 and one delivery of 12.
        Tracker.OnRunResults(5, new(), 1, 1, false);
        Assert.Equal((10, 12), (a.runs[0].score, a.runs[0].delivered.Single().quantity));
        Assert.False(a.Tier1Done);
        Tracker.OnRunStart(2, 1, false, 6);
        // Starting run 2 again adds no second record.
        Tracker.OnRunStart(2, 1, true, 6);
        Assert.Equal(2, a.runs.Count);
        (a.time, a.igt) = (50, 40);
        // Tier 1 was never split, so the completing result takes both splits from the current
        // times; tier 2 then lasts 40 − 40 = 0 in IGT, and the attempt ends.
        Tracker.OnRunResults(20, new(), 1, 3, true);
        Assert.Equal((50f, 40f, 50f, 40f), (a.tier1Split, a.tier1SplitIgt, a.tier2Split, a.tier2SplitIgt));
        Assert.Equal(0f, a.Tier2Time(TimingMethod.IGT));
        Assert.True(a.finished);
        Assert.Null(Tracker.Active);
    }

    [Fact]
    public void ImportsSkipKnownOrIdlessAttemptsAndReportBadFiles()
    {
        World.Fresh();
        string path = Path.Combine(Transfer.RootDir, "f.json");
        File.WriteAllText(path, "{ not json");
        Assert.StartsWith("Fichier illisible", Transfer.Import(path));
        Tracker.Data.attempts.Add(new Attempt { id = "known" });
        // Of four attempts, the id-less one and the known id are skipped; x takes the file's
        // player Ann, and y keeps Bob.
        var file = new ExportFile { player = "Ann", attempts = { new Attempt(), new Attempt { id = "known" }, new Attempt { id = "x" }, new Attempt { id = "y", player = "Bob" } } };
        File.WriteAllText(path, JsonSerializer.Serialize(file, Json.Options));
        Assert.Equal("2 tentative(s) de Ann importée(s), 2 déjà présente(s).", Transfer.Import(path));
        Assert.Equal(new[] { "Ann", "Bob" }, Tracker.Data.attempts.Where(a => a.imported).Select(a => a.player));
        // The import is saved: the file holds the known attempt plus both imports.
        Assert.Equal(3, SpeedrunStorage.Load().attempts.Count);
    }

    [Fact]
    public void UnreadableHistoryIsSetAsideNotLost()
    {
        World.Fresh();
        File.WriteAllText(SpeedrunStorage.FilePath, "{ broken");
        // Damaged history loads as empty, and its raw text goes to a single .bak file in the
        // transfer folder.
        Tracker.Load();
        Assert.Empty(Tracker.Data.attempts);
        Assert.Equal("{ broken", File.ReadAllText(Directory.GetFiles(Transfer.RootDir, "*.bak").Single()));
    }

    [Fact]
    public void RandomMutatorsNeverHoldAnIncompatiblePair()
    {
        // Over 3000 fixed seeds, each pick has one or two distinct mutators, and no pick holds
        // both OneTrip and NoBuild.
        for (int seed = 0; seed < 3000; seed++)
        {
            var picked = Mutators.Random(new Random(seed));
            Assert.InRange(picked.Count, 1, 2);
            Assert.Equal(picked.Count, picked.Distinct().Count());
            Assert.False(picked.Contains(Mutator.OneTrip) && picked.Contains(Mutator.NoBuild));
        }
    }

    [Fact]
    public void RunTimeMutatorsScaleFloorAndSkipResumedRuns()
    {
        World.Fresh();
        var apply = typeof(Plugin).Assembly.GetType("SCTSpeedrun.MutatorRunTimePatch").GetMethod("Apply", BindingFlags.Static | BindingFlags.NonPublic);
        // A bare Game at run 1 of tier 2 gives Apply a save to read; it is destroyed in the
        // finally.
        var game = new UnityEngine.GameObject("g").AddComponent<Game>();
        game._persistentSaveData = new PersistentSaveData { RunCount = 1, Tier = 2 };
        float Timer(float start, bool resumed, params string[] mutators)
        {
            Tracker.Data.saveMutators = mutators.ToList();
            game._runTimer = start;
            apply.Invoke(null, new object[] { game, resumed });
            return game._runTimer;
        }
        try
        {
            // Together, rich ores and against-clock make 300 s into 126 s, a factor of 0.42, which
            // would turn 20 s into 8.4 s; the 10 s returned shows a floor. Resumed runs keep their
            // timer, and reverse clock alone gives a quarter.
            Assert.Equal(126f, Timer(300, false, "RichOres", "AgainstClock"));
            Assert.Equal(10f, Timer(20, false, "RichOres", "AgainstClock"));
            Assert.Equal(300f, Timer(300, true, "RichOres"));
            Assert.Equal(75f, Timer(300, false, "ReverseClock"));
        }
        finally { UnityEngine.Object.Destroy(game.gameObject); }
    }

    [Fact]
    public void ReverseClockGainIsCappedPerRunAndOnlyForThePlayer()
    {
        World.Fresh();
        World.Run("play", "click JOUER");
        Tracker.Data.saveMutators = new() { "ReverseClock" };
        Plugin.ReverseDivisorTier1.Value = 0;
        var game = Game.Instance;
        float start = game._runTimer;
        void Break(ResourceType r, int health, bool byPlayer = true) =>
            RunEvents.RaiseTileDestroyed(default, TileData.TileType.Ore, r, byPlayer, health);
        // A break not done by the player adds nothing, and neither does the amethyst break.
        Break(ResourceType.Coal, 50, byPlayer: false);
        Break(ResourceType.Amethyst, 50);
        Assert.Equal(start, game._runTimer);
        Break(ResourceType.Coal, 50);
        Assert.Equal(start + 50, game._runTimer, 3);
        Break(ResourceType.Gold, 1000);
        Break(ResourceType.Gold, 1000);
        // Coal adds 50 s, and the two gold breaks stop at the 120 s cap for the run, 70 s more.
        Assert.Equal(start + 120, game._runTimer, 3);
        Assert.Contains("Plus de temps gagnable", World.Run("frames 1", "screen"));
        game._persistentSaveData.RunCount++;
        // A higher run count starts a new run, so the full 120 s is available again.
        Assert.Equal(120f, ReverseClock.Remaining(game));
    }

    [Fact]
    public void NoPerksDiscountAndLevelBonus()
    {
        World.Fresh();
        Assert.Equal(10, NoPerksMode.Discount(10));
        Tracker.Data.saveMode = "NoPerks";
        // There is no discount outside NoPerks mode; with the default 25 % off, 10 leaves 7.5,
        // given as 8, and 0 stays 0.
        Assert.Equal((8, 0), (NoPerksMode.Discount(10), NoPerksMode.Discount(0)));
        Plugin.NoPerksDiscount.Value = 100;
        // Even at 100 % off, a nonzero price stays at 1.
        Assert.Equal(1, NoPerksMode.Discount(10));
        Assert.Equal((0, 0, 2, 12), (NoPerksMode.LevelBonus(-1), NoPerksMode.LevelBonus(0), NoPerksMode.LevelBonus(1), NoPerksMode.LevelBonus(3)));
    }

    [Fact]
    public void ConfigChangesMergeWithinTwoSecondsOfTheSameSetting()
    {
        World.Fresh();
        Tracker.StartAttempt(GameMode.Normal, "", new(), null, false);
        Attempt a = Tracker.Active;
        Plugin.NoPerksDiscount.Value = 30;
        Plugin.NoPerksDiscount.Value = 35;
        // Changes to one setting within 2 s of attempt time merge, so 25, 30, 35 becomes 25>35.
        // After 2.5 s, 40 is a new entry, and another setting gets its own entry.
        a.time += 2.5f;
        Plugin.NoPerksDiscount.Value = 40;
        Plugin.NoPerksPointsPerLevel.Value = 3;
        Assert.Equal(new[] { "25>35", "35>40", "2>3" }, a.configChanges.Select(c => c.oldValue + ">" + c.newValue));
    }

    [Fact]
    public void ChangesBetweenSessionsAndModsAddedOrRemovedAreRecorded()
    {
        World.Fresh();
        var a = new Attempt();
        ConfigWatcher.CompareWithLastSession(a);
        Assert.Empty(a.configChanges);
        // This snapshot serves as the last session: one mod is gone now, and this plug-in is at an
        // older version with one setting changed.
        a.modsCurrent = new()
        {
            new ModSnapshot { guid = "gone.mod", version = "1.0" },
            new ModSnapshot { guid = "sct.speedrun", version = "2.4.0", config = ConfigWatcher.Snapshot()[0].config },
        };
        a.modsCurrent[1].config.Single(c => c.setting == "Chrono.PrimaryTiming").value = "RTA";
        ConfigWatcher.CompareWithLastSession(a);
        Assert.Equal(new[] { "Entre deux sessions (version) 2.4.0>2.4.1", "Entre deux sessions Chrono.PrimaryTiming RTA>IGT", "Mod retiré  1.0>" },
            a.configChanges.Select(c => $"{c.kind} {c.setting} {c.oldValue}>{c.newValue}"));
        a.configChanges.Clear();
        // A plug-in loaded now but absent from the snapshot is recorded as added; clearing the
        // slot keeps Hardcore's published value from reaching later tests.
        World.WithPlugin(new SCTOtherMods.Hardcore(), "sct.hardcore", () => ConfigWatcher.CompareWithLastSession(a));
        AppDomain.CurrentDomain.SetData("sct.hardcore.setnext", null);
        Assert.Equal("Mod ajouté sct.hardcore", a.configChanges.Single().kind + " " + a.configChanges.Single().guid);
    }

    [Fact]
    public void SeedsAreStableEverywhere()
    {
        // Numeric text is trimmed and kept, other text hashes to a fixed value, and empty text
        // gives a new seed on each call.
        Assert.Equal(1234, Seeds.FromText(" 1234 "));
        Assert.Equal(898626501, Seeds.FromText("daily-2024-01-01"));
        Assert.NotEqual(Seeds.FromText(""), Seeds.FromText(""));
        Assert.InRange(Seeds.FromText(" "), 1, int.MaxValue - 1);
        Assert.Equal(1165126448, Seeds.ForRun(1234, 1));
        Assert.NotEqual(Seeds.ForRun(1234, 1), Seeds.ForRun(1234, 2));
        Assert.NotEqual(Seeds.ForRun(1234, 1), Seeds.ForRun(1235, 1));
        // Even negative base seeds give run seeds from 1 to int.MaxValue − 1.
        for (int i = 0; i < 2000; i++) Assert.InRange(Seeds.ForRun(-i, i), 1, int.MaxValue - 1);
    }

    [Fact]
    public void MapCodecRoundTripsAndRejectsDamage()
    {
        byte[] codes = Enumerable.Range(0, 10000).Select(i => (byte)(i % 29)).ToArray();
        Assert.Equal(codes, MapCodec.Decode(MapCodec.Encode(codes)));
        // Empty text, text that is not base64, and a short arbitrary payload all decode to null
        // instead of throwing.
        Assert.Null(MapCodec.Decode(""));
        Assert.Null(MapCodec.Decode("not base64!"));
        Assert.Null(MapCodec.Decode(Convert.ToBase64String(new byte[] { 7, 7, 7 })));
    }

    [Fact]
    public void GhostAndDigCodecsQuantizeAndClamp()
    {
        var path = new List<UnityEngine.Vector2> { new(12.346f, -3.2f), new(400f, -400f) };
        var back = GhostCodec.Decode(GhostCodec.Encode(path));
        // Ghost positions keep two decimals (12.346 becomes 12.35) and clamp to −327.68..327.67,
        // the range of a signed 16-bit count of hundredths.
        Assert.Equal((12.35f, -3.2f, 327.67f, -327.68f), (back[0].x, back[0].y, back[1].x, back[1].y));
        string ghost = GhostCodec.Encode(path);
        // A six-byte prefix of the data decodes to a single point.
        Assert.Single(GhostCodec.Decode(Convert.ToBase64String(Convert.FromBase64String(ghost).Take(6).ToArray())));
        var digs = DigCodec.Decode(DigCodec.Encode(new List<Dig> { new() { Time = 12.34f, X = 5, Y = 300 }, new() { Time = -1, X = -4, Y = 0 }, new() { Time = 9999, X = 1, Y = 1 } }));
        // Dig times keep one decimal and clamp to 0..6553.5, which is 65535 tenths; Y clamps to
        // 255, and negative X to 0.
        Assert.Equal(new[] { (12.3f, 5, 255), (0f, 0, 0), (6553.5f, 1, 1) }, digs.Select(d => (d.Time, d.X, d.Y)));
    }
}
