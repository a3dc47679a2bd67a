using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using SCTCommon;
using SCTHost;
using SCTSpeedrun;
using SCTSpeedrun.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SCTSpeedrun.Tests;

// The plug-in loaded once, as the host loads it; each test starts from an empty game folder.
internal static class World
{
    private static string _dir;
    private static Dictionary<ConfigEntryBase, string> _defaults;
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    public static void Fresh()
    {
        if (_dir == null)
        {
            _dir = Path.Combine(Path.GetTempPath(), "sct-tests-" + System.Environment.ProcessId);
            Program.Start(_dir, false);
            IL2CPPChainloader.Instance.Add(new Plugin());
            _defaults = Plugin.Settings.ToDictionary(kv => kv.Value, kv => kv.Value.GetSerializedValue());
        }
        foreach (string file in Directory.GetFiles(UnityEngine.Application.persistentDataPath))
            File.Delete(file);
        if (Directory.Exists(Transfer.RootDir)) Directory.Delete(Transfer.RootDir, true);
        Directory.CreateDirectory(Transfer.RootDir);
        Tracker.Load();
        // Settings back to their defaults (the timer position too), windows closed and emptied.
        foreach (var entry in Plugin.Settings.Select(kv => kv.Value).ToList())
            entry.SetSerializedValue(_defaults.GetValueOrDefault(entry, ""));
        foreach (var type in new[] { typeof(ModeSelectDialog), typeof(HistoryWindow), typeof(MapWindow), typeof(TimerOverlay) })
        {
            object live = typeof(UnityEngine.Object).GetMethod("FindObjectOfType").MakeGenericMethod(type).Invoke(null, null);
            object blank = System.Activator.CreateInstance(type, (nint)0);
            foreach (var f in type.GetFields(Fields)) f.SetValue(live, f.GetValue(blank));
        }
        typeof(SctLayout).GetField("_focusedField", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        ((Dictionary<string, float>)typeof(SctLayout).GetField("ScrollOffsets", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        typeof(LayoutEdit).GetProperty("Active").SetValue(null, false);
        Run("menu", "wait 0.5");
    }

    // Runs host commands and returns what they printed.
    public static string Run(params string[] lines)
    {
        var output = new StringWriter();
        var previous = System.Console.Out;
        System.Console.SetOut(output);
        try { foreach (string line in lines) Program.Run(line); }
        finally { System.Console.SetOut(previous); }
        return output.ToString();
    }

    public static string Screen() => Run("screen");

    // The player mines the n most valuable ores of the map.
    public static void MineBest(int n)
    {
        var cells = BlockManager.Instance.TileDatas.Where(t => t.Value.tileType == TileData.TileType.Ore)
            .OrderByDescending(t => ComputerManager.ResourceValues[t.Value.resourceType]).Take(n).Select(t => t.Key).ToList();
        foreach (var c in cells) Run($"mine {c.x} {c.y}");
    }

    // A whole run that fills the quota: best ores mined, delivered, run ended, results.
    public static string PlayRichRun() { MineBest(10); return Run("deliver", "endrun", "results"); }

    // A plug-in registered for the test only, as BepInEx would load it.
    public static void WithPlugin(BasePlugin plugin, string guid, System.Action body)
    {
        IL2CPPChainloader.Instance.Add(plugin);
        try { body(); }
        finally { IL2CPPChainloader.Instance.Plugins.Remove(guid); }
    }

    // AppDomain slots another SCT plug-in would publish, cleared afterwards.
    public static void WithSlots(System.Action body, params (string name, object value)[] slots)
    {
        foreach (var (name, value) in slots) System.AppDomain.CurrentDomain.SetData(name, value);
        try { body(); }
        finally { foreach (var (name, _) in slots) System.AppDomain.CurrentDomain.SetData(name, null); }
    }
}
