/*
 * Harmony patches for an IL2CPP Unity mining game that add run mutators and a No Perks mode, and
 * feed a run tracker with run starts, ends, results, mined resources and chosen perks. The mutator
 * patches read Tracker.HasMutator and mostly rescale values the game returns, such as run time,
 * durability, upgrade values, XP and light. Start and end patches use a Prefix that captures a
 * flag in __state before the original runs, so the Postfix can tell a fresh run from a resumed
 * one, or a real end from a repeated call. Static fields carry state between patches: the map
 * snapshot from InitGame to Game.Start, mining scope flags from ModifyTileDurability to
 * GiveResource, and the No Perks level bonus from the end of the run to ProcessRunResults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SCTSpeedrun
{
    /// <summary>
    /// Turns a byte array into a base64 string of its raw Deflate compression, and back again.
    /// </summary>
    internal static class MapCodec
    {
        /// <summary>
        /// A null array gives null, so a run with no snapshot stores a null map.
        /// </summary>
        public static string Encode(byte[] codes)
        {
            if (codes == null) return null;
            using var ms = new MemoryStream();
            // leaveOpen is true so the MemoryStream outlives the DeflateStream. Disposing the
            // DeflateStream at the end of this using flushes the last compressed block, so ToArray
            // must come after it or the output would be cut short.
            using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, true))
                deflate.Write(codes, 0, codes.Length);
            return Convert.ToBase64String(ms.ToArray());
        }
        public static byte[] Decode(string data)
        {
            // Null or empty input, bad base64 and corrupt Deflate data all return null, so callers
            // only have to handle one failure value.
            if (string.IsNullOrEmpty(data)) return null;
            try
            {
                using var ms = new MemoryStream(Convert.FromBase64String(data));
                using var deflate = new DeflateStream(ms, CompressionMode.Decompress);
                using var output = new MemoryStream();
                deflate.CopyTo(output);
                return output.ToArray();
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// Runs after BlockManager.InitGame builds a map and hands that manager to MapGen.OnNewMap.
    /// RunStartPatch later reads MapGen.LastSnapshot when Game.Start records a fresh run.
    /// </summary>
    [HarmonyPatch(typeof(BlockManager), nameof(BlockManager.InitGame))]
    internal static class MapCapturePatch
    {
        private static void Postfix(BlockManager __instance)
        {
            SCTCommon.Safe.Run("Relevé de la carte", () => MapGen.OnNewMap(__instance));
        }
    }
    internal static class Mutators
    {
        /// <summary>
        /// Every Mutator enum value in declaration order. Random works on a copy, so this array is
        /// never changed.
        /// </summary>
        public static readonly Mutator[] All = (Mutator[])Enum.GetValues(typeof(Mutator));

        public static string Label(Mutator m) => m switch
        {
            Mutator.RichOres => "Filons riches",
            Mutator.Darkness => "Obscurité",
            Mutator.HardRock => "Roche dure",
            Mutator.Featherweight => "Poids plume",
            Mutator.AgainstClock => "Contre-la-montre",
            Mutator.OneTrip => "Un seul aller-retour",
            Mutator.NoBuild => "Pas de construction",
            Mutator.ReverseClock => "Chrono inversé",
            _ => m.ToString()
        };

        /// <summary>
        /// The ReverseClock text reads the config entries each time it is built, so edited values
        /// show up. The "0" format drops decimals.
        /// </summary>
        public static string Description(Mutator m) => m switch
        {
            Mutator.RichOres => "Minerais x2, chrono de run -30 %",
            Mutator.Darkness => "Lumière autour du chat x0.6",
            Mutator.HardRock => "Blocs 2x plus solides",
            Mutator.Featherweight => "Vitesse x1.5, inventaire x0.5",
            Mutator.AgainstClock => "Chrono de run -40 %, XP x2",
            Mutator.OneTrip => "Une seule livraison au conteneur par run, inventaire x2",
            Mutator.NoBuild => "Aucun bâtiment ne peut être fabriqué",
            Mutator.ReverseClock =>
                $"Départ à {Plugin.ReverseStartTier1.Value:0} s (palier 1) / {Plugin.ReverseStartTier2.Value:0} s (palier 2), chaque bloc cassé rend du temps selon sa solidité et sa rareté, jusqu'à {Plugin.ReverseMaxGainTier1.Value:0} s gagnés par run (palier 1) / {Plugin.ReverseMaxGainTier2.Value:0} s (palier 2)",
            _ => ""
        };

        /// <summary>
        /// Pairs that must not be drawn together. The lookup below treats each pair as symmetric.
        /// </summary>
        private static readonly (Mutator, Mutator)[] Incompatibilities =
        {
            (Mutator.OneTrip, Mutator.NoBuild),
        };

        /// <summary>
        /// Yields the partner for whichever side of a pair matches. A mutator that is in no pair
        /// yields nothing.
        /// </summary>
        public static IEnumerable<Mutator> IncompatibleWith(Mutator m)
        {
            foreach (var (a, b) in Incompatibilities)
            {
                if (a == m) yield return b;
                else if (b == m) yield return a;
            }
        }

        /// <summary>
        /// Draws one or two distinct mutators. After each pick, it also removes that pick's
        /// incompatible partners from the pool. For example, if OneTrip is drawn first, NoBuild is
        /// dropped before the second draw.
        /// </summary>
        public static List<Mutator> Random(System.Random rng)
        {
            // The upper bound of Next is exclusive, so count is 1 or 2.
            int count = rng.Next(1, 3); // 1-2
            var pool = new List<Mutator>(All);
            var picked = new List<Mutator>();
            for (int i = 0; i < count && pool.Count > 0; i++)
            {
                int idx = rng.Next(pool.Count);
                var m = pool[idx];
                picked.Add(m);
                pool.RemoveAt(idx);
                foreach (var bad in IncompatibleWith(m))
                    pool.Remove(bad);
            }
            return picked;
        }

        /// <summary>
        /// Multiplies the factors of the active mutators. With both RichOres and AgainstClock
        /// active, f = 0.7 × 0.6 = 0.42, so a 300 s timer becomes 126 s.
        /// </summary>
        public static float RunTimeFactor()
        {
            float f = 1f;
            if (Tracker.HasMutator(Mutator.RichOres)) f *= 0.7f;
            if (Tracker.HasMutator(Mutator.AgainstClock)) f *= 0.6f;
            // ReverseClock isn't here on purpose: it sets the start time to its own value
            return f;
        }
    }

    // ============================================================
    // Run start time (AgainstClock, RichOres), never below 10 s
    // ============================================================
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class MutatorRunTimePatch
    {
        /// <summary>
        /// The Prefix evaluates this before Game.Start runs, and Harmony hands the value to the
        /// Postfix.
        /// </summary>
        private static void Prefix(out bool __state)
        {
            // Save present at Start means this is a resumed run, not a fresh one
            __state = SaveSystem.ExistGameFile();
        }

        private static void Postfix(Game __instance, bool __state)
        {
            SCTCommon.Safe.Run("Mutateurs début de run", () => Apply(__instance, __state));
        }

        /// <summary>
        /// Leaves resumed runs, runs already ended, and RunCount 0 untouched. ReverseClock returns
        /// before the factor is applied, so its start time is not scaled by the other mutators.
        /// </summary>
        private static void Apply(Game game, bool resumed)
        {
            if (resumed || game._runEnded || game._persistentSaveData.RunCount == 0)
                return;
            if (Tracker.HasMutator(Mutator.ReverseClock))
            {
                // Sets the timer to the configured tier start value, then resets the per-run gain
                // tally to match the current RunCount.
                game._runTimer = ReverseClock.StartSeconds(game);
                ReverseClock.NewRun(game);
                game.AddRunTime(0f);
                return;
            }
            float factor = Mutators.RunTimeFactor();
            if (factor >= 1f) return;
            // For example, 100 s × 0.7 gives 70 s. 15 s × 0.42 = 6.3, which rounds to 6 and is
            // then raised to the 10 s floor.
            game._runTimer = Mathf.Max(10f, Mathf.Round(game._runTimer * factor));
            game.AddRunTime(0f);
        }
    }

    // ============================================================
    // Rich ores: only when mining (player driller) an ore tile
    // ============================================================
    [HarmonyPatch(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability))]
    internal static class RichOresScopePatch
    {
        /// <summary>
        /// True only inside a ModifyTileDurability call made by the player on an ore tile.
        /// RichOresPatch reads it, so only GiveResource calls made during such a call get doubled.
        /// </summary>
        internal static bool MiningOre;

        private static void Prefix(BlockManager __instance, Vector3Int position, Driller driller, out bool __state)
        {
            // Saves the outer value so the Postfix can put it back, which keeps nested calls from
            // clearing the flag for the outer call.
            __state = MiningOre;
            var tiles = __instance.TileDatas;
            // ContainsKey is checked first, so a position with no tile data gives false instead of
            // a lookup exception.
            MiningOre = SCTCommon.Il2CppUtil.IsPlayer(driller) && tiles.ContainsKey(position) &&
                        tiles[position].tileType == TileData.TileType.Ore;
        }

        private static void Postfix(bool __state) => MiningOre = __state;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GiveResource))]
    internal static class RichOresPatch
    {
        private static void Prefix(ref int quantity)
        {
            // quantity is passed by ref, so doubling it here changes what the game hands to the
            // player.
            if (RichOresScopePatch.MiningOre && Tracker.HasMutator(Mutator.RichOres))
                quantity *= 2;
        }
    }
    /// <summary>
    /// After the game computes a tile's durability, this doubles maxHealth and refills health to
    /// the new maximum. For example, 5 becomes 10 with health 10.
    /// </summary>
    [HarmonyPatch(typeof(TileData), nameof(TileData.DefineDurability))]
    internal static class HardRockPatch
    {
        private static void Postfix(TileData __instance)
        {
            if (!Tracker.HasMutator(Mutator.HardRock)) return;
            __instance.maxHealth *= 2;
            __instance.health = __instance.maxHealth;
        }
    }

    // ============================================================
    // Featherweight: speed x1.5, inventory x0.5 (min 1)
    // ============================================================
    [HarmonyPatch(typeof(UpgradeManager), nameof(UpgradeManager.GetValue))]
    internal static class FeatherweightPatch
    {
        /// <summary>
        /// Speed is multiplied by 1.5. Inventory is halved and rounded with Mathf.Round, which
        /// rounds halves to even, then floored at 1. For example, 5 → 2.5 → 2, 3 → 1.5 → 2, and 1 →
        /// 0.5 → 0 → 1.
        /// </summary>
        private static void Postfix(UpgradeType type, ref float __result)
        {
            if (!Tracker.HasMutator(Mutator.Featherweight)) return;
            if (type == UpgradeType.Speed) __result *= 1.5f;
            else if (type == UpgradeType.Inventory)
                __result = Mathf.Max(1f, Mathf.Round(__result * 0.5f));
        }
    }

    // ============================================================
    // One Trip: doubled inventory on top of Featherweight
    // ============================================================
    [HarmonyPatch(typeof(UpgradeManager), nameof(UpgradeManager.GetValue))]
    internal static class OneTripInventoryPatch
    {
        /// <summary>
        /// Patches the same GetValue as FeatherweightPatch, so when both mutators are active, both
        /// postfixes rewrite the same inventory value.
        /// </summary>
        private static void Postfix(UpgradeType type, ref float __result)
        {
            if (type == UpgradeType.Inventory && Tracker.HasMutator(Mutator.OneTrip))
                __result = Mathf.Round(__result * 2f);
        }
    }

    // ============================================================
    // One Trip: the main container locks once a visit has delivered something.
    // Keyed by block seed: the next run is a new seed, so it unlocks automatically.
    // ============================================================
    internal static class OneTrip
    {
        /// <summary>
        /// Set by OneTripDepositPatch while the main container menu is open. Cleared when a menu
        /// opens and when the lock is written on close.
        /// </summary>
        internal static bool DepositedThisVisit;

        /// <summary>
        /// Compares native Pointer values because two IL2CPP wrapper objects can refer to the same
        /// game object. It is false when no build is open or the game has no main container.
        /// </summary>
        public static bool IsMainContainerOpen
        {
            get
            {
                Build currentBuild = BuildInteraction.currentBuild;
                var game = Game.Instance;
                return currentBuild != null && game != null && game.mainContainer != null
                    && currentBuild.Pointer == game.mainContainer.Pointer;
            }
        }

        /// <summary>
        /// Locked when OneTrip is active and the recorded seed matches the current map seed. A
        /// recorded seed of 0 counts as "nothing recorded", and each new map seed releases the
        /// lock.
        /// </summary>
        public static bool Locked => Tracker.HasMutator(Mutator.OneTrip)
            && BlockManager.Instance != null
            && Tracker.Data.oneTripSeed != 0
            && Tracker.Data.oneTripSeed == BlockManager.Instance._seed;
    }

    [HarmonyPatch(typeof(BuildInteraction), nameof(BuildInteraction.OpenMenu))]
    internal static class OneTripOpenPatch
    {
        /// <summary>
        /// Every menu opening resets the deposit flag, so only deposits made after the latest
        /// opening count. Returning false skips OpenMenu for a locked main container, and the click
        /// sound is the only feedback.
        /// </summary>
        private static bool Prefix(Build build) => SCTCommon.Safe.Prefix("Un seul aller-retour (ouverture)", () =>
        {
            var game = Game.Instance;
            bool isMain = build != null && game != null && game.mainContainer != null
                && build.Pointer == game.mainContainer.Pointer;
            OneTrip.DepositedThisVisit = false;
            if (!isMain || !OneTrip.Locked)
                return true;
            AudioManager.Play("CLICK", AudioManager.MixerTarget.SFX, 0.2f, 0.5f);
            return false;
        });
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RemoveResource))]
    internal static class OneTripDepositPatch
    {
        /// <summary>
        /// Any positive RemoveResource while the main container is open counts as a delivery.
        /// </summary>
        private static void Prefix(int quantity)
        {
            if (quantity <= 0 || !Tracker.HasMutator(Mutator.OneTrip))
                return;
            if (OneTrip.IsMainContainerOpen)
                OneTrip.DepositedThisVisit = true;
        }
    }

    [HarmonyPatch(typeof(BuildInteraction), nameof(BuildInteraction.CloseMenu))]
    internal static class OneTripClosePatch
    {
        private static void Prefix()
        {
            SCTCommon.Safe.Run("Un seul aller-retour (fermeture)", () =>
            {
                // The lock is written only when this visit delivered something and the open menu
                // is the main container. Saving the current seed locks the container for the rest
                // of this map.
                if (!OneTrip.DepositedThisVisit || !OneTrip.IsMainContainerOpen || BlockManager.Instance == null)
                    return;
                OneTrip.DepositedThisVisit = false;
                Tracker.Data.oneTripSeed = BlockManager.Instance._seed;
                Tracker.Save();
            });
        }
    }

    // ============================================================
    // No Build: every build but the furnace is unavailable
    // ============================================================
    [HarmonyPatch(typeof(UpgradeManager), nameof(UpgradeManager.IsBuildAvailable))]
    internal static class NoBuildCraftPatch
    {
        /// <summary>
        /// Runs after the game's check and forces false for every build type except Furnace.
        /// </summary>
        private static void Postfix(BuildType buildType, ref bool __result)
        {
            if (buildType != BuildType.Furnace && Tracker.HasMutator(Mutator.NoBuild))
                __result = false;
        }
    }

    // No Build: builds are not given, except for the furnace path.
    [HarmonyPatch(typeof(Player), nameof(Player.GiveBuild))]
    internal static class NoBuildGivePatch
    {
        /// <summary>
        /// Returning false skips GiveBuild. The call goes through when NoBuild is off or when
        /// FurnaceGivePatch.CalledFromAssistMod reports true.
        /// </summary>
        private static bool Prefix() => !Tracker.HasMutator(Mutator.NoBuild) || FurnaceGivePatch.CalledFromAssistMod();
    }

    // ============================================================
    // Reverse Clock: each block the player breaks gives time back,
    // by its health and rarity, up to a cap per run
    // ============================================================
    internal static class ReverseClock
    {
        /// <summary>
        /// Unscaled time before which the next state write is held back.
        /// </summary>
        private static float _nextWrite;

        /// <summary>
        /// The stored gain counts only if it was recorded for the current RunCount. A tally left
        /// from an earlier run reads as 0.
        /// </summary>
        public static float Gained(Game game)
        {
            if (Tracker.Data.reverseRunIndex != game._persistentSaveData.RunCount)
                return 0f;
            return Tracker.Data.reverseGained;
        }

        /// <summary>
        /// Called from MutatorRunTimePatch at the start of a fresh ReverseClock run, so each run
        /// starts with a zero tally.
        /// </summary>
        public static void NewRun(Game game)
        {
            Tracker.Data.reverseGained = 0f;
            Tracker.Data.reverseRunIndex = game._persistentSaveData.RunCount;
            Tracker.SaveStateOnly();
        }

        /// <summary>
        /// If the tally belongs to another RunCount, it is re-keyed and zeroed before adding.
        /// Writes happen at most once per 2 s of unscaled time, so gains after the last write stay
        /// only in memory until the next write.
        /// </summary>
        private static void Add(Game game, float gain)
        {
            if (Tracker.Data.reverseRunIndex != game._persistentSaveData.RunCount)
            {
                Tracker.Data.reverseRunIndex = game._persistentSaveData.RunCount;
                Tracker.Data.reverseGained = 0f;
            }
            Tracker.Data.reverseGained += gain;
            if (Time.unscaledTime >= _nextWrite)
            {
                _nextWrite = Time.unscaledTime + 2f; // write at most every 2 s
                Tracker.SaveStateOnly();
            }
        }

        /// <summary>
        /// An effective tier of 1 or lower uses the tier 1 settings. Anything higher uses the tier
        /// 2 settings.
        /// </summary>
        private static bool FirstTier(Game game)
            => SCTCommon.EndlessApi.EffectiveTier(game._persistentSaveData.Tier) <= 1;

        public static float StartSeconds(Game game)
            => FirstTier(game) ? Plugin.ReverseStartTier1.Value : Plugin.ReverseStartTier2.Value;

        private static float Divisor(Game game)
            => FirstTier(game) ? Plugin.ReverseDivisorTier1.Value : Plugin.ReverseDivisorTier2.Value;

        public static float MaxGain(Game game)
            => FirstTier(game) ? Plugin.ReverseMaxGainTier1.Value : Plugin.ReverseMaxGainTier2.Value;

        /// <summary>
        /// Clamped at 0, so a tally above the cap yields no more time.
        /// </summary>
        public static float Remaining(Game game) => Mathf.Max(0f, MaxGain(game) - Gained(game));

        /// <summary>
        /// Each call adds another handler, so more than one call would grant time more than once
        /// per block.
        /// </summary>
        public static void Hook()
        {
            RunEvents.TileDestroyed += (Vector3Int position, TileData.TileType type, ResourceType resource, bool byPlayer, int maxHealth) =>
            {
                var game = Game.Instance;
                if (!byPlayer || game == null || game._runEnded || !Tracker.HasMutator(Mutator.ReverseClock))
                    return;
                // Only Ore and Rock tiles count, and only when their resource has a Rarity entry
                // and maxHealth is positive.
                if ((type != TileData.TileType.Ore && type != TileData.TileType.Rock)
                    || !Rarity.TryGetValue(resource, out float rarity) || maxHealth <= 0)
                    return;
                // For example, maxHealth 20, divisor 10 and Gold (1.5) give 3 s. With only 2 s
                // left under the cap, the gain is 2 s. A divisor below 1 is treated as 1.
                float gain = Mathf.Min(maxHealth / Mathf.Max(1f, Divisor(game)) * rarity, Remaining(game));
                if (gain <= 0f)
                    return;
                Add(game, gain);
                game.AddRunTime(gain);
            };
        }

        /// <summary>
        /// Multiplier applied to the time a broken block gives back. Resources not listed give no
        /// time.
        /// </summary>
        public static readonly Dictionary<ResourceType, float> Rarity = new Dictionary<ResourceType, float>
        {
            { ResourceType.Stone, 1f },
            { ResourceType.Coal, 1f },
            { ResourceType.Copper, 1.1f },
            { ResourceType.Tin, 1.2f },
            { ResourceType.Iron, 1.2f },
            { ResourceType.Silver, 1.3f },
            { ResourceType.Gold, 1.5f },
            { ResourceType.Platinum, 1.75f },
            { ResourceType.Emerald, 2f },
            { ResourceType.Diamond, 2.5f },
        };
    }

    // ============================================================
    // Against the Clock: XP x2
    // ============================================================
    [HarmonyPatch(typeof(RunXPManager), nameof(RunXPManager.GetXpMultiplier))]
    internal static class AgainstClockXpPatch
    {
        /// <summary>
        /// Doubles whatever multiplier the game computed, on top of any other bonuses it already
        /// includes.
        /// </summary>
        private static void Postfix(ref float __result)
        {
            if (Tracker.HasMutator(Mutator.AgainstClock))
                __result *= 2f;
        }
    }

    // ============================================================
    // Darkness: light emitters scaled down to x0.6
    // ============================================================
    [HarmonyPatch(typeof(LightEmitter), nameof(LightEmitter.FlickerLights))]
    internal static class DarknessPatch
    {
        /// <summary>
        /// Runs after each FlickerLights call, so the reduction is reapplied whenever the game
        /// updates the flicker.
        /// </summary>
        private static void Postfix(LightEmitter __instance)
        {
            if (Tracker.HasMutator(Mutator.Darkness))
                SCTCommon.PlayerLight.Scale(__instance, 0.6f);
        }
    }
    internal static class NoPerksMode
    {
        /// <summary>
        /// Depends only on the tracked save mode, not on any mutator.
        /// </summary>
        public static bool Active => Tracker.SaveMode == GameMode.NoPerks;

        /// <summary>
        /// Zero or negative costs pass unchanged, and a positive cost never drops below 1. For
        /// example, a discount of 25 on cost 10 gives 10 × 75 / 100 = 7.5, rounded up to 8. Cost 1
        /// gives 0.75, which becomes 1.
        /// </summary>
        public static int Discount(int cost)
        {
            if (!Active || cost <= 0) return cost;
            return Mathf.Max(1, Mathf.CeilToInt(cost * (100 - Plugin.NoPerksDiscount.Value) / 100f));
        }

        /// <summary>
        /// A triangular sum where the i-th level gained is worth n × i points. For example, n = 2
        /// and 3 levels gives 2 × 3 × 4 / 2 = 12.
        /// </summary>
        public static int LevelBonus(int levelsGained)
        {
            if (levelsGained <= 0) return 0;
            int n = Plugin.NoPerksPointsPerLevel.Value;
            return n * levelsGained * (levelsGained + 1) / 2;
        }
    }

    // ============================================================
    // No Perks: level-ups auto-skip (upgrades bought at the Computer instead)
    // ============================================================
    [HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.TriggerChoice))]
    internal static class NoPerksChoicePatch
    {
        /// <summary>
        /// Skipping TriggerChoice while No Perks is active means no level-up choice is offered.
        /// </summary>
        private static bool Prefix() => SCTCommon.Safe.Prefix("Sans perks level up", () => !NoPerksMode.Active);
    }

    [HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.ApplyChoice))]
    internal static class NoPerksApplyPatch
    {
        private static bool Prefix() => SCTCommon.Safe.Prefix("Sans perks choix", () => !NoPerksMode.Active);
    }

    // ============================================================
    // No Perks: levels still translate into conversion points, banked
    // as DataPoints when the run results screen pays out.
    // ============================================================
    [HarmonyPatch(typeof(Game), nameof(Game.EndRun))]
    internal static class NoPerksLevelBonusPatch
    {
        /// <summary>
        /// Skipped when the run has already ended, because EndRun does nothing real then.
        /// RunEndUpdatePatch calls Remember for the death path.
        /// </summary>
        private static void Prefix(Game __instance)
        {
            if (__instance._runEnded) return;
            SCTCommon.Safe.Run("Sans perks fin de run", () => Remember(RunXPManager.Instance));
        }

        internal static void Remember(RunXPManager xp)
        {
            if (!NoPerksMode.Active || xp == null) return;
            // Levels gained since the run's start level, clamped at 0. The bonus waits in
            // Tracker.Data until the results are processed.
            int gained = Mathf.Max(0, xp._level - xp.startLevel);
            Tracker.Data.pendingLevelBonus = NoPerksMode.LevelBonus(gained);
            Tracker.Save();
        }
    }

    [HarmonyPatch(typeof(ComputerManager), nameof(ComputerManager.ProcessRunResults))]
    internal static class NoPerksPayoutPatch
    {
        private static void Postfix(ComputerManager __instance)
            => SCTCommon.Safe.Run("Sans perks conversion", () => Payout(__instance));

        /// <summary>
        /// Adds the pending bonus to both the spendable and the total DataPoints, assigns the data
        /// back and saves it. The bonus is also tagged on the last ended run. Clearing it afterward
        /// means a second ProcessRunResults pays nothing.
        /// </summary>
        private static void Payout(ComputerManager computer)
        {
            int bonus = Tracker.Data.pendingLevelBonus;
            if (bonus <= 0) return;
            var data = computer._persistentSaveData;
            data.DataPoints += bonus;
            data.TotalDataPoints += bonus;
            computer._persistentSaveData = data;
            computer.Save();
            var last = Tracker.Active?.runs.LastOrDefault(r => r.ended);
            if (last != null) last.bonusPoints = bonus;
            Tracker.Data.pendingLevelBonus = 0;
            Tracker.Save();
            Plugin.Logger.LogInfo($"Sans perks : +{bonus} DataPoints de niveaux");
        }
    }

    // ============================================================
    // No Perks: the Computer sells upgrades cheaper than the game asks
    // ============================================================
    [HarmonyPatch(typeof(ComputerManager), nameof(ComputerManager.GetAvailableUpgrades))]
    internal static class NoPerksDisplayedCostPatch
    {
        /// <summary>
        /// Rewrites the cost of each upgrade the Computer lists, so the displayed price matches
        /// what NoPerksPurchaseCostPatch charges.
        /// </summary>
        private static void Postfix(Il2CppSystem.Collections.Generic.List<UpgradeManager.Upgrade> __result)
            => SCTCommon.Safe.Run("Sans perks prix affichés", () => Apply(__result));

        private static void Apply(Il2CppSystem.Collections.Generic.List<UpgradeManager.Upgrade> upgrades)
        {
            if (!NoPerksMode.Active || upgrades == null) return;
            for (int i = 0; i < upgrades.Count; i++)
            {
                var u = upgrades[i];
                u.cost = NoPerksMode.Discount(u.cost);
                // The changed entry is written back by index.
                upgrades[i] = u;
            }
        }
    }

    [HarmonyPatch(typeof(ComputerManager), nameof(ComputerManager.Upgrade))]
    internal static class NoPerksPurchaseCostPatch
    {
        // Costs are discounted for the purchase and restored right after it.
        private static Il2CppStructArray<int> Costs(UpgradeType type)
        {
            // Null when the type is not in the shared upgrade list. Both Prefix and Postfix then
            // skip the cost changes.
            int idx = SCTCommon.Il2CppUpgradeList.IndexOf(type);
            return idx >= 0 ? SCTCommon.Il2CppUpgradeList.CostsAt(idx) : null;
        }

        /// <summary>
        /// Discounts the live cost array in place just for the Upgrade call and hands the original
        /// values to the Postfix through __state.
        /// </summary>
        private static void Prefix(UpgradeType upgradeType, out int[] __state)
        {
            int[] state = null;
            // If Discount throws or No Perks is inactive, state stays null and the Postfix
            // restores nothing.
            SCTCommon.Safe.Run("Sans perks achat", () => state = Discount(upgradeType));
            __state = state;
        }

        private static int[] Discount(UpgradeType upgradeType)
        {
            if (!NoPerksMode.Active) return null;
            var costs = Costs(upgradeType);
            if (costs == null) return null;
            // Keeps every tier's original cost. For example, with a discount of 25, a costs array
            // {10, 40} becomes {8, 30} during the purchase.
            var original = new int[costs.Length];
            for (int i = 0; i < costs.Length; i++)
            {
                original[i] = costs[i];
                costs[i] = NoPerksMode.Discount(costs[i]);
            }
            return original;
        }

        /// <summary>
        /// Writes each saved original back by index, undoing the discount once the purchase is
        /// done.
        /// </summary>
        private static void Postfix(UpgradeType upgradeType, int[] __state)
        {
            if (__state == null) return;
            SCTCommon.Safe.Run("Sans perks achat (prix d'origine)", () =>
            {
                var costs = Costs(upgradeType);
                for (int i = 0; i < __state.Length; i++)
                    costs[i] = __state[i];
            });
        }
    }

    // ============================================================
    // Mode selection on a new game
    // ============================================================
    [HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.Play))]
    internal static class NewGamePatch
    {
        /// <summary>
        /// While true, Play runs without showing the mode dialog.
        /// </summary>
        internal static bool Bypass;

        private static bool Prefix(MainMenuController __instance)
        {
            // Shows the mode dialog only when there is no saved progress. Returning false skips
            // the game's own Play.
            if (Bypass || SaveSystem.HasSavedProgress()) return true;
            UI.ModeSelectDialog.Open(__instance);
            return false;
        }
    }

    // If no save survived the wipe, abandon the active run along with it.
    [HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.DeleteProgress))]
    internal static class DeleteProgressPatch
    {
        /// <summary>
        /// Checks after the deletion, so a save that survived leaves the active run untouched.
        /// </summary>
        private static void Postfix()
        {
            if (!SaveSystem.HasSavedProgress())
                Tracker.AbandonActive();
        }
    }
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class RunStartPatch
    {
        private static void Prefix(out bool __state)
        {
            bool resumed = false;
            // If the check throws, resumed stays false and the start is treated as fresh.
            SCTCommon.Safe.Run("Speedrun début de run (avant)", () => resumed = SaveSystem.ExistGameFile());
            __state = resumed; // a save file at Start means this is a resumed run, not a fresh one
        }

        private static void Postfix(Game __instance, bool __state)
        {
            SCTCommon.Safe.Run("Speedrun début de run", () =>
            {
                if (__instance._runEnded)
                    return; // game decided there's nothing to resume
                // Seed 0 is used when no BlockManager instance exists.
                int blockSeed = BlockManager.Instance != null ? BlockManager.Instance._seed : 0;
                var data = __instance._persistentSaveData;
                Tracker.OnRunStart(data.RunCount, data.Tier, resumed: __state, blockSeed);
                // Only fresh runs take the map, quota and upgrade snapshot. Resumed runs keep what
                // was recorded when they began.
                if (!__state) RecordRunStart(data);
            });
        }

        // The map snapshot was deposited by MapCapturePatch during InitGame()
        private static void RecordRunStart(PersistentSaveData save)
        {
            var run = Tracker.Active?.CurrentRun;
            if (run == null) return;
            // The snapshot is cleared after use, so a later run cannot pick up this map. With no
            // snapshot, the map is null.
            run.map = MapCodec.Encode(MapGen.LastSnapshot);
            MapGen.LastSnapshot = null;
            run.quotaTarget = save.CurrentQuotaTarget;
            run.quotaProgress = save.CurrentQuotaProgress;
            // Cleared before refilling, so recording the start again does not duplicate entries.
            run.upgrades.Clear();
            var upgrades = save.UpgradeTiers;
            if (upgrades != null)
                for (int i = 0; i < upgrades.Count; i++)
                    run.upgrades.Add(new UpgradeLevel { type = (int)upgrades[i].upgradeType, tier = upgrades[i].tier });
            Tracker.Save();
        }
    }
    [HarmonyPatch(typeof(Game), nameof(Game.EndRun))]
    internal static class RunEndPatch
    {
        private static void Prefix(Game __instance, out bool __state)
        {
            bool running = false;
            SCTCommon.Safe.Run("Speedrun fin de run (avant)", () => running = !__instance._runEnded);
            // Captured before the original runs, because EndRun itself sets _runEnded.
            __state = running; // EndRun bails out early if already ended; then it's not a real end
        }

        private static void Postfix(bool __state)
        {
            // Passes the final XP level, or 0 when there is no RunXPManager.
            if (__state) SCTCommon.Safe.Run("Speedrun fin de run", () =>
                Tracker.OnRunEnd(RunXPManager.Instance != null ? RunXPManager.Instance._level : 0));
        }
    }

    // Death path: the run can end inside Game.Update; catch the frame where
    // _runEnded flips to true.
    [HarmonyPatch(typeof(Game), nameof(Game.Update))]
    internal static class RunEndUpdatePatch
    {
        /// <summary>
        /// Records whether the run was still going before this frame's Update.
        /// </summary>
        private static void Prefix(Game __instance, out bool __state)
            => __state = !__instance._runEnded;

        private static void Postfix(Game __instance, bool __state)
        {
            // Acts only on the single frame where _runEnded goes from false to true.
            if (!__state || !__instance._runEnded) return;
            SCTCommon.Safe.Run("Speedrun fin de run", () =>
            {
                var xp = RunXPManager.Instance;
                Tracker.OnRunEnd(xp != null ? xp._level : 0);
                // Stores the No Perks level bonus for this end path too, as NoPerksLevelBonusPatch
                // does for EndRun.
                NoPerksLevelBonusPatch.Remember(xp);
            });
        }
    }
    [HarmonyPatch(typeof(ComputerManager), nameof(ComputerManager.ProcessRunResults))]
    internal static class RunResultsPatch
    {
        /// <summary>
        /// State read before ProcessRunResults changes it: the effective tier, the demo completion
        /// flag and the container contents.
        /// </summary>
        internal struct Before { public int Tier; public bool Completed; public List<(ResourceType, int)> Delivered; }

        private static void Prefix(ComputerManager __instance, out Before __state)
        {
            var state = new Before { Delivered = new List<(ResourceType, int)>() };
            SCTCommon.Safe.Run("Speedrun conversion (avant)", () =>
            {
                var save = __instance._persistentSaveData;
                // The container contents are copied into a plain list before the original runs.
                var output = save.MainContainerOutputStorage;
                if (output != null)
                    for (int i = 0; i < output.Count; i++)
                        state.Delivered.Add((output[i].resourceType, output[i].quantity));
                state.Tier = SCTCommon.EndlessApi.EffectiveTier(save.Tier);
                state.Completed = save.HasCompletedDemo;
            });
            __state = state;
        }

        private static void Postfix(ComputerManager __instance, Before __state)
        {
            SCTCommon.Safe.Run("Speedrun conversion", () =>
            {
                var save = __instance._persistentSaveData;
                int effective = SCTCommon.EndlessApi.EffectiveTier(save.Tier);
                // A run counts as won when the demo flag turned true during this call, or when the
                // effective tier crossed from 2 or below to 3 or above. Going from 2 to 3 wins,
                // but going from 3 to 4 does not.
                bool wonNow = (!__state.Completed && save.HasCompletedDemo)
                    || (__state.Tier <= 2 && effective >= 3); // Endless palier 3 reached
                Tracker.OnRunResults(__instance._convertedTotal, __state.Delivered,
                    __state.Tier, effective, wonNow);
            });
        }
    }

    [HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.ApplyChoice))]
    internal static class PerkChoicePatch
    {
        // A prefix that skipped the original (No Perks) applied no perk, so none is recorded.
        private static void Postfix(TemporaryUpgradeChoice choice, bool __runOriginal)
        {
            // __runOriginal is false when a prefix skipped ApplyChoice.
            if (__runOriginal) Tracker.OnPerk(GetPerkName(choice.upgradeType), choice.rarity);
        }

        /// <summary>
        /// Tries the game's localized name for known enum values, then a loaded perk plugin that
        /// declares this type, then a numeric label.
        /// </summary>
        private static string GetPerkName(UpgradeType type)
        {
            if (Enum.IsDefined(typeof(UpgradeType), type))
            {
                try { return GameLocalization.Get(TemporaryUpgradeChoiceLine.GetUpgradeNameLocalizationKey(type)); }
                catch (Exception) { return type.ToString(); } // missing localization key
            }
            // Extended type: let the perk's own mod name it.
            foreach (var loaded in SCTCommon.Il2CppUtil.Plugins())
            {
                // Only BasePlugin instances whose GUID starts with "sct.perk." are checked. Their
                // PerkType and PerkName properties are read by reflection, and the first plugin
                // whose PerkType equals this type wins.
                if (loaded.Instance is not BepInEx.Unity.IL2CPP.BasePlugin plugin
                    || !loaded.Metadata.GUID.StartsWith("sct.perk.")) continue;
                var perkType = plugin.GetType();
                var resolved = AccessTools.Property(perkType, "PerkType")?.GetValue(plugin);
                if (resolved is not UpgradeType declared || declared != type) continue;
                // Falls back to the plugin's metadata name when PerkName is missing or not a
                // string.
                return AccessTools.Property(perkType, "PerkName")?.GetValue(plugin) as string ?? loaded.Metadata.Name;
            }
            return $"Perk #{(int)type}";
        }
    }
    // ============================================================
    // Mining detection: bracket the player's driller action
    // ============================================================
    [HarmonyPatch(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability))]
    internal static class MiningScopePatch
    {
        /// <summary>
        /// Counts how deep the player's ModifyTileDurability calls are nested. A value above 0
        /// means a resource given now comes from mining.
        /// </summary>
        internal static int Depth;

        private static void Prefix(Driller driller, out bool __state)
        {
            __state = SCTCommon.Il2CppUtil.IsPlayer(driller);
            // Only player calls change the count, so the Postfix decrements only what this Prefix
            // incremented.
            if (__state) Depth++;
        }

        private static void Postfix(bool __state)
        {
            if (__state) Depth--;
        }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.GiveResource))]
    internal static class MinedResourcePatch
    {
        private static void Postfix(ResourceType resourceType, int quantity)
        {
            // Ignores resources given outside the player's drilling and zero or negative
            // quantities.
            if (MiningScopePatch.Depth > 0 && quantity > 0)
                Tracker.OnMined(resourceType, quantity);
        }
    }

    // True while BlockManager.InitGame runs.
    [HarmonyPatch(typeof(BlockManager), nameof(BlockManager.InitGame))]
    internal static class NewMapScopePatch
    {
        internal static bool InNewMap;

        /// <summary>
        /// Set before InitGame runs and cleared after it, so the flag is true only while the map is
        /// being built.
        /// </summary>
        private static void Prefix() => InNewMap = true;
        private static void Postfix() => InNewMap = false;
    }
}
