/*
 * Builds finished attempts in memory or on disk and checks what the timer, the history window,
 * export and import, config tracking and the loader's score repair make of them. Timings are
 * seconds shown as m:ss.d, so 900 prints as 15:00.0.
 */
using System.Text.Json;
using Xunit;

namespace SCTSpeedrun.Tests;

public class HistoryTests
{
    // A finished Normal attempt of the history: 5:00 tier 1, 10:00 tier 2 segment, 15:00 in all (IGT).
    internal static Attempt Done(string id, int seed = 1234, string daily = null) => new()
    {
        id = id, startedAt = "2024-01-01 10:00", seed = seed, daily = daily, player = "Moi", finished = true,
        igt = 900, time = 950, tier1SplitIgt = 300, tier1Split = 310, tier2SplitIgt = 900, tier2Split = 950,
        runs = { new RunRecord { index = 1, tier = 1, seed = 77, ended = true, scored = true, score = 40, bonusPoints = 6 } },
    };

    [Fact]
    public void TimerShowsTimingsAgainstPbAndMoves()
    {
        World.Fresh();
        Tracker.Data.attempts.Add(Done("pb"));
        World.Run("play", "click JOUER");
        string screen = World.Screen();
        Assert.Contains($"Normal  graine {Tracker.Active.seed}", screen);
        Assert.Contains("RTA 0:0", screen);
        // With one finished attempt, PB is its 900 s, and SoB adds its best segments, 300 + (900 −
        // 300) = 900, so both read 15:00.0.
        Assert.Contains("PB : 15:00.0   SoB : 15:00.0", screen);
        World.PlayRichRun();
        // The live tier-1 split is compared with the PB's 5:00. A split of 0:05.0, for example,
        // shows −4:55.0.
        Assert.Matches(@"Palier 1 : 0:0\d\.\d -4:5\d\.\d", World.Screen());
        // F6 toggles moving. The drag shifts the timer by (−600, +280) and leaves it at 990,290,
        // saved as "x;y".
        World.Run("key F6", "drag 1600 20 1000 300", "key F6");
        Assert.Equal("990;290", Plugin.Settings.Single(kv => kv.Key.Key == "TimerPosition").Value.GetSerializedValue());
        Assert.Contains("@990,290 320x", World.Screen());
    }

    [Fact]
    public void HistoryWindowShowsPbsAndActsOnAnAttempt()
    {
        World.Fresh();
        // Dated today, the attempt also counts for today's daily ranking, reached by the scroll
        // below.
        Tracker.Data.attempts.Add(Done("a1", daily: UI.DailyChallenge.Today.Date));
        string screen = World.Run("key F4", "screen");
        Assert.Contains("5:00.0  @298,110", screen);
        Assert.Contains("15:00.0  @546,110", screen);
        Assert.Contains("1. Moi", World.Run("scroll 400 150 10", "screen"));
        World.Run("click Comparer mon chrono");
        Assert.Equal("a1", Tracker.Data.comparisonAttemptId);
        World.Run("click Revenir à mes PB");
        Assert.Null(Tracker.Data.comparisonAttemptId);
        World.Run("click Copier");
        // Copier puts the attempt's seed, 1234, in the clipboard.
        Assert.Equal("1234", UnityEngine.GUIUtility.systemCopyBuffer);
        // "#1" opens the detail of run 1, showing its map seed 77 and its +6 bonus.
        screen = World.Run("click #1", "screen");
        Assert.Contains("Graine de la carte : 77", screen);
        Assert.Contains("Bonus Sans perks : +6", screen);
        Assert.Contains("Run choisie", World.Run("click S'entraîner sur cette run", "key F4", "play", "screen"));
        // Replaying a seed preselects the Personnalisée tab and names the mode of the attempt it
        // came from.
        screen = World.Run("key Escape", "key F4", "click Rejouer cette graine", "key F4", "play", "screen");
        Assert.Contains("Personnalisée [x]", screen);
        Assert.Contains("Mode de la tentative d'origine : Normal", screen);
        // Non keeps the attempt. Oui removes it both in memory and from the saved file.
        World.Run("key Escape", "key F4", "click Supprimer", "click Non");
        Assert.Single(Tracker.Data.attempts);
        World.Run("click Supprimer", "click Oui");
        Assert.Empty(Tracker.Data.attempts);
        Assert.Empty(SpeedrunStorage.Load().attempts);
    }

    [Fact]
    public void AttemptsExportAndImportOnce()
    {
        World.Fresh();
        Tracker.Data.attempts.AddRange(new[] { Done("a1"), Done("a2") });
        World.Run("key F4", "click Exporter mes tentatives (2)", "click Exporter");
        string[] files = Directory.GetFiles(Transfer.ExportDir);
        // One file is written per attempt, named after the player, category and PB time, plus a
        // bundle whose name counts the attempts.
        Assert.Contains(files, f => Path.GetFileName(f).StartsWith("Joueur_inconnu_Normal_15-00-0_"));
        string file = files.Single(f => f.Contains("_2-tentatives_"));
        Assert.Equal(new[] { "a1", "a2" }, JsonSerializer.Deserialize<ExportFile>(File.ReadAllText(file), Json.Options).attempts.Select(a => a.id));
        Directory.CreateDirectory(Transfer.ImportDir);
        // After the list is cleared, the first import adds both attempts, each marked imported.
        // The second import adds none, since their ids are already present.
        File.Copy(file, Path.Combine(Transfer.ImportDir, "x.json"));
        Tracker.Data.attempts.Clear();
        string screen = World.Run("click Importer...", "click Importer", "screen");
        Assert.Contains("2 tentative(s) de Joueur inconnu importée(s)", screen);
        Assert.True(Tracker.Data.attempts.All(a => a.imported));
        Assert.Contains("0 tentative(s) de Joueur inconnu importée(s), 2 déjà présente(s)", World.Run("click Importer", "screen"));
        Assert.Contains("Moi  2024-01-01", World.Screen());
        // Imported attempts are listed by default, and toggling the imports filter hides them.
        Assert.DoesNotContain("Moi  2024-01-01", World.Run("click Afficher les imports", "screen"));
    }

    [Fact]
    public void ConfigChangesDuringAnAttemptAreRecordedAndShown()
    {
        World.Fresh();
        World.Run("play", "click JOUER", "setting sct.speedrun Affichage ShowRoute false");
        Attempt a = Tracker.Active;
        ConfigChange c = a.configChanges.Single();
        // A setting changed in play is recorded against the active attempt with its
        // section-qualified key and its old and new values.
        Assert.Equal(("En jeu", "sct.speedrun", "Affichage.ShowRoute", "true", "false"), (c.kind, c.guid, c.setting, c.oldValue, c.newValue));
        Assert.Contains("Config modifiée (1)", World.Screen());
        string cfg = Plugin.Settings.ConfigFilePath;
        // Editing the file on disk and reloading must log a second change, of kind "Rechargement".
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("NoPerksDiscount = 25", "NoPerksDiscount = 40"));
        World.Run("wait 3", "reload sct.speedrun");
        Assert.Equal(("Rechargement", "Sans perks.NoPerksDiscount", "25", "40"), (a.configChanges[1].kind, a.configChanges[1].setting, a.configChanges[1].oldValue, a.configChanges[1].newValue));
        Assert.Contains("Config modifiée (2)", World.Screen());
    }

    [Fact]
    public void RepairMovesScoresBackOnce()
    {
        World.Fresh();
        RunRecord R(int score, bool scored) => new() { index = 1, ended = true, scored = scored, score = score };
        // Broken shape: scores 10 and 20 on the first two runs and an unscored last run. Loading
        // shifts them back one run, to 0, 10, 20, with the first run now unscored.
        Attempt Broken(string id) => new() { id = id, finished = true, runs = { R(10, true), R(20, true), R(0, false) } };
        var save = new SpeedrunSave { attempts = { Broken("a"), Broken("b"), Done("c"), Broken("d") } };
        // Attempt d's last run is scored, so it must stay as saved, just as imported b and
        // well-formed c do.
        save.attempts[3].runs[2].scored = true;
        save.attempts[1].imported = true;
        File.WriteAllText(SpeedrunStorage.FilePath, JsonSerializer.Serialize(save, Json.Options));
        Tracker.Load();
        Assert.Equal(new[] { 0, 10, 20 }, Tracker.Data.attempts[0].runs.Select(r => r.score));
        Assert.False(Tracker.Data.attempts[0].runs[0].scored);
        Assert.Equal(new[] { 10, 20, 0 }, Tracker.Data.attempts[1].runs.Select(r => r.score));
        Assert.Equal(40, Tracker.Data.attempts[2].runs[0].score);
        Assert.Equal(new[] { 10, 20, 0 }, Tracker.Data.attempts[3].runs.Select(r => r.score));
        Tracker.Data.attempts[0].runs[2].scored = false;
        Tracker.Save();
        Tracker.Load();
        // After save and reload, the repaired scores stay 0, 10, 20, so the repair does not shift
        // them a second time.
        Assert.Equal(new[] { 0, 10, 20 }, Tracker.Data.attempts[0].runs.Select(r => r.score));
    }
}
