// Stand-in for the game's own enums and small helpers (plain; not the real game).
// Only the names the plug-in uses, with simple French texts for the player.
using System;
using System.Collections.Generic;

public enum ResourceType { Stone, Coal, Copper, Tin, Iron, Silver, Gold, Platinum, Emerald, Diamond, Amethyst, Pink_Diamond, Ruby }

public enum UpgradeType { Speed, Inventory, DrillPower, RunTime, Light }

public enum BuildType { Furnace, Conveyor, Lamp }

public enum TemporaryUpgradeRarity { Common, Rare, Epic, Legendary }

/// <summary>One perk offered at a level-up.</summary>
public class TemporaryUpgradeChoice
{
    public UpgradeType upgradeType;
    public TemporaryUpgradeRarity rarity;
}

public static class TemporaryUpgradeChoiceLine
{
    public static string GetUpgradeNameLocalizationKey(UpgradeType type) => "upgrade." + type;
}

public static class GameLocalization
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["upgrade.Speed"] = "Vitesse",
        ["upgrade.Inventory"] = "Inventaire",
        ["upgrade.DrillPower"] = "Puissance de forage",
        ["upgrade.RunTime"] = "Durée de run",
        ["upgrade.Light"] = "Lumière",
    };

    // Like a missing entry in a real table, an unknown key throws (KeyNotFoundException).
    public static string Get(string key) => Texts[key];
}

public static class AudioManager
{
    public enum MixerTarget { SFX, Music }

    // No sound here: the name is printed so a host transcript shows what would have played.
    public static void Play(string name, MixerTarget target, float volume, float pitch)
        => Console.WriteLine($"[son] {name}");
}
