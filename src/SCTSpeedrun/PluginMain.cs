/*
 * Starts the plug-in when BepInEx calls Load. Load publishes the logger and config file through
 * static fields, binds every setting, prepares the data folder, and loads the tracker history. It
 * then hooks the reverse clock, attaches the in-game behaviours, and applies every Harmony patch
 * in the assembly last. The static ConfigEntry fields are how the rest of the plug-in reads the
 * settings.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SCTSpeedrun.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SCTSpeedrun;

/// <summary>
/// The GUID is also the Harmony id used at the end of Load. It is the key under which the
/// chainloader's plug-in table holds this plug-in, which is how the host's setting and reload
/// commands find its config.
/// </summary>
[BepInPlugin(Guid, "SCT Speedrun", "2.4.1")]
public class Plugin : BasePlugin
{
    // Tracker and the vanilla list name this GUID; Transfer writes 2.4.1 as modVersion.
    public const string Guid = "sct.speedrun";

    /// <summary>
    /// Static so that static classes such as SpeedrunStorage and Practice can log through
    /// Plugin.Logger; it stays null until Load runs.
    /// </summary>
    public static ManualLogSource Logger;
    /// <summary>This plug-in's config file (MovableBox keeps the overlay positions in it).</summary>
    public static ConfigFile Settings;

    /// <summary>
    /// Filled once by BindSettings; each entry's Value follows the config file, so readers see a
    /// changed setting without any reload code here.
    /// </summary>
    public static ConfigEntry<bool> ShowTimer, ShowMenuPanel, ShowRoute;
    public static ConfigEntry<TimingMethod> PrimaryTiming;
    public static ConfigEntry<bool> CountAssistedRuns;
    public static ConfigEntry<Key> HistoryKey, LayoutKey;
    public static ConfigEntry<int> NoPerksDiscount, NoPerksPointsPerLevel;
    public static ConfigEntry<float> ReverseStartTier1, ReverseStartTier2;
    public static ConfigEntry<float> ReverseMaxGainTier1, ReverseMaxGainTier2;
    public static ConfigEntry<float> ReverseDivisorTier1, ReverseDivisorTier2;

    public override void Load()
    {
        // Set first, because the loading steps below may log through Plugin.Logger
        // (SpeedrunStorage.Load reports an unreadable history that way).
        Logger = Log;
        Settings = Config;
        // Bound before any behaviour is added or patch applied, so code reading these static
        // entries never finds them null.
        BindSettings(Config);

        // The history, the exports and the imports live together under BepInEx/config.
        Transfer.RootDir = Path.Combine(Paths.ConfigPath, "SCTSpeedrun");
        // Harmless when the folder exists; SpeedrunStorage builds the history path from
        // Transfer.RootDir, so RootDir is set before Tracker.Load.
        Directory.CreateDirectory(Transfer.RootDir);
        Tracker.Load();
        ReverseClock.Hook();

        AddBehaviour<TrackerBehaviour>();
        AddBehaviour<TimerOverlay>();
        AddBehaviour<HistoryWindow>();
        AddBehaviour<ModeSelectDialog>();
        AddBehaviour<MapWindow>();
        AddBehaviour<QuickStartPanel>();

        // PatchAll applies every [HarmonyPatch] class of this assembly, such as FurnaceGivePatch
        // and TileBreakPatch, once settings, history and behaviours are in place.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo($"SCT Speedrun chargé : {Tracker.Data.attempts.Count} tentative(s) dans l'historique");
    }

    // Managed MonoBehaviours must be known to IL2CPP before a GameObject can hold them.
    private void AddBehaviour<T>() where T : MonoBehaviour
    {
        ClassInjector.RegisterTypeInIl2Cpp<T>();
        AddComponent<T>();
    }

    /// <summary>
    /// Bind returns the entry holding the value stored in the config file, or the default when the
    /// file has none. The section and key strings are what the file stores, so renaming one drops
    /// players' saved values.
    /// </summary>
    private static void BindSettings(ConfigFile config)
    {
        ShowTimer = config.Bind("Affichage", "ShowTimer", true,
            "Afficher le chrono de la tentative en jeu.");
        ShowMenuPanel = config.Bind("Affichage", "ShowMenuPanel", true,
            "Afficher le bouton « Nouvelle partie… » dans le menu principal.");
        ShowRoute = config.Bind("Affichage", "ShowRoute", true,
            "Afficher en jeu l'itinéraire tracé sur l'aperçu de la carte.");

        PrimaryTiming = config.Bind("Chrono", "PrimaryTiming", TimingMethod.IGT,
            "Chrono principal : IGT (temps de jeu, sans chargements ni pauses) ou RTA (temps réel).");
        CountAssistedRuns = config.Bind("Chrono", "CountAssistedRuns", false,
            "Compter les tentatives assistées (mod d'assistance chargé) dans les records personnels.");

        HistoryKey = config.Bind("Touches", "HistoryKey", Key.F4,
            "Touche qui ouvre et ferme l'historique et les records.");
        LayoutKey = config.Bind("Touches", "LayoutKey", Key.F6,
            "Touche qui active le déplacement du chrono à la souris.");

        NoPerksDiscount = config.Bind("Sans perks", "NoPerksDiscount", 25,
            "Réduction, en %, du prix des améliorations de l'ordinateur en mode Sans perks.");
        NoPerksPointsPerLevel = config.Bind("Sans perks", "NoPerksPointsPerLevel", 2,
            "DataPoints par niveau gagné en mode Sans perks (progressif : le k-ième niveau vaut k fois plus).");

        // Tier 2 entries also apply to every tier above 2, as their descriptions state; all values
        // are in seconds.
        ReverseStartTier1 = config.Bind("Chrono inversé", "ReverseStartTier1", 60f,
            "Chrono de départ d'une run au palier 1, en secondes.");
        ReverseStartTier2 = config.Bind("Chrono inversé", "ReverseStartTier2", 75f,
            "Chrono de départ d'une run au palier 2 et au-delà, en secondes.");
        ReverseMaxGainTier1 = config.Bind("Chrono inversé", "ReverseMaxGainTier1", 120f,
            "Temps gagnable au plus par run au palier 1, en secondes.");
        ReverseMaxGainTier2 = config.Bind("Chrono inversé", "ReverseMaxGainTier2", 150f,
            "Temps gagnable au plus par run au palier 2 et au-delà, en secondes.");
        ReverseDivisorTier1 = config.Bind("Chrono inversé", "ReverseDivisorTier1", 10f,
            "Palier 1 : un bloc cassé rend sa solidité divisée par ce nombre, fois sa rareté, en secondes.");
        ReverseDivisorTier2 = config.Bind("Chrono inversé", "ReverseDivisorTier2", 15f,
            "Palier 2 et au-delà : un bloc cassé rend sa solidité divisée par ce nombre, fois sa rareté, en secondes.");
    }
}
