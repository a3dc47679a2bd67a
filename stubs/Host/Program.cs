// The start: a console host that plays BepInEx (it loads the plug-ins of its plugins folder),
// Unity (frames, the screen printed as text, mouse and keys) and the game (the player's actions),
// so that the plug-in runs as it would in the game. Commands: see README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SCTHost;

public static class Program
{
    /// <summary>
    /// Every frame advances a fixed 0.1 s here, whereas in Unity the time between frames follows
    /// the real clock and the frame rate.
    /// </summary>
    private const float FrameTime = 0.1f;
    private static readonly List<UnityEngine.Event> Pending = new();

    private static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string script = null;
        string dir = Environment.GetEnvironmentVariable("SCT_GAME_DIR") ?? "sct-game";
        bool mods = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
            else if (args[i] == "--mods") mods = true;
            else if (args[i] == "--lang" && i + 1 < args.Length)
                Application.systemLanguage = args[++i] == "en" ? SystemLanguage.English : SystemLanguage.French;
            else script = args[i];
        }
        Start(Path.GetFullPath(dir), mods);
        IL2CPPChainloader.Instance.LoadPlugins(Paths.PluginPath);
        GameScenes.LoadMenu();
        Frames(1);

        TextReader input = script == null ? Console.In : new StreamReader(script);
        bool echo = script != null || Console.IsInputRedirected;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (echo) Console.WriteLine("> " + line);
            if (line == "exit") break;
            try { Run(line); }
            catch (Exception ex) { Console.WriteLine("erreur : " + (ex.InnerException ?? ex).Message); }
        }
        Engine.Quit();
        return 0;
    }

    // BepInEx's part: the game folder and the plug-ins installed (Main then loads them).
    public static void Start(string dir, bool mods)
    {
        Paths.SetGameRoot(dir);
        // Unity's Application.persistentDataPath is read-only and chosen by the engine per
        // platform; here it is set to a saves folder inside the game folder.
        Application.persistentDataPath = Path.Combine(dir, "saves");
        Directory.CreateDirectory(Application.persistentDataPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.PluginPath);
        // The plug-ins built beside the host are installed into the game's plugins folder each start.
        string shipped = Path.Combine(AppContext.BaseDirectory, "plugins");
        if (Directory.Exists(shipped))
            foreach (string file in Directory.GetFiles(shipped, "*.dll"))
                File.Copy(file, Path.Combine(Paths.PluginPath, Path.GetFileName(file)), true);
        // The other SCT plug-ins' stand-ins are installed with --mods, and removed without it.
        string others = Path.Combine(Paths.PluginPath, "SCTOtherMods.dll");
        if (mods) File.Copy(Path.Combine(AppContext.BaseDirectory, "mods", "SCTOtherMods.dll"), others, true);
        else File.Delete(others);
        Console.WriteLine($"Dossier du jeu : {dir}");
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            var input = new List<UnityEngine.Event>(Pending);
            Pending.Clear();
            Engine.Frame(FrameTime, input);
            // A scene loaded during the frame starts in the next one: run it, so the command that
            // loaded it leaves the scene started, as a player sees it after the load.
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != scene || (Game.Instance != null && !Game.Instance.started))
                Engine.Frame(FrameTime, new List<UnityEngine.Event>());
        }
    }

    public static void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Length > words[0].Length ? line.Substring(words[0].Length).Trim() : "";
        int Int(int i) => int.Parse(words[i], CultureInfo.InvariantCulture);
        switch (words[0])
        {
            case "frames": Frames(Int(1)); return;
            case "wait": Frames((int)Math.Ceiling(float.Parse(words[1], CultureInfo.InvariantCulture) / FrameTime)); return;
            case "screen": PrintScreen(); return;
            case "click": Click(rest, 0); return;
            case "rclick": Click(rest, 1); return;
            case "clickat": Press(new Vector2(Int(1), Int(2)), words.Length > 3 && words[3] == "right" ? 1 : 0); return;
            case "drag":
                // A drag in three frames: press, move, release.
                Vector2 from = new(Int(1), Int(2)), to = new(Int(3), Int(4));
                Pending.Add(UnityEngine.Event.Mouse(EventType.MouseDown, from, 0)); Frames(1);
                var move = UnityEngine.Event.Mouse(EventType.MouseDrag, to, 0);
                move.delta = to - from;
                Pending.Add(move); Frames(1);
                Pending.Add(UnityEngine.Event.Mouse(EventType.MouseUp, to, 0)); Frames(1);
                return;
            case "scroll": Pending.Add(UnityEngine.Event.Scroll(new Vector2(Int(1), Int(2)), Int(3))); Frames(1); return;
            case "key": PressKey(words[1]); return;
            case "type":
                foreach (char c in rest) Pending.Add(UnityEngine.Event.Key(KeyCode.None, c));
                Frames(1);
                return;
            case "setting": Setting(words[1], words[2], words[3], string.Join(' ', words.Skip(4))); return;
            case "reload": PluginConfig(words[1]).Reload(); Frames(1); return;
            default: GameCommand(words); return;
        }
    }

    // The screen: each element the last frame drew, tags stripped as the renderer would show them.
    private static void PrintScreen()
    {
        foreach (var e in GUI.Drawn.Where(e => !e.Hidden))
        {
            string text = Plain(e.Text);
            if (text.Length == 0 && e.Kind != "texture") continue;
            if (text.Length == 0) text = "[image]";
            string state = (e.On ? " [x]" : "") + (e.Enabled ? "" : " (inactif)");
            Console.WriteLine($"{text}{state}  @{e.Rect.x:0},{e.Rect.y:0} {e.Rect.width:0}x{e.Rect.height:0}");
        }
    }

    private static string Plain(string text) =>
        Regex.Replace(text ?? "", "<[^>]*>", "").Replace("\n", " | ").Trim();

    private static void Click(string text, int button)
    {
        var target = GUI.Drawn.LastOrDefault(e => !e.Hidden && Plain(e.Text).Contains(text, StringComparison.OrdinalIgnoreCase));
        if (target == null) { Console.WriteLine($"rien à l'écran ne contient « {text} »"); return; }
        Press(target.Rect.center, button);
    }

    private static void Press(Vector2 at, int button)
    {
        Pending.Add(UnityEngine.Event.Mouse(EventType.MouseDown, at, button));
        Pending.Add(UnityEngine.Event.Mouse(EventType.MouseUp, at, button));
        Frames(1);
    }

    private static void PressKey(string name)
    {
        Key key = Enum.Parse<Key>(name, true);
        Keyboard.Press(key);
        KeyCode code = key switch
        {
            Key.Enter => KeyCode.Return,
            Key.Escape => KeyCode.Escape,
            Key.Backspace => KeyCode.Backspace,
            Key.Tab => KeyCode.Tab,
            Key.Space => KeyCode.Space,
            _ => Enum.TryParse(name, true, out KeyCode c) ? c : KeyCode.None,
        };
        Pending.Add(UnityEngine.Event.Key(code, key == Key.Space ? ' ' : '\0'));
        Frames(1);
    }

    // As a config manager would: the plug-in's entry is set from its serialized text.
    private static void Setting(string guid, string section, string key, string value)
    {
        if (!PluginConfig(guid).TryGetEntry(new ConfigDefinition(section, key), out ConfigEntryBase entry))
            throw new ArgumentException($"réglage inconnu : [{section}] {key}");
        entry.SetSerializedValue(value);
        Console.WriteLine($"{guid} [{section}] {key} = {entry.GetSerializedValue()}");
        Frames(1);
    }

    private static ConfigFile PluginConfig(string guid) =>
        IL2CPPChainloader.Instance.Plugins.TryGetValue(guid, out PluginInfo info) && info.Instance is BasePlugin plugin
            ? plugin.Config
            : throw new ArgumentException("plug-in non chargé : " + guid);

    // The game's part: the player's actions, each followed by one frame.
    private static void GameCommand(string[] words)
    {
        int Int(int i) => int.Parse(words[i], CultureInfo.InvariantCulture);
        Game game = Game.Instance;
        switch (words[0])
        {
            case "menu": GameScenes.LoadMenu(); break;
            case "play": Menu().Play(); break;
            case "delete": Menu().DeleteProgress(); break;
            case "status": PrintStatus(); return;
            case "map": PrintMap(); return;
            case "move": InGame().MoveTo(Int(1), Int(2)); break;
            case "mine": Console.WriteLine(InGame().Mine(Int(1), Int(2))); break;
            case "deliver": Console.WriteLine(InGame().Deliver()); break;
            case "craft": Console.WriteLine(InGame().Craft(Enum.Parse<BuildType>(words[1], true))); break;
            case "levelup":
                RunXPManager.Instance.LevelUp();
                var choices = TemporaryUpgradeManager.Instance.choices;
                for (int i = 0; i < choices.Count; i++) Console.WriteLine($"perk {i + 1} : {choices[i].upgradeType} ({choices[i].rarity})");
                if (choices.Count == 0) Console.WriteLine("aucun choix de perk proposé");
                break;
            case "perk": TemporaryUpgradeManager.Instance.ApplyChoice(TemporaryUpgradeManager.Instance.choices[Int(1) - 1]); break;
            // The timer runs out during the next Update, as it would in play.
            case "endrun": game._runTimer = 0.001f; break;
            case "die": InGame().dead = true; break;
            case "results":
                ComputerManager.Instance.ProcessRunResults();
                var save = ComputerManager.Instance._persistentSaveData;
                Console.WriteLine($"converti : {ComputerManager.Instance._convertedTotal} pts ; palier {save.Tier}, quota {save.CurrentQuotaProgress}/{save.CurrentQuotaTarget}, DataPoints {save.DataPoints}");
                break;
            case "upgrades":
                var list = ComputerManager.Instance.GetAvailableUpgrades();
                for (int i = 0; i < list.Count; i++) Console.WriteLine($"{list[i].upgradeType} niveau {list[i].tier + 1} : {list[i].cost} DataPoints");
                return;
            case "buy": ComputerManager.Instance.Upgrade(Enum.Parse<UpgradeType>(words[1], true)); break;
            case "next": GameScenes.LoadGame(); break;
            case "quit": GameScenes.LoadMenu(); break;
            default: Console.WriteLine("commande inconnue : " + words[0]); return;
        }
        Frames(1);
    }

    private static MainMenuController Menu() =>
        UnityEngine.Object.FindObjectOfType<MainMenuController>() ?? throw new InvalidOperationException("pas dans le menu (commande menu)");

    private static Player InGame() =>
        Player.Instance ?? throw new InvalidOperationException("pas en jeu (commande play)");

    private static void PrintStatus()
    {
        Console.WriteLine($"scène : {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}");
        Game game = Game.Instance;
        if (game == null) return;
        var d = game._persistentSaveData;
        var p = Player.Instance;
        Console.WriteLine($"run {d.RunCount}, palier {d.Tier}, quota {d.CurrentQuotaProgress}/{d.CurrentQuotaTarget}, DataPoints {d.DataPoints}, démo finie {d.HasCompletedDemo}");
        Console.WriteLine($"chrono de run {game._runTimer:0.0} s{(game._runEnded ? " (run terminée)" : "")}, niveau {RunXPManager.Instance?._level}");
        Console.WriteLine($"inventaire : {(p.inventory.Count == 0 ? "vide" : string.Join(", ", p.inventory.Select(kv => $"{kv.Key} x{kv.Value}")))}"
            + $" ; bâtiments : {(p.builds.Count == 0 ? "aucun" : string.Join(", ", p.builds))}");
        Console.WriteLine($"joueur en {p.transform.position.x:0},{p.transform.position.y:0}, lumière {p.gameObject.GetComponent<LightEmitter>()?.radius:0.0}, vitesse {UpgradeManager.Instance.GetValue(UpgradeType.Speed):0.0}, inventaire max {UpgradeManager.Instance.GetValue(UpgradeType.Inventory):0} ; graine de carte {BlockManager.Instance?._seed}");
    }

    private static readonly Dictionary<ResourceType, char> OreLetters = new()
    {
        { ResourceType.Coal, 'c' }, { ResourceType.Copper, 'u' }, { ResourceType.Tin, 't' }, { ResourceType.Iron, 'i' },
        { ResourceType.Silver, 's' }, { ResourceType.Gold, 'g' }, { ResourceType.Platinum, 'p' }, { ResourceType.Emerald, 'e' },
        { ResourceType.Diamond, 'd' }, { ResourceType.Amethyst, 'a' }, { ResourceType.Pink_Diamond, 'k' }, { ResourceType.Ruby, 'r' },
    };

    // One character a cell, surface on top: '.' empty, '#' border, '=' rock, ores by letter, '@' the player.
    private static void PrintMap()
    {
        var blocks = BlockManager.Instance ?? throw new InvalidOperationException("pas en jeu (commande play)");
        Vector3 at = Player.Instance.transform.position;
        var sb = new StringBuilder();
        for (int y = 99; y >= 0; y--)
        {
            for (int x = 0; x < 100; x++)
            {
                if (Mathf.RoundToInt(at.x) == x && Mathf.RoundToInt(at.y) == y) { sb.Append('@'); continue; }
                sb.Append(!blocks.TileDatas.TryGetValue(new Vector3Int(x, y, 0), out TileData t) ? '.'
                    : t.tileType == TileData.TileType.Locked ? '#'
                    : t.tileType == TileData.TileType.Ore ? OreLetters.GetValueOrDefault(t.resourceType, 'o') : '=');
            }
            sb.Append('\n');
        }
        Console.Write(sb);
        Console.WriteLine("légende : . vide  # bordure  = roche  @ joueur  " + string.Join("  ", OreLetters.Select(kv => $"{kv.Value} {kv.Key}")));
    }
}
