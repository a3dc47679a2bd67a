using System;
using System.Collections.Generic;
using System.Linq;

namespace SCTSpeedrun;

/// <summary>One run to practise: its map, tier and the progress it started with.</summary>
internal sealed class PracticeTarget
{
    public string SourceAttemptId;
    public int MapSeed;
    public int Tier = 1;
    /// <summary>The game's RunCount for that run.</summary>
    public int RunIndex = 1;
    public string Label = "";
    public GameMode Mode = GameMode.Normal;
    public List<Mutator> Mutators = new();
    // What RecordRunStart stored for that run; 0 / empty for a map seed typed by hand.
    public int QuotaTarget;
    public int QuotaProgress;
    public List<UpgradeLevel> Upgrades = new();

    public static PracticeTarget From(Attempt attempt, RunRecord run) => new()
    {
        SourceAttemptId = attempt.id,
        MapSeed = run.seed,
        Tier = Math.Max(1, run.tier),
        RunIndex = Math.Max(1, run.index),
        Label = $"{attempt.startedAt} {attempt.Category}, run #{run.index}",
        Mode = attempt.Mode,
        Mutators = attempt.mutators
            .Select(name => Enum.TryParse(name, out Mutator m) ? (Mutator?)m : null)
            .Where(m => m.HasValue).Select(m => m.Value).ToList(),
        QuotaTarget = run.quotaTarget,
        QuotaProgress = run.quotaProgress,
        Upgrades = run.upgrades.Select(u => new UpgradeLevel { type = u.type, tier = u.tier }).ToList(),
    };
}

internal static class Practice
{
    /// <summary>
    /// Writes the game's progress save so that Play starts exactly that run: Game.Start adds one to
    /// RunCount before building the map, hence RunIndex - 1.
    /// </summary>
    public static void WriteSave(PracticeTarget target)
    {
        PersistentSaveData save = SaveSystem.LoadProgress();
        save.RunCount = Math.Max(0, target.RunIndex - 1);
        save.Tier = Math.Max(1, target.Tier);
        if (target.QuotaTarget > 0)
        {
            save.CurrentQuotaTarget = target.QuotaTarget;
            save.CurrentQuotaProgress = target.QuotaProgress;
        }
        // The game's list keeps one entry per upgrade type: recorded tiers go into it.
        var tiers = save.UpgradeTiers ?? new Il2CppSystem.Collections.Generic.List<UpgradeTier>();
        foreach (var upgrade in target.Upgrades)
        {
            var entry = new UpgradeTier { upgradeType = (UpgradeType)upgrade.type, tier = upgrade.tier };
            int i = 0;
            while (i < tiers.Count && tiers[i].upgradeType != entry.upgradeType) i++;
            if (i < tiers.Count) tiers[i] = entry;
            else tiers.Add(entry);
        }
        save.UpgradeTiers = tiers;
        SaveSystem.SaveProgress(save);

        if (SaveSystem.ExistGameFile())
            Plugin.Logger.LogWarning("Entraînement : une partie en cours reste enregistrée, elle sera reprise");
        Plugin.Logger.LogInfo($"Entraînement préparé : run {target.RunIndex}, palier {save.Tier}, carte {target.MapSeed}");
    }
}
