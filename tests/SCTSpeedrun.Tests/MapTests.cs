/*
 * Drives the host through World.Run command scripts and checks the printed screen and the
 * tracker's stored data: the map preview for a text seed, routes kept per map seed, replay of
 * recorded ghost and dig data, and a practice run kept out of personal bests. Each test begins
 * with World.Fresh, and its asserts depend on the commands before them running in order.
 */
using Xunit;

namespace SCTSpeedrun.Tests;

public class MapTests
{
    [Fact]
    public void PreviewCountsOresTakesRoutesAndPrefersThePlayedMap()
    {
        World.Fresh();
        // The expected seed is the text hashed by Seeds.FromText, then mixed with run 1 by
        // Seeds.ForRun.
        int mapSeed = Seeds.ForRun(Seeds.FromText("abc"), 1);
        string screen = World.Run("play", "click Personnalisée", "clickat 900 389", "type abc", "click Voir la carte", "screen");
        Assert.Contains($"Graine de carte : {mapSeed}", screen);
        Assert.Contains("Carte générée", screen);
        Assert.Matches(@"Coal x\d+", screen);
        World.Run("clickat 810 326", "clickat 860 376", "clickat 810 326 right");
        // Two left clicks, then a right click on the first spot, leave the values 50 and 89 for
        // this seed, which the screen counts as one point.
        Assert.Equal(new[] { 50, 89 }, Tracker.Data.routes.Single(r => r.seed == mapSeed).points);
        Assert.Contains("Itinéraire  (1 point(s))", World.Screen());
        World.Run("click Effacer l'itinéraire");
        Assert.Empty(Tracker.Data.routes);
        World.Run("clickat 810 326", "key Escape", "clickat 710 650");
        Assert.Equal(mapSeed, BlockManager.Instance._seed);
        Assert.Contains("1  @", World.Screen());
        // After a run on this seed, the same preview shows the recorded map instead of a generated
        // one.
        screen = World.Run("quit", "wait 0.5", "click NOUVELLE PARTIE", "clickat 900 389", "type abc", "click Voir la carte", "screen");
        Assert.Contains("Carte réelle enregistrée", screen);
    }

    [Fact]
    public void ReplayPlaysPathAndDigsOfEachRun()
    {
        World.Fresh();
        World.Run("play", "click JOUER", "mine 50 97", "move 50 97", "wait 1", "mine 50 96", "wait 1", "endrun", "results", "next", "wait 1", "quit");
        RunRecord run = Tracker.Active.runs[0];
        // With its map blanked, the second run's replay has to use a generated map, checked at the
        // end.
        Tracker.Active.runs[1].map = "";
        // The ghost keeps about ten samples per second, so a 1.5 s run must decode to 14 to 16
        // points.
        Assert.InRange(GhostCodec.Decode(run.ghost).Count, (int)(run.duration * 10) - 1, (int)(run.duration * 10) + 1);
        Assert.Equal(new[] { (50, 97), (50, 96) }, DigCodec.Decode(run.digs).Select(d => (d.X, d.Y)));
        Assert.Contains(GhostCodec.Decode(run.ghost), p => p.x == 50 && p.y == 97);
        string screen = World.Run("key F4", "click Replay", "screen");
        Assert.Contains("Run #1  (1/2)", screen);
        Assert.Contains("Pause", screen);
        Assert.Contains("Blocs creusés : 2 / 2", World.Run("wait 1", "screen"));
        Assert.Contains("Blocs creusés : 0 / 2", World.Run("click Début", "screen"));
        Assert.Contains("Blocs creusés : 2 / 2", World.Run("clickat 1358 390", "screen"));
        screen = World.Run("click Début", "clickat 1103 443", "click Lecture", "wait 0.5", "screen");
        Assert.Matches(@"0:00\.[4-7] / ", screen);
        Assert.Contains("Pause", screen);
        screen = World.Run("click >", "screen");
        Assert.Contains("Run #2  (2/2)", screen);
        Assert.Contains("Carte générée (run sans carte", screen);
        Assert.Contains("Run #1  (1/2)", World.Run("click <", "screen"));
    }

    [Fact]
    public void PracticePlaysOneRunOutOfTheRecords()
    {
        World.Fresh();
        World.Run("play", "click Speedrun", "clickat 700 455", "type 4242", "clickat 910 455", "click Lancer l'entraînement");
        Attempt a = Tracker.Active;
        Assert.True(a.practice && a.vanilla);
        Assert.Equal(4242, BlockManager.Instance._seed);
        Assert.Equal((2, 2), (Game.Instance._persistentSaveData.Tier, Game.Instance._persistentSaveData.RunCount));
        Assert.Contains("Entraînement  palier 2, carte 4242", World.Screen());
        World.PlayRichRun();
        Assert.True(a.finished);
        Assert.Null(Tracker.Active);
        // Even with true passed, there is no tier-1 time (-1), so the practice attempt is left out
        // of personal bests.
        Assert.Equal(-1f, PersonalBests.Compute(Tracker.Data.attempts, a.Category, true, TimingMethod.IGT).Tier1Time);
        Assert.Contains("Supprime ta progression pour recommencer", World.Screen());
    }
}
