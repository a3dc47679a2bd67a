using HarmonyLib;
using Xunit;

namespace SCTSpeedrun.Tests;

public class GameTests
{
    [Fact]
    public void StartBindsLoadsAndPatches()
    {
        World.Fresh();
        Assert.True(File.Exists(Plugin.Settings.ConfigFilePath));
        Assert.Contains("HistoryKey = F4", File.ReadAllText(Plugin.Settings.ConfigFilePath));
        Assert.True(File.Exists(Path.Combine(UnityEngine.Application.persistentDataPath, "sct_speedrun.json")));
        // Harmony lists, in Owners, the ids of every patcher of a method, so this proves the
        // plug-in patched Game.Start under its own Guid.
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Game), nameof(Game.Start))).Owners);
        Assert.Contains("NOUVELLE PARTIE", World.Screen());
        // F4 is the history key the config was just shown to hold, so pressing it must open the
        // records window.
        Assert.Contains("records et historique", World.Run("key F4", "screen"));
    }

    [Fact]
    public void NewGameDialogOpensWithItsTabsAndCloses()
    {
        World.Fresh();
        string screen = World.Run("play", "screen");
        Assert.Contains("Défi du jour", screen);
        Assert.Contains("Personnalisée", screen);
        // The tutorial tab appears only when the tutorial hook exists, as the WithSlots block
        // below shows.
        Assert.DoesNotContain("Didacticiel", screen);
        // Opening the dialog keeps the Menu scene; only launching an attempt switches to "Game".
        Assert.Equal("Menu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.DoesNotContain("Nouvelle partie", World.Run("key Escape", "screen"));
        Assert.Contains("Nouvelle partie", World.Run("click NOUVELLE PARTIE", "screen"));
        Assert.DoesNotContain("Nouvelle partie", World.Run("click Fermer", "screen"));
        bool? hardcore = null;
        // The named delegates stand in for game hooks. The tutorial one makes the Didacticiel tab
        // appear, and the hardcore one stores the flag it is given, which must come out true.
        World.WithSlots(() =>
        {
            screen = World.Run("play", "screen");
            Assert.Contains("Didacticiel", screen);
            World.Run("click Hardcore", "click JOUER EN HARDCORE");
        }, ("sct.tutorial.start", (Action<MainMenuController>)(_ => { })),
           ("sct.hardcore.setnext", (Action<bool>)(on => hardcore = on)));
        Assert.True(hardcore);
        Assert.Equal("Normal", Tracker.Active.Category);
    }

    [Theory]
    [InlineData("Speedrun", "JOUER SANS MODS", "Normal vanilla", false)]
    [InlineData("Défi du jour", "Jouer le défi du jour", null, true)]
    public void TabsLaunchTheirAttempt(string tab, string button, string category, bool daily)
    {
        World.Fresh();
        World.Run("play", "click " + tab, "click " + button);
        // Today is read after launching, so the daily attempt is compared with the same challenge
        // it was started from.
        var today = UI.DailyChallenge.Today;
        Attempt a = Tracker.Active;
        Assert.Equal("Game", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        if (daily)
        {
            Assert.Equal(today.Date, a.daily);
            Assert.Equal(Seeds.FromText(today.SeedText), a.seed);
            // Mutators are stored as names in sorted order, so the expected list is sorted too.
            Assert.Equal(today.Mutators.Select(m => m.ToString()).OrderBy(m => m), a.mutators);
        }
        else Assert.Equal(category, a.Category);
        // The first run's map seed is derived from the attempt seed and run index 1, whatever the
        // tab.
        Assert.Equal(Seeds.ForRun(a.seed, 1), BlockManager.Instance._seed);
    }

    [Fact]
    public void CustomGameTakesSeedMutatorsAndMode()
    {
        World.Fresh();
        World.Run("play", "click Personnalisée", "clickat 900 389", "type abc", "click Pas de construction",
            "click Un seul aller-retour", "click Roche dure", "clickat 955 650");
        Attempt a = Tracker.Active;
        Assert.Equal("abc", a.seedText);
        Assert.Equal(Seeds.FromText("abc"), a.seed);
        // Expected in sorted order, not in the order the buttons were clicked.
        Assert.Equal(new[] { "HardRock", "OneTrip" }, a.mutators);
        Assert.Equal(GameMode.FurnaceLess, a.Mode);
    }

    [Fact]
    public void SavedProgressAsksBeforeDeleting()
    {
        World.Fresh();
        // Quitting leaves saved progress, so the second JOUER must ask before starting over.
        World.Run("play", "click JOUER", "quit", "wait 0.5", "click NOUVELLE PARTIE", "click JOUER");
        string first = Tracker.Active.id;
        Assert.Contains("elle sera effacée", World.Screen());
        World.Run("click Annuler");
        // Cancelling keeps the first attempt active and stays on the menu.
        Assert.Equal(first, Tracker.Active.id);
        Assert.Equal("Menu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        World.Run("click JOUER", "click Effacer et jouer");
        // Confirming abandons the first attempt, starts a new one and counts the run once.
        Assert.True(Tracker.Data.attempts.Single(x => x.id == first).abandoned);
        Assert.NotEqual(first, Tracker.Active.id);
        Assert.Equal(1, Game.Instance._persistentSaveData.RunCount);
    }

    [Fact]
    public void RunsAreRecordedToTheEnd()
    {
        World.Fresh();
        World.Run("play", "click JOUER", "wait 2");
        Attempt a = Tracker.Active;
        RunRecord run = a.runs[0];
        Assert.Equal(BlockManager.Instance._seed, run.seed);
        Assert.NotNull(MapCodec.Decode(run.map));
        Assert.Equal(30, run.quotaTarget);
        Assert.Equal(5, run.upgrades.Count);
        World.Run("levelup", "perk 1");
        Assert.Single(run.perks);
        World.PlayRichRun();
        Assert.True(run.ended && run.scored && run.score > 0);
        // The score must equal the sum, over deliveries, of quantity times the resource's value,
        // with the resource stored by name and parsed back to ResourceType.
        Assert.Equal(run.score, run.delivered.Sum(d => d.quantity * ComputerManager.ResourceValues[Enum.Parse<ResourceType>(d.resource)]));
        Assert.Equal(10, run.MinedTotal);
        // RTA (time) includes time outside play, so it must exceed the in-game time.
        Assert.True(a.Tier1Done && a.igt > 1f && a.time > a.igt);
        World.Run("next");
        Assert.Equal(2, a.runs[1].index);
        Assert.Equal(2, a.runs[1].tier);
        // Ending the tier-2 run and opening the results finishes the attempt: its tier-2 split
        // comes after tier 1 and no attempt stays active.
        World.MineBest(10);
        World.Run("deliver", "die");
        Assert.True(a.runs[1].ended);
        World.Run("results");
        Assert.True(a.finished);
        Assert.True(a.tier2Split > a.tier1Split);
        Assert.Null(Tracker.Active);
        Assert.Contains("Terminé !", World.Screen());
    }

    [Fact]
    public void ResumedRunKeepsItsRecordAndDeleteAbandons()
    {
        World.Fresh();
        World.Run("play", "click JOUER", "mine 50 97");
        Attempt a = Tracker.Active;
        float time = a.time;
        // Resuming continues the same attempt with no new run, and its time keeps growing.
        World.Run("quit", "play");
        Assert.Single(a.runs);
        Assert.True(a.time > time);
        time = a.time;
        World.Run("wait 11");
        // The stored time must have moved on during the wait, so the save file is updated while
        // playing, not only on quit.
        Assert.True(SpeedrunStorage.Load().attempts.Single().time > time);
        World.Run("quit", "delete");
        Assert.True(a.abandoned);
        Assert.Null(Tracker.Active);
    }
}
