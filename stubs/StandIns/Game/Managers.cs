// Stand-in for the game's upgrades, Computer, run XP and perks (plain; not the real game).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2List = Il2CppSystem.Collections.Generic;

/// <summary>One upgrade: costs[tier] buys the next tier, values[tier] is its value.</summary>
public class UpgradeData
{
    public UpgradeType upgradeType;
    public Il2CppStructArray<int> costs;
    public float[] values;
}

public class UpgradeManager : MonoBehaviour
{
    public struct Upgrade { public UpgradeType upgradeType; public int tier; public int cost; }

    public static UpgradeManager Instance;

    public Il2List.List<UpgradeData> upgrades = new();
    internal readonly Dictionary<UpgradeType, float> runBonus = new();   // perks, this run only

    private void Awake()
    {
        Instance = this;
        Add(UpgradeType.Speed, new[] { 5, 12, 25, 50 }, 4, 5, 6, 7, 8);
        Add(UpgradeType.Inventory, new[] { 5, 10, 20, 40 }, 10, 15, 20, 30, 40);
        Add(UpgradeType.DrillPower, new[] { 8, 16, 30, 60 }, 1, 2, 3, 4, 6);
        Add(UpgradeType.RunTime, new[] { 6, 14, 28, 55 }, 0, 20, 40, 60, 90);
        Add(UpgradeType.Light, new[] { 4, 10, 20 }, 5, 6, 7, 8);
    }

    private void Add(UpgradeType type, int[] costs, params float[] values)
        => upgrades.Add(new UpgradeData { upgradeType = type, costs = costs, values = values });

    internal UpgradeData Find(UpgradeType type)
    {
        foreach (var u in upgrades) if (u.upgradeType == type) return u;
        return null;
    }

    /// <summary>Bought tier of an upgrade, from the progress of the live game.</summary>
    internal static int TierOf(PersistentSaveData data, UpgradeType type)
    {
        if (data.UpgradeTiers != null)
            foreach (var t in data.UpgradeTiers) if (t.upgradeType == type) return t.tier;
        return 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetValue(UpgradeType type)
    {
        float bonus = runBonus.GetValueOrDefault(type);
        var data = Find(type);
        if (data == null) return bonus;
        int tier = Game.Instance != null ? TierOf(Game.Instance._persistentSaveData, type) : 0;
        return data.values[Mathf.Clamp(tier, 0, data.values.Length - 1)] + bonus;
    }

    /// <summary>The furnace is always there; the other builds come with an upgrade.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBuildAvailable(BuildType buildType)
    {
        var data = Game.Instance != null ? Game.Instance._persistentSaveData : default;
        return buildType switch
        {
            BuildType.Furnace => true,
            BuildType.Conveyor => TierOf(data, UpgradeType.Speed) >= 1,
            _ => TierOf(data, UpgradeType.Light) >= 1,
        };
    }
}

public class ComputerManager : MonoBehaviour
{
    public static ComputerManager Instance;

    public static Dictionary<ResourceType, int> ResourceValues = new()
    {
        [ResourceType.Stone] = 0, [ResourceType.Coal] = 1, [ResourceType.Copper] = 2, [ResourceType.Tin] = 2,
        [ResourceType.Iron] = 3, [ResourceType.Silver] = 5, [ResourceType.Gold] = 8, [ResourceType.Platinum] = 12,
        [ResourceType.Emerald] = 16, [ResourceType.Amethyst] = 20, [ResourceType.Diamond] = 25,
        [ResourceType.Ruby] = 30, [ResourceType.Pink_Diamond] = 40,
    };

    // A copy of Game's struct: Game.Start hands its copy over, Save hands this one back.
    public PersistentSaveData _persistentSaveData;
    public int _convertedTotal;

    /// <summary>Points to deliver in a tier (about three runs' worth).</summary>
    internal static int QuotaFor(int tier) => tier <= 1 ? 30 : 80 + 60 * (tier - 2);

    private void Awake()
    {
        Instance = this;
        _persistentSaveData = SaveSystem.LoadProgress();
    }

    /// <summary>Converts what was delivered into points against the quota; ends the run's game file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessRunResults()
    {
        var data = _persistentSaveData;
        int total = 0;
        foreach (var s in data.MainContainerOutputStorage)
            total += s.quantity * ResourceValues.GetValueOrDefault(s.resourceType);
        data.MainContainerOutputStorage.Clear();
        _convertedTotal = total;
        data.CurrentQuotaProgress += total;
        data.DataPoints += total;
        data.TotalDataPoints += total;
        if (data.CurrentQuotaProgress >= data.CurrentQuotaTarget)
        {
            data.Tier++;
            if (data.Tier > 2) data.HasCompletedDemo = true;
            data.CurrentQuotaTarget = QuotaFor(data.Tier);
            data.CurrentQuotaProgress = 0;
        }
        _persistentSaveData = data;
        Save();
        SaveSystem.DeleteGameFile();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Il2List.List<UpgradeManager.Upgrade> GetAvailableUpgrades()
    {
        var list = new Il2List.List<UpgradeManager.Upgrade>();
        foreach (var u in UpgradeManager.Instance.upgrades)
        {
            int tier = UpgradeManager.TierOf(_persistentSaveData, u.upgradeType);
            if (tier < u.costs.Length)
                list.Add(new UpgradeManager.Upgrade { upgradeType = u.upgradeType, tier = tier, cost = u.costs[tier] });
        }
        return list;
    }

    /// <summary>Buys the next tier; the cost is read from the cost array at the time of the call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Upgrade(UpgradeType upgradeType)
    {
        var u = UpgradeManager.Instance.Find(upgradeType);
        var data = _persistentSaveData;
        int tier = UpgradeManager.TierOf(data, upgradeType);
        if (u == null || tier >= u.costs.Length || data.DataPoints < u.costs[tier])
        {
            AudioManager.Play("ERROR", AudioManager.MixerTarget.SFX, 1f, 1f);
            return;
        }
        data.DataPoints -= u.costs[tier];
        for (int i = 0; i < data.UpgradeTiers.Count; i++)
            if (data.UpgradeTiers[i].upgradeType == upgradeType)
                data.UpgradeTiers[i] = new UpgradeTier { upgradeType = upgradeType, tier = tier + 1 };
        _persistentSaveData = data;
        AudioManager.Play("UPGRADE", AudioManager.MixerTarget.SFX, 1f, 1f);
        Save();
    }

    public void Save()
    {
        if (Game.Instance != null) Game.Instance._persistentSaveData = _persistentSaveData;
        SaveSystem.SaveProgress(_persistentSaveData);
    }
}

public class RunXPManager : MonoBehaviour
{
    public static RunXPManager Instance;

    public int _level = 1, startLevel = 1;
    public float xp;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetXpMultiplier() => 1f;

    /// <summary>Level n needs 5 * n xp; each level reached offers a perk choice.</summary>
    public void AddXp(float amount)
    {
        xp += amount;
        while (xp >= 5 * _level)
        {
            xp -= 5 * _level;
            _level++;
            if (TemporaryUpgradeManager.Instance != null) TemporaryUpgradeManager.Instance.TriggerChoice();
        }
    }

    /// <summary>Host: adds the xp missing for the next level.</summary>
    public void LevelUp() => AddXp(Mathf.Max(0f, 5 * _level - xp));
}

public class TemporaryUpgradeManager : MonoBehaviour
{
    public static TemporaryUpgradeManager Instance;

    public List<TemporaryUpgradeChoice> choices = new();

    private void Awake() => Instance = this;

    /// <summary>Offers three different upgrades, each with a rarity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerChoice()
    {
        var pool = new List<UpgradeType>((UpgradeType[])System.Enum.GetValues(typeof(UpgradeType)));
        choices.Clear();
        for (int i = 0; i < 3 && pool.Count > 0; i++)
        {
            int k = UnityEngine.Random.Range(0, pool.Count), roll = UnityEngine.Random.Range(0, 100);
            var rarity = roll < 60 ? TemporaryUpgradeRarity.Common : roll < 85 ? TemporaryUpgradeRarity.Rare
                : roll < 97 ? TemporaryUpgradeRarity.Epic : TemporaryUpgradeRarity.Legendary;
            choices.Add(new TemporaryUpgradeChoice { upgradeType = pool[k], rarity = rarity });
            pool.RemoveAt(k);
        }
        AudioManager.Play("LEVEL_UP", AudioManager.MixerTarget.SFX, 1f, 1f);
    }

    /// <summary>A bonus for this run: half an upgrade step per rarity rank (run time is added at once).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyChoice(TemporaryUpgradeChoice choice)
    {
        var upgrades = UpgradeManager.Instance;
        if (choice != null && upgrades != null && upgrades.Find(choice.upgradeType) is { } data && data.values.Length > 1)
        {
            float bonus = (data.values[1] - data.values[0]) * 0.5f * (1 + (int)choice.rarity);
            upgrades.runBonus[choice.upgradeType] = upgrades.runBonus.GetValueOrDefault(choice.upgradeType) + bonus;
            if (choice.upgradeType == UpgradeType.RunTime && Game.Instance != null) Game.Instance.AddRunTime(bonus);
        }
        choices.Clear();
    }
}
