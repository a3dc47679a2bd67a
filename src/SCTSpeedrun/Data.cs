using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SCTSpeedrun;

// The persisted records. Field names are the JSON names of the history, the slot state and the
// export files, so renaming one breaks every file already written.

internal static class Json
{
    // Fields, not properties, carry the data; enums stay numbers.
    public static readonly JsonSerializerOptions Options = new()
    {
        IncludeFields = true,
        WriteIndented = true,
    };
}

/// <summary>The small per-slot state (sct_speedrun.json beside the slot's save).</summary>
internal class SaveState
{
    public string activeAttemptId;
    public string saveMode = "Normal";
    public List<string> saveMutators = new();
    public bool saveVanilla;
    public int oneTripSeed;
    public int pendingLevelBonus;
    public float reverseGained;
    public int reverseRunIndex;
}

/// <summary>The attempt history, with the state of the current game (historique.json).</summary>
internal sealed class SpeedrunSave : SaveState
{
    public List<Attempt> attempts = new();
    public List<Route> routes = new();
    public string comparisonAttemptId;
    /// <summary>Version of the one-shot history repair already applied.</summary>
    public int repairs;
}

internal sealed class Attempt
{
    public string id;
    public string startedAt;
    public string mode = "Normal";
    public string seedText = "";
    public int seed;
    /// <summary>Mutator enum names.</summary>
    public List<string> mutators = new();
    /// <summary>UTC date of the daily challenge, null for other attempts.</summary>
    public string daily;
    public bool practice;
    public string practiceSourceId;
    public int practiceSeed;
    public int practiceTier;
    public int practiceRunIndex;
    public bool vanilla;
    /// <summary>SCT Difficulty level when not Normal, else null.</summary>
    public string difficulty;
    public List<string> mods = new();
    public List<ModSnapshot> modsAtStart = new();
    public List<ModSnapshot> modsCurrent = new();
    public List<ConfigChange> configChanges = new();
    public bool assisted;
    public string player;
    public string steamId;
    public bool finished;
    public bool abandoned;
    public bool imported;
    public string importedAt;
    /// <summary>Real time (RTA) and in-game time (IGT), in seconds.</summary>
    public float time;
    public float igt;
    // -1: the split was not reached.
    public float tier1Split = -1f;
    public float tier1SplitIgt = -1f;
    public float tier2Split = -1f;
    public float tier2SplitIgt = -1f;
    public List<RunRecord> runs = new();

    /// <summary>The run being played: the last one while it has not ended.</summary>
    [JsonIgnore]
    public RunRecord CurrentRun => runs.Count > 0 && !runs[^1].ended ? runs[^1] : null;

    [JsonIgnore]
    public GameMode Mode => Enum.TryParse(mode, out GameMode m) ? m : GameMode.Normal;

    /// <summary>
    /// Records are kept per category: mode, vanilla, difficulty and each mutator combination.
    /// </summary>
    [JsonIgnore]
    public string Category
    {
        get
        {
            string category = (mode ?? "Normal") + (vanilla ? " vanilla" : "")
                + (string.IsNullOrEmpty(difficulty) ? "" : " " + difficulty);
            foreach (string name in mutators)
                category += " + " + (Enum.TryParse(name, out Mutator m) ? Mutators.Label(m) : name);
            return category;
        }
    }

    [JsonIgnore]
    public string Status => practice
        ? abandoned ? "Entraînement abandonné" : finished ? "Entraînement terminé" : "Entraînement"
        : abandoned ? "Abandonnée" : finished ? "Terminée" : "En cours";

    [JsonIgnore]
    public bool CustomSeed => !string.IsNullOrWhiteSpace(seedText);

    public float Total(TimingMethod method) => method == TimingMethod.IGT ? igt : time;

    public float Tier1Time(TimingMethod method)
    {
        float split = method == TimingMethod.IGT ? tier1SplitIgt : tier1Split;
        return split >= 0f ? split : -1f;
    }

    /// <summary>The tier 2 segment: from the tier 1 split to the tier 2 split.</summary>
    public float Tier2Time(TimingMethod method)
    {
        float split = method == TimingMethod.IGT ? tier2SplitIgt : tier2Split;
        if (split < 0f) return -1f;
        return Math.Max(0f, split - Math.Max(0f, Tier1Time(method)));
    }

    [JsonIgnore]
    public bool Tier1Done => tier1Split >= 0f;

    /// <summary>Points of the scored runs played at that tier.</summary>
    public int TierScore(int tier) => runs.Where(r => r.scored && r.tier == tier).Sum(r => r.score);

    [JsonIgnore]
    public int TotalScore => runs.Where(r => r.scored).Sum(r => r.score);
}

internal sealed class RunRecord
{
    /// <summary>The game's RunCount for this run (1 = first run).</summary>
    public int index;
    public int tier;
    /// <summary>Map seed (BlockManager._seed).</summary>
    public int seed;
    /// <summary>Map codes (MapCodec), ghost path (GhostCodec) and digs (DigCodec).</summary>
    public string map;
    public string ghost;
    public string digs;
    public int quotaTarget;
    public int quotaProgress;
    public List<UpgradeLevel> upgrades = new();
    public float duration;
    public int level;
    public bool ended;
    public bool scored;
    public int score;
    /// <summary>No Perks: DataPoints paid for the levels of this run.</summary>
    public int bonusPoints;
    public List<ResourceCount> mined = new();
    public List<ResourceCount> delivered = new();
    public List<PerkPick> perks = new();

    [JsonIgnore]
    public int MinedTotal => mined.Sum(c => c.quantity);
}

internal sealed class UpgradeLevel
{
    /// <summary>UpgradeType as its number.</summary>
    public int type;
    public int tier;
}

internal sealed class PerkPick
{
    public string name;
    public string rarity;
}

internal sealed class ResourceCount
{
    public string resource;
    public int quantity;
}

internal sealed class ModSnapshot
{
    public string guid;
    public string name;
    public string version;
    public List<ConfigValue> config = new();
}

internal sealed class ConfigValue
{
    /// <summary>"Section.Key".</summary>
    public string setting;
    public string value;
}

internal sealed class ConfigChange
{
    /// <summary>Attempt time (RTA) when it happened.</summary>
    public float time;
    public string kind;
    public string guid;
    public string setting;
    public string oldValue;
    public string newValue;
}

/// <summary>Waypoints drawn on a map, flat x, y pairs in cells.</summary>
internal sealed class Route
{
    public int seed;
    public List<int> points = new();
}

internal sealed class ExportFile
{
    public string modVersion;
    public string exportedAt;
    public string player;
    public string steamId;
    public List<Attempt> attempts = new();
}
