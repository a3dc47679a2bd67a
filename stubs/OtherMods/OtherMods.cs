// Stand-ins for the other SCT plug-ins, which are not part of this project: each publishes the
// AppDomain entry points that SCT Speedrun and SCTCommon read, and no more. Plain: the host
// installs them with --mods so the jobs that depend on them can be played.
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SCTOtherMods;

// The assist mod: its presence marks attempts as assisted; it hands the player a furnace each run.
[BepInPlugin("sct.mod_alpha", "ModAlpha", "1.3.0")]
public class AssistMod : BasePlugin
{
    public override void Load() => AddComponent<AssistHelper>();
}

public class AssistHelper : MonoBehaviour
{
    private int _givenRun = -1;

    public AssistHelper(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        Game game = Game.Instance;
        if (game == null || !game.started || game._runEnded || Player.Instance == null || _givenRun == game._persistentSaveData.RunCount)
            return;
        _givenRun = game._persistentSaveData.RunCount;
        Player.Instance.GiveBuild(BuildType.Furnace);
    }
}

[BepInPlugin("sct.tutorial", "SCT Didacticiel", "1.0.0")]
public class Tutorial : BasePlugin
{
    private ConfigEntry<bool> _done;

    public override void Load()
    {
        _done = Config.Bind("Didacticiel", "Termine", false, "Didacticiel déjà terminé");
        AppDomain.CurrentDomain.SetData("sct.tutorial.done", (Func<bool>)(() => _done.Value));
        AppDomain.CurrentDomain.SetData("sct.tutorial.start", (Action<MainMenuController>)(menu =>
        {
            Log.LogInfo("Didacticiel lancé");
            _done.Value = true;
        }));
    }
}

[BepInPlugin("sct.hardcore", "SCT Hardcore", "1.0.0")]
public class Hardcore : BasePlugin
{
    public override void Load() =>
        AppDomain.CurrentDomain.SetData("sct.hardcore.setnext", (Action<bool>)(on => Log.LogInfo(on ? "Prochaine partie en hardcore" : "Prochaine partie normale")));
}

[BepInPlugin("sct.difficulty", "SCT Difficulté", "1.0.0")]
public class Difficulty : BasePlugin
{
    public override void Load()
    {
        string[] levels = { "Facile", "Normal", "Difficile", "Expert" };
        var level = Config.Bind("Difficulté", "Niveau", "Normal", "Facile, Normal, Difficile ou Expert");
        AppDomain.CurrentDomain.SetData("sct.difficulty.name", (Func<string>)(() => level.Value));
        AppDomain.CurrentDomain.SetData("sct.difficulty.levels", (Func<string[]>)(() => levels));
        AppDomain.CurrentDomain.SetData("sct.difficulty.set", (Action<string>)(name => level.Value = name));
    }
}

// Colour-blind plug-in: the colour vision mode in force, from its setting.
[BepInPlugin("sct.daltonien", "SCT Daltonien", "1.0.0")]
public class ColorBlind : BasePlugin
{
    public override void Load()
    {
        var mode = Config.Bind("Couleurs", "Mode", "Normal", "Normal, Protanopia, Deuteranopia ou Tritanopia");
        string[] modes = { "Normal", "Protanopia", "Deuteranopia", "Tritanopia" };
        AppDomain.CurrentDomain.SetData("sct.colorvision", (Func<int>)(() => Math.Max(0, Array.IndexOf(modes, mode.Value))));
    }
}

// Save slots: each slot keeps the game's saves in its own folder; choosing another loads it.
[BepInPlugin("sct.saveslots", "SCT Emplacements", "1.0.0")]
public class SaveSlots : BasePlugin
{
    private int _version;

    public override void Load()
    {
        string root = Application.persistentDataPath;
        var slot = Config.Bind("Emplacements", "Emplacement", 1, "Emplacement de sauvegarde chargé");
        void Use()
        {
            Application.persistentDataPath = Path.Combine(root, "slot" + slot.Value);
            Directory.CreateDirectory(Application.persistentDataPath);
            _version++;
        }
        Use();
        Config.SettingChanged += (_, e) => { if (e.ChangedSetting.Definition.Key == "Emplacement") Use(); };
        AppDomain.CurrentDomain.SetData("sct.saveslots.dir", (Func<string>)(() => Application.persistentDataPath));
        AppDomain.CurrentDomain.SetData("sct.saveslots.version", (Func<int>)(() => _version));
    }
}
