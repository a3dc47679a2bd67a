using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SCTSpeedrun;

/// <summary>The game's map size in cells (y = MapHeight - 1 is the surface row).</summary>
internal static class Const
{
    public const int MapWidth = 100;
    public const int MapHeight = 100;
}

/// <summary>
/// One byte a cell, index x + y * MapWidth: 0 empty, 1 locked, 2 rock, 3 cave, 16 + resource for ores.
/// </summary>
internal static class MapCodes
{
    public const byte Empty = 0, Locked = 1, Rock = 2, Cave = 3, OreBase = 16;

    public static bool IsOre(byte code) => code >= OreBase;
    public static ResourceType Resource(byte code) => (ResourceType)(code - OreBase);

    public static byte Of(TileData tile) => tile.tileType switch
    {
        TileData.TileType.Locked => Locked,
        TileData.TileType.Ore => (byte)(OreBase + (int)tile.resourceType),
        _ => Rock
    };
}

/// <summary>
/// Map snapshots of the played runs, and previews of a seed through the game's own generator.
/// </summary>
internal static class MapGen
{
    private const int Layers = 6;

    /// <summary>The codes of the last map the game built, read by RunStartPatch.</summary>
    public static byte[] LastSnapshot { get; set; }

    public static string StatusText { get; private set; } = "";

    /// <summary>Seed Generate wants drawn by its InitGame; null outside Generate (not previewing).</summary>
    internal static int? ForcedSeed;

    public static void OnNewMap(BlockManager manager)
    {
        // A preview's map is not the run's: snapshotting it would record a wrong map on the run.
        if (ForcedSeed != null || manager == null) return;
        LastSnapshot = Codes(manager);
    }

    public static byte[] Generate(int seed)
    {
        GameObject go = null;
        ForcedSeed = seed;
        try
        {
            go = new GameObject("SCT aperçu");
            var bm = go.AddComponent<BlockManager>();
            bm.InitGame();
            // A generator that never drew its seed through Random.Range built some other map.
            if (bm._seed != seed)
            {
                StatusText = "Aperçu impossible : le générateur du jeu n'a pas pris la graine.";
                return null;
            }
            var codes = Codes(bm);
            if (Array.TrueForAll(codes, c => c == MapCodes.Empty))
            {
                StatusText = "Aperçu impossible : la carte générée est vide.";
                return null;
            }
            StatusText = $"Graine de carte {seed}.";
            return codes;
        }
        catch (Exception ex)
        {
            StatusText = $"Aperçu impossible : le générateur du jeu a échoué ({ex.Message}).";
            return null;
        }
        finally
        {
            ForcedSeed = null;
            if (go != null) UnityEngine.Object.Destroy(go);
        }
    }

    /// <summary>Layer 0 at the surface down to Layers - 1 at the bottom, evenly by depth.</summary>
    public static int LayerAt(int x, int y)
    {
        int depth = Mathf.Clamp(Const.MapHeight - 1 - y, 0, Const.MapHeight - 1);
        return depth * Layers / Const.MapHeight;
    }

    private static byte[] Codes(BlockManager manager)
    {
        int w = Const.MapWidth, h = Const.MapHeight;
        var codes = new byte[w * h];
        var tiles = manager.TileDatas;
        if (tiles == null) return codes;
        foreach (var pair in tiles)
        {
            var p = pair.Key;
            if (p.x >= 0 && p.x < w && p.y >= 0 && p.y < h && pair.Value != null)
                codes[p.x + p.y * w] = MapCodes.Of(pair.Value);
        }
        // Cave rule: right after generation nothing is dug, so an empty cell with ground somewhere
        // above it in its column is a cave; empty cells with only sky above are the open surface.
        for (int x = 0; x < w; x++)
        {
            bool underGround = false;
            for (int y = h - 1; y >= 0; y--)
            {
                int i = x + y * w;
                if (codes[i] != MapCodes.Empty) underGround = true;
                else if (underGround) codes[i] = MapCodes.Cave;
            }
        }
        return codes;
    }
}

/// <summary>
/// Picks the seed each InitGame should use: Generate's forced seed, else the active attempt's map
/// seed for this run (practice: its map seed); null keeps the game's own random draw.
/// </summary>
[HarmonyPatch(typeof(BlockManager), nameof(BlockManager.InitGame))]
internal static class MapSeedPatch
{
    /// <summary>Consumed by the first Random.Range inside InitGame, so only that draw is replaced.</summary>
    internal static int? Pending;

    private static void Prefix()
    {
        Pending = null;
        SCTCommon.Safe.Run("Graine de carte", () => Pending = MapGen.ForcedSeed ?? WantedSeed());
    }

    // A finalizer runs even when InitGame throws: a seed left unused must not leak into a later
    // Random.Range, and NewMapScopePatch's postfix (skipped by a throw) would leave the window open.
    private static void Finalizer()
    {
        Pending = null;
        NewMapScopePatch.InNewMap = false;
    }

    private static int? WantedSeed()
    {
        var attempt = Tracker.Data != null ? Tracker.Active : null;
        if (attempt == null) return null;
        // A practice run replays one map seed; 0 means none was given, so the game draws its own.
        if (attempt.practice) return attempt.practiceSeed != 0 ? attempt.practiceSeed : null;
        // Game.Start increments RunCount before InitGame, so this is the run being built.
        var game = Game.Instance;
        int run = game != null ? game._persistentSaveData.RunCount : 0;
        return Seeds.ForRun(attempt.seed, run);
    }
}

/// <summary>InitGame draws its seed with one Random.Range(1, int.MaxValue); that draw gets ours.</summary>
[HarmonyPatch(typeof(UnityEngine.Random), nameof(UnityEngine.Random.Range), new[] { typeof(int), typeof(int) })]
internal static class MapSeedDrawPatch
{
    private static bool Prefix(ref int __result)
    {
        if (!NewMapScopePatch.InNewMap || MapSeedPatch.Pending is not int seed) return true;
        MapSeedPatch.Pending = null;
        __result = seed;
        return false;
    }
}
