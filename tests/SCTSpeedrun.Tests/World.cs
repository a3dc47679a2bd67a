using System.IO;
using BepInEx.Unity.IL2CPP;
using SCTHost;
using SCTSpeedrun;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SCTSpeedrun.Tests;

// The plug-in loaded once, as the host loads it; each test starts from an empty game folder.
internal static class World
{
    private static string _dir;

    public static void Fresh()
    {
        if (_dir == null)
        {
            _dir = Path.Combine(Path.GetTempPath(), "sct-tests-" + System.Environment.ProcessId);
            Program.Start(_dir, false);
            IL2CPPChainloader.Instance.Add(new Plugin());
        }
        foreach (string file in Directory.GetFiles(UnityEngine.Application.persistentDataPath))
            File.Delete(file);
        if (Directory.Exists(Transfer.RootDir)) Directory.Delete(Transfer.RootDir, true);
        Directory.CreateDirectory(Transfer.RootDir);
        Tracker.Load();
        Run("menu");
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
}
