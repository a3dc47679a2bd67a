// Stand-in for the game's run, menu and scenes (plain; not the real game).
// A run: a map, a timer counting down, the end at 0 (or at death); the Computer converts afterwards.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Game : MonoBehaviour
{
    internal const float BaseRunTime = 180f;

    public static Game Instance;

    public bool _runEnded;
    public float _runTimer;
    public PersistentSaveData _persistentSaveData;
    public bool paused, started;
    public Build mainContainer;
    internal BlockManager _blocks;   // this scene's, in case its Start has not run yet
    private float _nextWrite;

    private void Awake() => Instance = this;

    /// <summary>Resumes the run of the game file, or starts the next run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        _persistentSaveData = SaveSystem.LoadProgress();
        if (BlockManager.Instance == null) BlockManager.Instance = _blocks;
        var blocks = BlockManager.Instance;
        var player = Player.Instance;
        var file = SaveSystem.LoadGameFile();
        if (file != null)
        {
            // Same seed, same map; then the tiles already broken are taken away.
            if (blocks != null)
            {
                blocks.Generate(file.seed);
                for (int i = 0; i + 1 < file.dug.Length; i += 2)
                {
                    var cell = new Vector3Int(file.dug[i], file.dug[i + 1], 0);
                    blocks.TileDatas.Remove(cell);
                    blocks.dug.Add(cell);
                }
            }
            _runTimer = file.timer;
            _runEnded = file.ended;
            if (player != null)
            {
                foreach (var s in file.inventory) player.inventory[s.resourceType] = s.quantity;
                player.transform.position = new Vector3(file.x, file.y, 0);
            }
            if (RunXPManager.Instance != null) { RunXPManager.Instance._level = file.level; RunXPManager.Instance.xp = file.xp; }
        }
        else
        {
            _persistentSaveData.RunCount++;
            if (blocks != null) blocks.InitGame();
            _runTimer = BaseRunTime + (UpgradeManager.Instance != null ? UpgradeManager.Instance.GetValue(UpgradeType.RunTime) : 0f);
            SaveSystem.SaveProgress(_persistentSaveData);
        }
        if (ComputerManager.Instance != null) ComputerManager.Instance._persistentSaveData = _persistentSaveData;
        if (player != null && player.gameObject.GetComponent<LightEmitter>() is { } light && light != null)
            light.baseRadius = UpgradeManager.Instance != null ? UpgradeManager.Instance.GetValue(UpgradeType.Light) : 5f;
        started = true;
        SaveGameFile(create: true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!started || _runEnded) return;
        if (Player.Instance != null && Player.Instance.dead)
        {
            // Death ends the run here, without EndRun.
            _runEnded = true;
            AudioManager.Play("DEATH", AudioManager.MixerTarget.SFX, 1f, 1f);
            SaveGameFile();
            return;
        }
        if (paused) return;
        _runTimer -= Time.deltaTime;
        if (_runTimer <= 0f)
        {
            _runTimer = 0f;
            EndRun();
        }
        else if (Time.time >= _nextWrite)
        {
            _nextWrite = Time.time + 5f;
            SaveGameFile();
        }
    }

    /// <summary>The run is over; its game file stays until the Computer's results.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndRun()
    {
        if (_runEnded) return;
        _runEnded = true;
        AudioManager.Play("RUN_END", AudioManager.MixerTarget.SFX, 1f, 1f);
        SaveGameFile();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRunTime(float seconds)
    {
        _runTimer += seconds;
        SaveGameFile();
    }

    private void OnApplicationQuit() => SaveGameFile();

    /// <summary>Writes the run in progress; once the results removed the file, it stays removed.</summary>
    internal void SaveGameFile(bool create = false)
    {
        var blocks = BlockManager.Instance;
        if (!started || blocks == null || (!create && !SaveSystem.ExistGameFile())) return;
        var player = Player.Instance;
        var xp = RunXPManager.Instance;
        var pos = player != null ? player.transform.position : Vector3.zero;
        SaveSystem.SaveGameFile(new GameFile
        {
            seed = blocks._seed,
            timer = _runTimer,
            ended = _runEnded,
            dug = blocks.dug.SelectMany(c => new[] { c.x, c.y }).ToArray(),
            inventory = player == null ? new List<StoredResource>()
                : player.inventory.Select(p => new StoredResource { resourceType = p.Key, quantity = p.Value }).ToList(),
            level = xp != null ? xp._level : 1,
            xp = xp != null ? xp.xp : 0f,
            x = pos.x,
            y = pos.y,
        });
    }
}

/// <summary>Lives across scenes; tells when a scene is loading or being revealed.</summary>
public class MainManager : MonoBehaviour
{
    public static MainManager instance;

    public bool transitioning, revealingScene;
    internal float revealLeft;

    private void Awake() => instance = this;

    private void Update()
    {
        if (!revealingScene) return;
        revealLeft -= Time.unscaledDeltaTime;
        if (revealLeft <= 0f) revealingScene = false;
    }
}

public class MainMenuController : MonoBehaviour
{
    public bool launching;
    public GameObject deleteOverlay, creditsOverlay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        deleteOverlay = new GameObject("DeleteOverlay");
        deleteOverlay.SetActive(false);
        creditsOverlay = new GameObject("CreditsOverlay");
        creditsOverlay.SetActive(false);
    }

    /// <summary>Into the game scene: Game.Start continues the saved progress or begins a new game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        launching = true;
        AudioManager.Play("CLICK", AudioManager.MixerTarget.SFX, 1f, 1f);
        GameScenes.LoadGame();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeleteProgress()
    {
        SaveSystem.DeleteAll();
        if (deleteOverlay != null) deleteOverlay.SetActive(false);
    }
}

/// <summary>The stand-in's own scene loading (used by the host and the tests).</summary>
public static class GameScenes
{
    public static void LoadMenu()
    {
        Load("Menu");
        new GameObject("MainMenu").AddComponent<MainMenuController>();
        Loaded();
    }

    public static void LoadGame()
    {
        Load("Game");
        new GameObject("UpgradeManager").AddComponent<UpgradeManager>();
        new GameObject("ComputerManager").AddComponent<ComputerManager>();
        new GameObject("RunXPManager").AddComponent<RunXPManager>();
        new GameObject("TemporaryUpgradeManager").AddComponent<TemporaryUpgradeManager>();
        var blocks = new GameObject("BlockManager").AddComponent<BlockManager>();

        // The base on the surface: the main container and its lamp, the player beside them.
        var container = Spawn<Build>("MainContainer", 50);
        Spawn<LightEmitter>("BaseLamp", 48).baseRadius = 8f;
        var player = Spawn<Player>("Player", 52);
        player.driller = player.gameObject.AddComponent<Driller>();
        player.gameObject.AddComponent<LightEmitter>().baseRadius = 5f;
        new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(52, BlockManager.Surface, -10);

        var game = new GameObject("Game").AddComponent<Game>();
        game.mainContainer = container;
        game._blocks = blocks;
        Loaded();
    }

    private static T Spawn<T>(string name, int x) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(x, BlockManager.Surface, 0);
        return go.AddComponent<T>();
    }

    private static void Load(string scene)
    {
        if (MainManager.instance == null)
        {
            var go = new GameObject("MainManager");
            go.AddComponent<MainManager>();
            UnityEngine.Object.DontDestroyOnLoad(go);
        }
        MainManager.instance.transitioning = true;
        BuildInteraction.currentBuild = null;
        // Leaving mid-run: the game file gets the run as it is now.
        if (Game.Instance != null) Game.Instance.SaveGameFile();
        SceneManager.LoadScene(scene);
    }

    // The new scene is revealed over half a second of real time.
    private static void Loaded()
    {
        var main = MainManager.instance;
        main.transitioning = false;
        main.revealingScene = true;
        main.revealLeft = 0.5f;
    }
}
