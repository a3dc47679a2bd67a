using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SCTSpeedrun;

public delegate void TileDestroyedHandler(Vector3Int position, TileData.TileType type, ResourceType resource,
                                          bool byPlayer, int maxHealth);

/// <summary>Game events the game itself doesn't publish, raised from our patches.</summary>
public static class RunEvents
{
    /// <summary>A tile left the map; the values are the tile's before it broke.</summary>
    public static event TileDestroyedHandler TileDestroyed;

    internal static void RaiseTileDestroyed(Vector3Int position, TileData.TileType type, ResourceType resource,
                                            bool byPlayer, int maxHealth)
        => TileDestroyed?.Invoke(position, type, resource, byPlayer, maxHealth);
}

/// <summary>
/// ModifyTileDurability removes a tile at 0 health: the tile is read before the call, since it
/// is gone after, and a tile present before and absent after broke during this call.
/// </summary>
[HarmonyPatch(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability))]
internal static class TileBreakPatch
{
    internal struct Before { public bool Exists; public TileData.TileType Type; public ResourceType Resource; public int MaxHealth; }

    private static void Prefix(BlockManager __instance, Vector3Int position, out Before __state)
    {
        var state = new Before();
        SCTCommon.Safe.Run("Bloc cassé (avant)", () =>
        {
            var tiles = __instance.TileDatas;
            if (tiles != null && tiles.TryGetValue(position, out var tile) && tile != null)
                state = new Before { Exists = true, Type = tile.tileType, Resource = tile.resourceType, MaxHealth = tile.maxHealth };
        });
        __state = state;
    }

    private static void Postfix(BlockManager __instance, Vector3Int position, Driller driller, Before __state)
    {
        if (!__state.Exists) return;
        SCTCommon.Safe.Run("Bloc cassé", () =>
        {
            var tiles = __instance.TileDatas;
            if (tiles != null && tiles.ContainsKey(position)) return;
            bool byPlayer = SCTCommon.Il2CppUtil.IsPlayer(driller);
            if (byPlayer) GhostRecorder.OnDig(position);
            RunEvents.RaiseTileDestroyed(position, __state.Type, __state.Resource, byPlayer, __state.MaxHealth);
        });
    }
}

/// <summary>Samples the player's path on the run's own frame.</summary>
[HarmonyPatch(typeof(Game), nameof(Game.Update))]
internal static class GhostSamplePatch
{
    private static void Postfix(Game __instance) => SCTCommon.Safe.Run("Fantôme", () => GhostRecorder.Sample(__instance));
}

/// <summary>
/// The current run's ghost (a position every GhostCodec.Interval s of run time) and digs, kept in
/// memory and written back encoded on the run at every change, so any tracker save carries them.
/// </summary>
internal static class GhostRecorder
{
    private static RunRecord _run;
    private static readonly List<Vector2> Samples = new();
    private static readonly List<Dig> Digs = new();

    /// <summary>
    /// The current run, with the lists switched to it when it changed: a fresh run starts empty,
    /// a resumed one (or a history reloaded from another slot) continues from its stored strings.
    /// </summary>
    private static RunRecord Sync()
    {
        var run = Tracker.Data != null ? Tracker.Active?.CurrentRun : null;
        if (ReferenceEquals(run, _run)) return run;
        _run = run;
        Samples.Clear();
        Digs.Clear();
        if (run == null) return null;
        // A damaged string is dropped rather than stopping the recording of the rest of the run.
        try { Samples.AddRange(GhostCodec.Decode(run.ghost)); } catch (FormatException) { }
        try { Digs.AddRange(DigCodec.Decode(run.digs)); } catch (FormatException) { }
        return run;
    }

    private static bool Live(Game game) => game != null && game.started && !game._runEnded && !game.paused;

    internal static void Sample(Game game)
    {
        var run = Sync();
        var player = Player.Instance;
        if (run == null || !Live(game) || player == null) return;
        var pos = player.transform.position;
        int before = Samples.Count;
        // The replay places sample i at i * Interval, so a long frame or a pause (run time still
        // counts) repeats the current position until the samples catch up with the run time.
        while (Samples.Count * GhostCodec.Interval <= run.duration)
            Samples.Add(new Vector2(pos.x, pos.y));
        if (Samples.Count != before) run.ghost = GhostCodec.Encode(Samples);
    }

    internal static void OnDig(Vector3Int cell)
    {
        var run = Sync();
        if (run == null || !Live(Game.Instance)) return;
        Digs.Add(new Dig { Time = run.duration, X = cell.x, Y = cell.y });
        run.digs = DigCodec.Encode(Digs);
    }
}
