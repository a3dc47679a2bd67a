// Stand-in for the game's map of tiles (plain; not the real game).
// A 100 x 100 map drawn from one seed: y = 99 is the surface row, y goes up, depth = 99 - y.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TileData
{
    public enum TileType { Rock, Ore, Locked }

    public TileType tileType;
    public ResourceType resourceType;   // Stone for rock and border
    public int maxHealth;
    public int health;
    internal int depth;

    /// <summary>Harder with depth (one step per 25 rows) and, for ores, with rarity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DefineDurability()
    {
        maxHealth = tileType == TileType.Locked ? 9999
            : 2 + 2 * (depth / 25) + (tileType == TileType.Ore ? (int)resourceType : 0);
        health = maxHealth;
    }
}

public class BlockManager : MonoBehaviour
{
    internal const int Width = 100, Height = 100, Surface = 99;

    // Set in Start, not Awake: a detached BlockManager made only to generate a map never gets a
    // Start, so it never replaces the live one.
    public static BlockManager Instance;

    public int _seed;
    public Dictionary<Vector3Int, TileData> TileDatas = new();
    internal readonly List<Vector3Int> dug = new();   // broken since the map was made (game file)

    // Ores by depth: (resource, first depth, chance per cell in %). Deeper ores are rarer; Tin,
    // Platinum and Emerald are not placed in this plain map.
    private static readonly (ResourceType type, int depth, double chance)[] Ores =
    {
        (ResourceType.Coal, 1, 6), (ResourceType.Copper, 5, 5), (ResourceType.Iron, 20, 3.5),
        (ResourceType.Silver, 30, 2.5), (ResourceType.Gold, 40, 1.8), (ResourceType.Amethyst, 60, 1),
        (ResourceType.Diamond, 70, 0.7), (ResourceType.Ruby, 80, 0.5), (ResourceType.Pink_Diamond, 88, 0.3),
    };

    private void Start() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitGame()
    {
        // The only draw from the engine's random: everything else comes from the seed, so a seed
        // always gives the same map.
        _seed = UnityEngine.Random.Range(1, int.MaxValue);
        Generate(_seed);
    }

    /// <summary>Builds the map of a seed (also used to rebuild a resumed run's map).</summary>
    internal void Generate(int seed)
    {
        _seed = seed;
        TileDatas.Clear();
        dug.Clear();
        var rng = new System.Random(seed);
        var caves = new (int x, int y, int r)[12];
        for (int i = 0; i < caves.Length; i++)
            caves[i] = (rng.Next(5, Width - 5), rng.Next(5, Surface - 14), rng.Next(2, 5));

        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                var tile = new TileData { depth = Surface - y };
                if (x == 0 || x == Width - 1 || y == 0) tile.tileType = TileData.TileType.Locked;
                else if (y == Surface || InCave(caves, x, y)) continue;   // open surface and caves
                else
                {
                    double roll = rng.NextDouble() * 100;
                    // Rarest eligible ore first, then the commoner ones take the rest of the roll.
                    for (int i = Ores.Length - 1; i >= 0; i--)
                    {
                        if (tile.depth < Ores[i].depth) continue;
                        if (roll < Ores[i].chance) { tile.tileType = TileData.TileType.Ore; tile.resourceType = Ores[i].type; break; }
                        roll -= Ores[i].chance;
                    }
                }
                tile.DefineDurability();
                TileDatas[new Vector3Int(x, y, 0)] = tile;
            }
    }

    private static bool InCave((int x, int y, int r)[] caves, int x, int y)
    {
        foreach (var c in caves)
            if ((x - c.x) * (x - c.x) + (y - c.y) * (y - c.y) <= c.r * c.r) return true;
        return false;
    }

    /// <summary>Damages a tile; a broken ore goes to the player when the player's drill broke it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyTileDurability(Vector3Int position, Driller driller, int damage)
    {
        if (damage <= 0 || !TileDatas.TryGetValue(position, out var tile) || tile.tileType == TileData.TileType.Locked)
            return;
        tile.health -= damage;
        if (tile.health > 0) return;
        TileDatas.Remove(position);
        dug.Add(position);
        var player = Player.Instance;
        if (player == null || driller == null || driller != player.driller) return;
        if (tile.tileType == TileData.TileType.Ore) player.GiveResource(tile.resourceType, 1);
        var xp = RunXPManager.Instance;
        if (xp != null) xp.AddXp(1f * xp.GetXpMultiplier());
    }
}
