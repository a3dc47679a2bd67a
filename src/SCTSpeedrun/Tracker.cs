/*
 * Keeps the persisted speedrun record in step with the game. Load reads the attempt history and a
 * small per-slot state file. The per-frame behaviour then drives CheckSaveSlot and Tick, while
 * game hooks call StartAttempt, OnRunStart, OnRunEnd, OnRunResults, OnPerk and OnMined to grow the
 * active attempt. All of them share the static Data, so Load must run before anything reads Data
 * or Active. Save writes both the full history, through SpeedrunStorage, and the slot file; the
 * behaviour also saves every ten seconds of unscaled time and on quit, so little timing is lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using SCTCommon;
using UnityEngine.SceneManagement;

namespace SCTSpeedrun;

/// <summary>
/// Glue between the game and the persisted speedrun record.
/// </summary>
internal static class Tracker
{
    /// <summary>
    /// Guid of the assist mod. An attempt counts as assisted once this appears among the loaded
    /// plugins, either when the attempt starts or at any later run start.
    /// </summary>
    public const string AssistModGuid = "sct.mod_alpha";

    private const string MenuScene = "Menu";

    public static SpeedrunSave Data;

    /// <summary>
    /// Last loading state reported, so RaiseLoadingChanged fires only on a change and not every
    /// frame.
    /// </summary>
    private static bool _wasLoading;

    // La version que le slot avait au dernier chargement du petit état.
    private static int _slotVersion;

    /// <summary>
    /// Null when no id is stored, or when the stored id points at an attempt that is already
    /// finished or abandoned, so callers treat a closed attempt the same as none. The list is
    /// scanned on every read.
    /// </summary>
    public static Attempt Active =>
        Data.activeAttemptId == null
            ? null
            : Data.attempts.FirstOrDefault(a =>
                a.id == Data.activeAttemptId && !a.finished && !a.abandoned);

    /// <summary>Mode mémorisé pour la partie en cours (peut être en retard sur le slot).</summary>
    public static GameMode SaveMode => Enum.TryParse<GameMode>(Data.saveMode, out var m)
        ? m : GameMode.Normal;

    /// <summary>
    /// Matches only the enum name as written by ToString in StartAttempt; a null list means no
    /// mutator.
    /// </summary>
    public static bool HasMutator(Mutator mutator) =>
        Data.saveMutators != null && Data.saveMutators.Contains(mutator.ToString());

    /// <summary>
    /// Compares the active scene's name, so Tick stops counting only while that exact scene is
    /// active.
    /// </summary>
    public static bool InMenu => SceneManager.GetActiveScene().name == MenuScene;

    /// <summary>
    /// Order matters: the history loads first because LoadSaveState copies into Data, and Repair
    /// runs last on the fully loaded record. If reading the slot state throws, Vanilla still
    /// receives the purity stored in the history.
    /// </summary>
    public static void Load()
    {
        Data = SpeedrunStorage.Load();
        try
        {
            LoadSaveState(firstLoad: true);
        }
        catch (Exception ex)
        {
            Vanilla.Set(Data.saveVanilla);
            Plugin.Logger.LogWarning($"État de la sauvegarde non lu au démarrage : {ex.Message}");
        }
        Repair();
    }

    /// <summary>
    /// The file lives with the current save slot, so each slot keeps its own active attempt, mode
    /// and mutators.
    /// </summary>
    private static string SaveStatePath => SaveSlotApi.PathOf("speedrun.json");

    /// <summary>Lit le petit état rangé avec la sauvegarde du slot.</summary>
    private static void LoadSaveState(bool firstLoad)
    {
        // Recorded before reading, so CheckSaveSlot reloads only when the slot version changes
        // again, even if this read fails.
        _slotVersion = SaveSlotApi.Version;
        SaveState state = null;
        try
        {
            if (File.Exists(SaveStatePath))
                state = JsonSerializer.Deserialize<SaveState>(
                    File.ReadAllText(SaveStatePath), Json.Options);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"sct_speedrun.json illisible : {ex.Message}");
        }

        // On the first load, a missing or unreadable file is seeded from the values Data already
        // holds from the history, instead of wiping them with defaults.
        if (state == null && firstLoad)
        {
            // Premier démarrage : le fichier est amorcé sur l'état déjà en mémoire.
            WriteSaveState();
            Vanilla.Set(Data.saveVanilla);
            return;
        }

        // On later loads, a missing file means the new slot has no speedrun state, so a fresh
        // SaveState replaces the active id and flags; a null mode falls back to "Normal" and null
        // mutators to an empty list.
        state ??= new SaveState();
        Data.activeAttemptId = state.activeAttemptId;
        Data.saveMode = state.saveMode ?? "Normal";
        Data.saveMutators = state.saveMutators ?? new List<string>();
        Data.saveVanilla = state.saveVanilla;
        Data.oneTripSeed = state.oneTripSeed;
        Data.pendingLevelBonus = state.pendingLevelBonus;
        Data.reverseGained = state.reverseGained;
        Data.reverseRunIndex = state.reverseRunIndex;
        Vanilla.Set(Data.saveVanilla);
    }

    /// <summary>Écrit le petit état seul, sans l'historique des tentatives.</summary>
    internal static void SaveStateOnly() => WriteSaveState();

    /// <summary>
    /// Persiste le petit état à côté de la sauvegarde du slot.
    /// </summary>
    private static void WriteSaveState()
    {
        // Failures are only logged: Data in memory keeps the values, and the next Save tries
        // again.
        try
        {
            var state = new SaveState
            {
                activeAttemptId = Data.activeAttemptId,
                saveMode = Data.saveMode,
                saveMutators = Data.saveMutators,
                saveVanilla = Data.saveVanilla,
                oneTripSeed = Data.oneTripSeed,
                pendingLevelBonus = Data.pendingLevelBonus,
                reverseGained = Data.reverseGained,
                reverseRunIndex = Data.reverseRunIndex,
            };
            File.WriteAllText(SaveStatePath, JsonSerializer.Serialize(state, Json.Options));
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"sct_speedrun.json : écriture impossible ({ex.Message})");
        }
    }

    /// <summary>
    /// Une autre sauvegarde a été chargée : le petit état se relit depuis son slot.
    /// </summary>
    public static void CheckSaveSlot()
    {
        // A cheap version compare each frame; the file is reread only after another save has been
        // loaded.
        if (_slotVersion != SaveSlotApi.Version) LoadSaveState(firstLoad: false);
    }

    /// <summary>
    /// Les runs sans fin de score appartiennent à la run précédente (la fin de
    /// run était ratée) : les scores sont décalés d'un cran pour les remettre
    /// sur leur run.
    /// </summary>
    private static void Repair()
    {
        // Runs once per record, because repairs is set to 1 and saved even when no attempt needed
        // fixing.
        if (Data.repairs >= 1) return;
        int fixedCount = 0;
        foreach (var attempt in Data.attempts)
        {
            // Only finished, non-imported attempts with at least two runs whose last run never got
            // a score are shifted.
            if (!attempt.finished || attempt.imported || attempt.runs.Count < 2) continue;
            if (attempt.runs[^1].scored) continue;
            // Walks from the end so each run takes its predecessor's values before the predecessor
            // is overwritten. Example: scores [100, 200, unscored] become [0 unscored, 100, 200];
            // the first run is cleared because nothing precedes it.
            for (int i = attempt.runs.Count - 1; i > 0; i--)
            {
                var target = attempt.runs[i];
                var source = attempt.runs[i - 1];
                target.score = source.score;
                target.scored = source.scored;
                target.bonusPoints = source.bonusPoints;
                target.delivered = source.delivered;
                target.ended = true;
            }
            var first = attempt.runs[0];
            first.score = 0;
            first.scored = false;
            first.bonusPoints = 0;
            first.delivered = new();
            fixedCount++;
        }

        Data.repairs = 1;
        Save();
        if (fixedCount > 0) Plugin.Logger.LogInfo($"Historique : scores de {fixedCount} tentative(s) remis sur la bonne run");
    }

    /// <summary>Mémorise la pureté pour les reprises, et la dit au cœur.</summary>
    private static void SetSaveVanilla(bool vanilla)
    {
        // Kept in Data so that reloading the slot restores the same purity through LoadSaveState.
        Data.saveVanilla = vanilla;
        Vanilla.Set(vanilla);
    }

    /// <summary>
    /// Writes the full attempt history, then the slot state. Most state changes end here; perk and
    /// mined updates wait for the autosave.
    /// </summary>
    public static void Save()
    {
        SpeedrunStorage.Save(Data);
        WriteSaveState();
    }

    /// <summary>Pause, not started yet, or run ended.</summary>
    public static bool IsGameTimerPaused =>
        Game.Instance is var game && game != null && (game.paused || !game.started || game._runEnded);

    /// <summary>Transition between scenes or scene reveal.</summary>
    public static bool IsLoading =>
        MainManager.instance is var main && main != null && (main.transitioning || main.revealingScene);

    /// <summary>
    /// Any running attempt is abandoned first, so only one attempt id is ever active. Mutator names
    /// are sorted, and a difficulty is recorded only for non-vanilla attempts whose difficulty is
    /// not "Normal".
    /// </summary>
    public static void StartAttempt(GameMode mode, string seedText, List<Mutator> mutators, string daily,
                                    bool vanilla, PracticeTarget practice = null)
    {
        AbandonActive();

        Attempt attempt = new()
        {
            id = Guid.NewGuid().ToString("N"),
            startedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            mode = mode.ToString(),
            seedText = seedText?.Trim() ?? "",
            seed = Seeds.FromText(seedText),
            mutators = mutators.Select(m => m.ToString()).OrderBy(m => m).ToList(),
            daily = daily,
            practice = practice != null,
            practiceSourceId = practice?.SourceAttemptId,
            practiceSeed = practice?.MapSeed ?? 0,
            practiceTier = practice?.Tier ?? 0,
            practiceRunIndex = practice?.RunIndex ?? 0,
            vanilla = vanilla,
            // "Normal" n'est pas un écart : la difficulté n'est alors pas notée.
            difficulty = vanilla || DifficultyApi.Name == "Normal" ? null : DifficultyApi.Name,
            mods = LoadedMods(),
            modsAtStart = ConfigWatcher.Snapshot(),
            modsCurrent = ConfigWatcher.Snapshot(),
        };
        // Uses the mods list captured just above; OnRunStart can still set this later.
        attempt.assisted = attempt.mods.Contains(AssistModGuid);
        // The attempt is recorded with the current player's name and SteamID.
        attempt.player = PlayerIdentity.Name;
        attempt.steamId = PlayerIdentity.SteamId;

        // The slot state mirrors the attempt's mode, mutators and purity, so reloading that save
        // resumes the same attempt.
        Data.attempts.Add(attempt);
        Data.activeAttemptId = attempt.id;
        Data.saveMode = mode.ToString();
        Data.saveMutators = new List<string>(attempt.mutators);
        SetSaveVanilla(vanilla);
        Save();
        SpeedrunEvents.RaiseStarted(attempt);
        Plugin.Logger.LogInfo(practice == null
            ? $"Speedrun démarré en mode {mode}{(vanilla ? " sans mods" : "")}, graine {attempt.seed}"
            : $"Entraînement : carte {practice.MapSeed}, palier {practice.Tier}");
    }

    /// <summary>Quitting or restarting mid-run: the attempt is lost.</summary>
    public static void AbandonActive()
    {
        // Active is null for finished or abandoned attempts, so with nothing running this only
        // resets the slot state.
        var active = Active;
        if (active != null)
        {
            active.abandoned = true;
            CloseRun(active);
            SpeedrunEvents.RaiseAbandoned(active);
        }

        // The slot state goes back to Normal, no mutators and non-vanilla whether or not an
        // attempt was running.
        Data.activeAttemptId = null;
        Data.saveMode = GameMode.Normal.ToString();
        Data.saveMutators = new List<string>();
        SetSaveVanilla(false);
        Save();
    }

    /// <summary>Called every frame from the mod.</summary>
    public static void Tick(float dt)
    {
        // Nothing accrues without an active attempt or while the menu scene is shown.
        var attempt = Active;
        if (attempt is null || InMenu) return;

        // Pauses count as loading: both stop in-game time but not real time.
        bool loading = IsLoading || IsGameTimerPaused;
        if (loading != _wasLoading)
        {
            _wasLoading = loading;
            SpeedrunEvents.RaiseLoadingChanged(loading);
        }

        // Example: a 0.016 s frame during a scene transition adds 0.016 to time and nothing to
        // igt.
        attempt.time += dt;
        if (!loading) attempt.igt += dt;

        var run = attempt.CurrentRun;
        // Run duration grows only while a Game instance exists, and the level is copied from the
        // XP manager each frame.
        if (run != null && Game.Instance != null)
        {
            run.duration += dt;
            if (RunXPManager.Instance != null) run.level = RunXPManager.Instance._level;
        }
    }

    public static void OnRunStart(int runIndex, int tier, bool resumed, int mapSeed)
    {
        var attempt = Active;
        if (attempt is null) return;

        // Le mod d'assistance peut être chargé après la création de la tentative.
        if (LoadedMods().Contains(AssistModGuid)) attempt.assisted = true;

        // Resuming a run that is already recorded leaves its counters running instead of opening a
        // new record.
        if (resumed && attempt.CurrentRun != null)
        {
            // restart of the same run (retire/quit menu): keep counters going
            return;
        }

        // The previous run is marked ended before the new record is appended, so CurrentRun moves
        // to the new one.
        CloseRun(attempt);
        attempt.runs.Add(new RunRecord
        {
            index = runIndex,
            tier = tier,
            seed = mapSeed,
        });
        Save();
    }

    public static void OnRunEnd(int level)
    {
        var run = Active?.CurrentRun;
        if (run is null) return;
        // A level of 0 or less keeps the last level sampled by Tick.
        if (level > 0) run.level = level;
        run.ended = true;
        Save();
    }

    public static void OnRunResults(int score, List<(ResourceType, int)> delivered,
                                    int tierBefore, int tierAfter, bool completed)
    {
        var active = Active;
        if (active is null) return;

        // Closing first makes sure the current run is ended. The latest ended but unscored run
        // then receives the score, whether or not OnRunEnd came before.
        CloseRun(active);
        var run = active.runs.LastOrDefault(r => r.ended && !r.scored);
        if (run != null)
        {
            run.scored = true;
            run.score = score;
            foreach (var (type, qty) in delivered) Add(run.delivered, type.ToString(), qty);
        }

        // Entraînement : une seule run, la tentative s'arrête avec elle.
        if (active.practice)
        {
            // Practice attempts finish with their single result and skip the tier splits.
            active.finished = true;
            Data.activeAttemptId = null;
            SpeedrunEvents.RaiseFinished(active);
            Save();
            Plugin.Logger.LogInfo(
                $"Entraînement terminé en {Format.Time(active.time)}, score {active.TotalScore}");
            return;
        }

        // The tier 1 split is taken once, when a run starts at tier 1 or below and either reaches
        // tier 2 or completes. Example: tierBefore 1 and tierAfter 2 splits; a later result with
        // tierBefore 2 no longer qualifies.
        if (tierBefore <= 1 && (tierAfter >= 2 || completed) && !active.Tier1Done)
            SplitTier1(active);

        // Completion stamps the tier 2 split at the current time and igt, finishes the attempt and
        // clears the active id, so Active becomes null.
        if (completed)
        {
            if (!active.Tier1Done) SplitTier1(active);
            active.tier2Split = active.time;
            active.tier2SplitIgt = active.igt;
            active.finished = true;
            Data.activeAttemptId = null;
            SpeedrunEvents.RaiseTierSplit(active, 2);
            SpeedrunEvents.RaiseFinished(active);
            Plugin.Logger.LogInfo($"Speedrun terminé en {Format.Time(active.time)}, score {active.TotalScore}");
        }
        Save();
    }

    /// <summary>
    /// Copies both real and in-game time at the moment the result arrives.
    /// </summary>
    private static void SplitTier1(Attempt active)
    {
        active.tier1Split = active.time;
        active.tier1SplitIgt = active.igt;
        SpeedrunEvents.RaiseTierSplit(active, 1);
    }

    /// <summary>
    /// Not saved here; the periodic autosave or the next Save persists perks and mined counts.
    /// </summary>
    public static void OnPerk(string name, TemporaryUpgradeRarity rarity)
    {
        var run = Active?.CurrentRun;
        run?.perks.Add(new PerkPick { name = name, rarity = rarity.ToString() });
    }

    public static void OnMined(ResourceType type, int quantity)
    {
        var run = Active?.CurrentRun;
        if (run != null) Add(run.mined, type.ToString(), quantity);
    }

    private static void CloseRun(Attempt attempt)
    {
        var run = attempt.CurrentRun;
        if (run != null) run.ended = true;
    }

    /// <summary>
    /// Counts are merged by resource name: a second report for the same resource adds to the
    /// existing quantity instead of adding a row.
    /// </summary>
    private static void Add(List<ResourceCount> counts, string resource, int quantity)
    {
        var c = counts.FirstOrDefault(c => c.resource == resource);
        if (c == null) counts.Add(new ResourceCount { resource = resource, quantity = quantity });
        else c.quantity += quantity;
    }

    /// <summary>
    /// Plugin GUIDs other than this mod's own, sorted, so the list recorded on an attempt does not
    /// depend on load order.
    /// </summary>
    public static List<string> LoadedMods() =>
        Il2CppUtil.Plugins().Select(p => p.Metadata.GUID)
            .Where(guid => guid != Plugin.Guid)
            .OrderBy(g => g)
            .ToList();
}

/// <summary>Writes the timing while the game is open, so nothing is lost.</summary>
internal class TrackerBehaviour : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Seconds of unscaled time between autosaves.
    /// </summary>
    private const float AutosaveInterval = 10f;
    /// <summary>
    /// Starts at 0, so the first Update already autosaves.
    /// </summary>
    private float _nextSave;

    /// <summary>
    /// Pointer constructor that lets the Il2Cpp interop wrap the native component.
    /// </summary>
    public TrackerBehaviour(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Hooks config watching, then compares an attempt still active from an earlier session with
    /// the last known config and saves the result.
    /// </summary>
    private void Start()
    {
        ConfigWatcher.HookAll();
        // Config changes made while no profile with the mod was loaded.
        var active = Tracker.Active;
        if (active is not null)
        {
            ConfigWatcher.CompareWithLastSession(active);
            Tracker.Save();
        }
    }

    private void Update()
    {
        // The slot check comes before Tick, so time goes to the attempt of the save that is
        // currently loaded.
        Tracker.CheckSaveSlot();
        Tracker.Tick(UnityEngine.Time.unscaledDeltaTime);
        // Unscaled time keeps autosaves going even when the game's time scale is zero; a save
        // happens only while an attempt is active.
        if (UnityEngine.Time.unscaledTime >= _nextSave)
        {
            _nextSave = UnityEngine.Time.unscaledTime + AutosaveInterval;
            // Late-loaded mods / new writable values.
            ConfigWatcher.HookAll();
            if (Tracker.Active is not null) Tracker.Save();
        }
    }

    /// <summary>
    /// A final save so the last seconds of timing are kept.
    /// </summary>
    private void OnApplicationQuit() => Tracker.Save();
}
