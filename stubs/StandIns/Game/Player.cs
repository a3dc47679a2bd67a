// Stand-in for the game's player, drills, lights and builds (plain; not the real game).
// Also the player's actions the host calls (MoveTo, Mine, Deliver, Craft).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Driller : MonoBehaviour { }

public class LightEmitter : MonoBehaviour
{
    public float radius, baseRadius;

    private void Update() => FlickerLights();

    /// <summary>Each frame the light starts again from its base radius (then patches may scale it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlickerLights() => radius = baseRadius;
}

public class Build : MonoBehaviour { }

public static class BuildInteraction
{
    public static Build currentBuild;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OpenMenu(Build build) => currentBuild = build;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CloseMenu() => currentBuild = null;
}

public class Player : MonoBehaviour
{
    public static Player Instance;

    public Driller driller;
    public bool dead;
    public Dictionary<ResourceType, int> inventory = new();
    public List<BuildType> builds = new();

    public int InventoryCount => inventory.Values.Sum();

    private void Awake() => Instance = this;

    // The camera follows the player.
    private void Update()
    {
        var cam = Camera.main;
        if (cam != null) cam.transform.position = new Vector3(transform.position.x, transform.position.y, -10);
    }

    private static float Value(UpgradeType type, float fallback)
        => UpgradeManager.Instance != null ? UpgradeManager.Instance.GetValue(type) : fallback;

    /// <summary>Adds up to what the inventory still holds; the rest is lost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveResource(ResourceType resourceType, int quantity)
    {
        int n = Mathf.Min(quantity, (int)Value(UpgradeType.Inventory, 10) - InventoryCount);
        if (n <= 0) return;
        inventory[resourceType] = inventory.GetValueOrDefault(resourceType) + n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveResource(ResourceType resourceType, int quantity)
    {
        int left = inventory.GetValueOrDefault(resourceType) - quantity;
        if (left > 0) inventory[resourceType] = left;
        else inventory.Remove(resourceType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveBuild(BuildType buildType) => builds.Add(buildType);

    // ---- The player's actions (called by the host) ----

    public void MoveTo(int x, int y)
        => transform.position = new Vector3(Mathf.Clamp(x, 0, BlockManager.Width - 1), Mathf.Clamp(y, 0, BlockManager.Height - 1), 0);

    /// <summary>Drills a tile until it breaks; damage per hit from DrillPower.</summary>
    public string Mine(int x, int y)
    {
        var game = Game.Instance;
        var blocks = BlockManager.Instance;
        var position = new Vector3Int(x, y, 0);
        if (game != null && game._runEnded) return "La run est terminée.";
        if (blocks == null || !blocks.TileDatas.TryGetValue(position, out var tile)) return "Rien à creuser ici.";
        if (tile.tileType == TileData.TileType.Locked) return "Bloc indestructible.";
        int damage = Mathf.Max(1, Mathf.RoundToInt(Value(UpgradeType.DrillPower, 1)));
        int hits = 0;
        // Bounded, in case a patch keeps the tile alive.
        while (blocks.TileDatas.ContainsKey(position) && hits < 1000)
        {
            blocks.ModifyTileDurability(position, driller, damage);
            hits++;
        }
        if (game != null) game.SaveGameFile();
        return $"{(tile.tileType == TileData.TileType.Ore ? tile.resourceType.ToString() : "Roche")} cassé en {hits} coup(s).";
    }

    /// <summary>Opens the main container, deposits the whole inventory, closes it.</summary>
    public string Deliver()
    {
        var game = Game.Instance;
        if (game == null || game.mainContainer == null) return "Pas de conteneur.";
        BuildInteraction.OpenMenu(game.mainContainer);
        if (BuildInteraction.currentBuild == null || BuildInteraction.currentBuild != game.mainContainer)
            return "Le conteneur reste fermé.";
        var storage = game._persistentSaveData.MainContainerOutputStorage;
        if (storage == null) { BuildInteraction.CloseMenu(); return "Pas de partie en cours."; }
        var parts = new List<string>();
        foreach (var (type, quantity) in inventory.ToList())
        {
            RemoveResource(type, quantity);
            int i = 0;
            while (i < storage.Count && storage[i].resourceType != type) i++;
            if (i < storage.Count) storage[i] = new StoredResource { resourceType = type, quantity = storage[i].quantity + quantity };
            else storage.Add(new StoredResource { resourceType = type, quantity = quantity });
            parts.Add($"{type} x{quantity}");
        }
        BuildInteraction.CloseMenu();
        SaveSystem.SaveProgress(game._persistentSaveData);
        game.SaveGameFile();
        return parts.Count == 0 ? "Inventaire vide." : "Livré : " + string.Join(", ", parts);
    }

    public string Craft(BuildType buildType)
    {
        if (UpgradeManager.Instance == null || !UpgradeManager.Instance.IsBuildAvailable(buildType))
            return $"{buildType} : pas disponible.";
        // Crafting is its own path: GiveBuild is the give path (the assist mod's).
        builds.Add(buildType);
        return $"{buildType} fabriqué.";
    }
}
