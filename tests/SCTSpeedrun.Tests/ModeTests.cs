/*
 * Checks the custom tab's launch modes and mutators through the host: status text, mining,
 * container delivery, the run timer, crafting, perks, upgrade prices, and an assist plug-in whose
 * attempts personal bests skip. The last test switches save slots through AppDomain slots and
 * checks that the active attempt follows the loaded slot.
 */
using SCTOtherMods;
using Xunit;

namespace SCTSpeedrun.Tests;

public class ModeTests
{
    // Custom tab: the mutators ticked, then one of the launch buttons (Normal, FurnaceLess, Sans perks).
    private static void Launch(string at, params string[] mutators) =>
        World.Run(new[] { "play", "click Personnalisée" }.Concat(mutators.Select(m => "click " + m)).Append("clickat " + at).ToArray());

    /// <summary>
    /// Screen positions of the three launch buttons, passed to Launch as its first argument.
    /// </summary>
    private const string Normal = "710 650", FurnaceLess = "955 650", NoPerks = "1201 650";

    /// <summary>
    /// Returns the first rock on row 97 in the dictionary's order; First throws if that row has
    /// none.
    /// </summary>
    private static UnityEngine.Vector3Int Rock() =>
        BlockManager.Instance.TileDatas.First(t => t.Key.y == 97 && t.Value.tileType == TileData.TileType.Rock).Key;

    /// <summary>
    /// Each case expects a fragment of the mutator's effect in the status output; the trailing
    /// space keeps 5 from matching 50, and 20 from matching 200.
    /// </summary>
    [Theory]
    [InlineData("Obscurité", "lumière 3.0")]
    [InlineData("Poids plume", "vitesse 6.0, inventaire max 5 ")]
    [InlineData("Un seul aller-retour", "inventaire max 20 ")]
    [InlineData("Chrono inversé", "chrono de run 59.")]
    public void MutatorShowsInTheGame(string mutator, string status)
    {
        World.Fresh();
        Launch(Normal, mutator);
        Assert.Contains(status, World.Run("status"));
    }

    [Fact]
    public void RichOresHardRockAndAgainstClockChangeMining()
    {
        World.Fresh();
        Launch(Normal, "Filons riches", "Roche dure", "Contre-la-montre");
        Assert.Contains("chrono de run 75.", World.Run("status"));
        var rock = Rock();
        Assert.Contains("cassé en 4 coup(s)", World.Run($"mine {rock.x} {rock.y}"));
        Assert.Equal(2f, RunXPManager.Instance.xp);
        World.MineBest(1);
        // With rich ores, one ore gives two items, and the run record counts both.
        Assert.Equal(2, Player.Instance.InventoryCount);
        Assert.Equal(2, Tracker.Active.runs[0].MinedTotal);
    }

    [Fact]
    public void OneTripLocksTheContainerUntilTheNextRun()
    {
        World.Fresh();
        Launch(Normal, "Un seul aller-retour");
        World.MineBest(1);
        // The first delivery locks the container for the run; only ending the run with results and
        // next opens it again.
        Assert.StartsWith("Livré", World.Run("deliver"));
        Assert.Contains("Conteneur verrouillé", World.Screen());
        World.MineBest(1);
        Assert.Contains("reste fermé", World.Run("deliver"));
        World.Run("endrun", "results", "next");
        World.MineBest(1);
        Assert.StartsWith("Livré", World.Run("deliver"));
    }

    [Fact]
    public void ReverseClockGivesTimeBackAndNoBuildKeepsOnlyTheFurnace()
    {
        World.Fresh();
        Launch(Normal, "Chrono inversé", "Pas de construction");
        var rock = Rock();
        float timer = Game.Instance._runTimer;
        World.Run($"mine {rock.x} {rock.y}");
        Assert.Equal(0.2f, Tracker.Data.reverseGained, 3);
        Assert.Equal(timer + 0.2f - 0.1f, Game.Instance._runTimer, 2);
        // After 0.2 s gained against the 120 s per-run cap, the screen still shows 120 s.
        Assert.Contains("Temps gagnable : encore 120 s", World.Screen());
        Assert.Contains("Furnace fabriqué", World.Run("craft Furnace"));
        World.PlayRichRun();
        World.Run("buy Light");
        // After a full run and buying Light, crafting a Lamp still fails, so the builds hold only
        // the furnace.
        Assert.DoesNotContain("fabriqué", World.Run("craft Lamp"));
        Assert.Equal(new[] { BuildType.Furnace }, Player.Instance.builds);
    }

    [Fact]
    public void FurnaceLessGivesNoFurnace()
    {
        World.Fresh();
        Launch(FurnaceLess);
        Assert.Contains("Furnace : pas disponible", World.Run("craft Furnace"));
        Player.Instance.GiveBuild(BuildType.Furnace);
        Assert.Empty(Player.Instance.builds);
    }

    [Fact]
    public void NoPerksSkipsPerksDiscountsUpgradesAndPaysLevels()
    {
        World.Fresh();
        Launch(NoPerks);
        Assert.Contains("aucun choix de perk proposé", World.Run("levelup"));
        TemporaryUpgradeManager.Instance.ApplyChoice(new TemporaryUpgradeChoice { upgradeType = UpgradeType.Speed });
        Assert.Empty(Tracker.Active.runs[0].perks);
        World.MineBest(10);
        World.Run("deliver", "endrun");
        RunRecord run = Tracker.Active.runs[0];
        Assert.Equal(3, run.level);
        int bonus = 6;
        World.Run("results");
        Assert.Equal(bonus, run.bonusPoints);
        int points = Game.Instance._persistentSaveData.DataPoints;
        // After results, DataPoints equal the converted total plus the level bonus of 6.
        Assert.Equal(ComputerManager.Instance._convertedTotal + bonus, points);
        Assert.Contains("Speed niveau 1 : 4 DataPoints", World.Run("upgrades"));
        World.Run("buy Speed");
        Assert.Equal(points - 4, Game.Instance._persistentSaveData.DataPoints);
        Assert.Equal(12, UpgradeManager.Instance.upgrades[0].costs[1]);
        // Speed is offered at 4 while the stored costs stay 5 and 12, so the discount is applied
        // to the price and not written into the table.
        Assert.Equal(5, UpgradeManager.Instance.upgrades[0].costs[0]);
    }

    [Fact]
    public void AssistModMarksTheAttemptAndPbsLeaveItOut()
    {
        World.Fresh();
        var assisted = HistoryTests.Done("old");
        assisted.assisted = true;
        Tracker.Data.attempts.Add(assisted);
        try
        {
            // The plug-in is registered only inside WithPlugin; the finally also destroys its
            // helper so it cannot reach later tests.
            World.WithPlugin(new AssistMod(), Tracker.AssistModGuid, () =>
            {
                Launch(FurnaceLess);
                World.Run("frames 1");
                Assert.True(Tracker.Active.assisted);
                Assert.Contains("(assisté)", World.Screen());
                // With the assist mod loaded, FurnaceLess still ends with the furnace among the
                // builds.
                Assert.Equal(new[] { BuildType.Furnace }, Player.Instance.builds);
            });
        }
        finally { UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<AssistHelper>()); }
        // The older assisted attempt is the only finished one, so its time shows at that position
        // only once assisted runs are counted.
        Assert.Contains("-  @546,110", World.Run("key F4", "screen"));
        World.Run("setting sct.speedrun Chrono CountAssistedRuns true");
        Assert.Contains("15:00.0  @546,110", World.Screen());
    }

    [Fact]
    public void SlotStateFollowsTheLoadedSlot()
    {
        World.Fresh();
        // The slot providers are lambdas that read dir and version when called, so changing these
        // locals before a frame switches the slot.
        string root = Path.Combine(Path.GetTempPath(), "sct-slots-" + Environment.ProcessId);
        string dir = Path.Combine(root, "a");
        int version = 1;
        Directory.CreateDirectory(Path.Combine(root, "a"));
        Directory.CreateDirectory(Path.Combine(root, "b"));
        World.WithSlots(() =>
        {
            World.Run("play", "click JOUER");
            string id = Tracker.Active.id;
            Assert.Contains(id, File.ReadAllText(Path.Combine(root, "a", "sct_speedrun.json")));
            dir = Path.Combine(root, "b");
            version++;
            World.Run("frames 1");
            Assert.Null(Tracker.Active);
            dir = Path.Combine(root, "a");
            version++;
            World.Run("frames 1");
            Assert.Equal(id, Tracker.Active?.id);
        }, ("sct.saveslots.dir", (Func<string>)(() => dir)), ("sct.saveslots.version", (Func<int>)(() => version)));
        Directory.Delete(root, true);
    }
}
