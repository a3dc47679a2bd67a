/*
 * Lets the player choose how the next game starts from the main menu, using tabs for tutorial,
 * normal, speedrun, hardcore, daily and custom play, and starts it without the game's own new-game
 * dialog. A single MonoBehaviour instance registers itself in Awake. The static Prefill,
 * PrefillPractice and Open methods write into that instance, and the dialog counts as open while
 * it holds a menu controller. OnGUI builds a draggable window whose DrawWindow draws the tab bar,
 * the chosen tab's content and a footer. Each play button goes through Request, which holds the
 * launch behind a delete confirmation when saved progress exists; Launch or LaunchPractice then
 * records the attempt with the tracker and calls the menu's Play with NewGamePatch.Bypass set.
 * DailyChallenge derives the day's seed and mutators from the UTC date, and MenuCapturePatch keeps
 * the last main menu controller after its Awake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using SCTCommon;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SCTSpeedrun.UI;

/// <summary>
/// Choix du mode avant de lancer une partie. Six onglets ; la partie démarre directement,
/// sans passer par le dialogue de nouvelle partie du jeu.
/// </summary>
internal class ModeSelectDialog : MonoBehaviour
{
    /// <summary>
    /// This is only the enum order; the tabs actually shown, and their order, come from Tabs, which
    /// can leave out Tutorial and Hardcore.
    /// </summary>
    internal enum Tab { Tutorial, Normal, Speedrun, Hardcore, Daily, Custom }

    /// <summary>
    /// Set in Awake. Every static entry point returns without effect while it is null, so nothing
    /// can be prefilled or opened before the component exists.
    /// </summary>
    private static ModeSelectDialog _instance;

    /// <summary>
    /// Pointer constructor used by Il2CppInterop for MonoBehaviour subclasses registered with the
    /// IL2CPP runtime.
    /// </summary>
    public ModeSelectDialog(IntPtr ptr) : base(ptr) { }

    /// <summary>Réglages d'une tentative refaite à l'identique, depuis son résumé de fin de run.</summary>
    public static void Prefill(string seedText, GameMode mode, IEnumerable<string> mutators,
        bool vanilla)
    {
        if (_instance == null)
        {
            return;
        }
        // Clears any practice target so the Speedrun tab shows its manual fields again. It then
        // switches to Custom and marks the tab as chosen, so Open keeps Custom instead of picking
        // a default tab.
        _instance._practice = null;
        _instance._tab = Tab.Custom;
        _instance._tabChosen = true;
        _instance._seedText = seedText;
        _instance._vanilla = vanilla;
        // Only shown as a hint in the Custom tab; the mode actually played is the launch button
        // the player presses.
        _instance._suggestedMode = mode;
        _instance._mutators.Clear();
        // A null list counts as empty, and names that do not parse as a Mutator are skipped
        // without a message.
        foreach (var name in mutators ?? Enumerable.Empty<string>())
        {
            if (Enum.TryParse(name, out Mutator mutator))
            {
                _instance._mutators.Add(mutator);
            }
        }
    }

    /// <summary>Réglages de l'entraînement sur une situation bloquée (onglet Speedrun, section Entraînement).</summary>
    public static void PrefillPractice(PracticeTarget target)
    {
        if (_instance == null)
        {
            return;
        }
        // The target is kept whole, and DrawPractice shows it instead of the manual fields. The
        // seed text and tier are copied too, so the manual fields match it once the player forgets
        // the target.
        _instance._practice = target;
        _instance._tab = Tab.Speedrun;
        _instance._tabChosen = true;
        _instance._practiceSeedText = target.MapSeed.ToString();
        _instance._practiceTier = target.Tier;
    }
    /// <summary>
    /// Once true, Open no longer picks a default tab, so a prefilled or previously chosen tab
    /// survives closing and reopening.
    /// </summary>
    private bool _tabChosen;
    /// <summary>
    /// Launch held back until the player confirms deleting the saved game. While non-null it
    /// switches the footer to the confirmation box and makes Escape cancel the launch instead of
    /// closing the dialog.
    /// </summary>
    private System.Action _pending;
    private Tab _tab = Tab.Normal;
    /// <summary>
    /// Menu controller the dialog was opened for; null means closed, and Update and OnGUI then do
    /// nothing.
    /// </summary>
    private MainMenuController _menu;
    private string _seedText = "";
    /// <summary>
    /// Mode of a prefilled attempt, shown as a hint only and cleared by Launch.
    /// </summary>
    private GameMode? _suggestedMode;
    private bool _vanilla;
    private readonly HashSet<Mutator> _mutators = [];

    public static bool IsOpen => _instance != null && _instance._menu != null;

    public static void Open(MainMenuController menu)
    {
        if (_instance == null)
        {
            return;
        }
        // Drops any confirmation left pending from an earlier opening.
        _instance._menu = menu;
        _instance._pending = null;
        if (!_instance._tabChosen)
        {
            // Didacticiel tant qu'il n'est pas terminé, sinon onglet Normal.
            _instance._tab = TutorialAvailable && !TutorialDone ? Tab.Tutorial : Tab.Normal;
        }
        _instance._tabChosen = true;
    }

    /// <summary>Points d'entrée de SCT Didacticiel, publiés par son plugin.</summary>
    private static Action<MainMenuController> TutorialStart =>
        AppDomain.CurrentDomain.GetData("sct.tutorial.start") as Action<MainMenuController>;
    /// <summary>
    /// Read from the AppDomain data on each access and never cached, so the tab appears as soon as
    /// the tutorial plugin publishes its start delegate.
    /// </summary>
    private static bool TutorialAvailable => TutorialStart != null;
    /// <summary>
    /// False when nothing is stored under the key, or when the stored object is not a
    /// Func&lt;bool&gt;.
    /// </summary>
    private static bool TutorialDone =>
        AppDomain.CurrentDomain.GetData("sct.tutorial.done") is Func<bool> done && done();

    /// <summary>Hardcore, posé par SCT Hardcore avant de lancer.</summary>
    private static Action<bool> HardcoreSetNext =>
        AppDomain.CurrentDomain.GetData("sct.hardcore.setnext") as Action<bool>;

    /// <summary>
    /// Rebuilt on every call, so tabs follow the published delegates. For example, with neither the
    /// tutorial nor the hardcore delegate present, the list is Normal, Speedrun, Daily, Custom,
    /// four tabs.
    /// </summary>
    private static List<Tab> Tabs
    {
        get
        {
            var tabs = new List<Tab>();
            if (TutorialAvailable)
            {
                tabs.Add(Tab.Tutorial);
            }
            tabs.Add(Tab.Normal);
            tabs.Add(Tab.Speedrun);
            if (HardcoreSetNext != null)
            {
                tabs.Add(Tab.Hardcore);
            }
            tabs.Add(Tab.Daily);
            tabs.Add(Tab.Custom);
            return tabs;
        }
    }

    /// <summary>
    /// Speedrun and Hardcore are fixed strings not passed through Lang.Pick; the discard arm covers
    /// Custom.
    /// </summary>
    private static string TabName(Tab tab) => tab switch
    {
        Tab.Tutorial => Lang.Pick("Didacticiel", "Tutorial"),
        Tab.Normal => Lang.Pick("Normal", "Normal"),
        Tab.Speedrun => "Speedrun",
        Tab.Hardcore => "Hardcore",
        Tab.Daily => Lang.Pick("Défi du jour", "Daily"),
        _ => Lang.Pick("Personnalisée", "Custom"),
    };

    /// <summary>
    /// Registers this component as the single instance; a later instance would replace it.
    /// </summary>
    private void Awake() => _instance = this;

    private void Update()
    {
        if (_menu == null)
        {
            return;
        }
        var keyboard = Keyboard.current;
        // En frappe ou sur une fenêtre de carte, Échap revient simplement d'un cran.
        if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame && !SctLayout.IsTyping && !MapWindow.IsOpen)
        {
            // Escape first backs out of a pending delete confirmation; only a second press closes
            // the dialog by dropping the menu.
            if (_pending != null)
            {
                _pending = null;
            }
            else
            {
                _menu = null;
            }
        }
    }

    // --- Fenêtre (framework) ---

    private SctWindow _window;
    /// <summary>
    /// False until the window has been drawn once since the dialog was last closed; it decides
    /// between centring the window and keeping its dragged position.
    /// </summary>
    private bool _shown;
    private const float Width = 780f;

    private void OnGUI()
    {
        if (_menu == null)
        {
            _shown = false;
            return;
        }
        if (MapWindow.IsOpen)
        {
            return; // libère l'écran pour la carte, elle se ferme avant que l'on revienne au mode
        }

        // Height is capped at 760 and keeps a 40-pixel margin on small screens. For example, a
        // 1080-high screen gives 760 and a 700-high screen gives 660.
        float height = Mathf.Min(760f, Screen.height - 40f);
        // Created on the first draw and reused afterwards, so its position carries over between
        // frames and openings.
        _window ??= new SctWindow(
            378801,
            new Rect(0f, 0f, Width, height),
            () => $"{Lang.Pick("Nouvelle partie", "New game")}  <color=#AEB8C8><size=12>" +
                $"({Lang.Pick("glisser le titre pour déplacer · Échap pour fermer", "drag the title to move · Esc to close")})</size></color>",
            DrawWindow, closable: true)
        {
            Draggable = true,
        };
        // On first show the window is centred. Afterwards the dragged position is clamped so the
        // window stays on screen; for example, on a 1920-wide screen x is kept between 0 and 1140.
        float x = _shown ? Mathf.Clamp(_window.Rect.x, 0f, Screen.width - Width) : (Screen.width - Width) / 2f;
        float y = _shown ? Mathf.Clamp(_window.Rect.y, 0f, Screen.height - height) : (Screen.height - height) / 2f;
        _window.Rect = new Rect(x, y, Width, height);
        _shown = true;
        _window.OnGUI();
    }

    /// <summary>
    /// HideFromIl2Cpp keeps this and the other drawing and launch methods out of IL2CPP type
    /// registration, since they take or capture managed types.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void DrawWindow(SctLayout ui)
    {
        var tabs = Tabs;
        // A tab remembered from an earlier opening may be gone if its plugin delegate is no longer
        // published; the dialog then falls back to Normal.
        if (!tabs.Contains(_tab))
        {
            _tab = Tab.Normal;
        }
        // The toolbar works on indexes into the current tab list, so positions shift when optional
        // tabs are missing. Changing tab drops any pending confirmation, so a launch started in
        // one tab cannot be confirmed from another.
        int picked = ui.Toolbar(tabs.IndexOf(_tab), [.. tabs.Select(t => $"<b>{TabName(t)}</b>")], height: 40f);
        if (picked >= 0 && tabs[picked] != _tab)
        {
            _tab = tabs[picked];
            _pending = null;
        }
        ui.Space(6f);
        // The scroll area gets the window height minus the space already used and a footer: 96
        // pixels when the confirmation box shows, 44 for the Close button alone. Its key includes
        // the tab name, so it differs per tab.
        float footer = _pending != null ? 96f : 44f;
        ui.BeginScroll(_window.Rect.height - 10f - ui.Bottom - footer, "newgame." + _tab);
        switch (_tab)
        {
            case Tab.Tutorial:
                DrawTutorial(ui);
                break;
            case Tab.Normal:
                DrawNormal(ui);
                break;
            case Tab.Speedrun:
                DrawSpeedrun(ui);
                break;
            case Tab.Hardcore:
                DrawHardcore(ui);
                break;
            case Tab.Daily:
                // Daily puts the mods toggle above the challenge, so the challenge can be played
                // with or without mods.
                DrawVanilla(ui);
                ui.Space(6f);
                DrawDaily(ui);
                break;
            default:
                DrawCustom(ui);
                break;
        }
        ui.EndScroll();

        if (_pending != null)
        {
            ui.BeginBox();
            // The hint about choosing an empty slot is added only when a plugin with the
            // save-slots GUID is loaded.
            ui.Label($"<color=#{Palette.WarningHex("ffcc66")}><b>{Lang.Pick("Une partie est en cours : elle sera effacée.", "A game is in progress: it will be deleted.")}</b></color>" +
                (Il2CppUtil.Plugins().Any(p => p.Metadata.GUID == "sct.saveslots")
                    ? $"  <color=#AEB8C8>{Lang.Pick("Pour la garder, choisis d'abord un emplacement vide.", "To keep it, pick an empty slot first.")}</color>"
                    : ""));
            ui.BeginHorizontal();
            float half = (ui.Width - 4f) / 2f;
            if (ui.Button("<b>" + Lang.Pick("Effacer et jouer", "Delete and play") + "</b>", half, 36f))
            {
                // The pending launch is taken and cleared before the wipe. If the wipe fails,
                // nothing is left to confirm and the launch is dropped.
                var launch = _pending;
                _pending = null;
                if (WipeProgress())
                {
                    launch();
                }
            }
            if (ui.Button(Lang.Pick("Annuler", "Cancel"), height: 36f))
            {
                _pending = null;
            }
            ui.EndHorizontal();
            ui.EndBox();
        }
        else if (ui.Button(Lang.Pick("Fermer  (Échap)", "Close  (Esc)"), height: 34f))
        {
            // Closing only drops the menu; the tab, seed and mutators stay for the next opening.
            _menu = null;
        }
    }

    // --- Onglets ---

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void Request(System.Action launch)
    {
        // With saved progress the launch is stored for the confirmation box drawn by DrawWindow;
        // otherwise it runs at once.
        if (SaveSystem.HasSavedProgress())
        {
            _pending = launch;
            return;
        }
        launch();
    }

    /// <summary>Efface la partie en cours avant un lancement, pour qu'il corresponde à l'affichage.</summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private bool WipeProgress()
    {
        // Returns true only when the save is really gone after DeleteProgress. A save that
        // survives is logged as a warning, an exception is logged as an error, and in both cases
        // the caller does not launch.
        try
        {
            _menu.DeleteProgress();
            if (!SaveSystem.HasSavedProgress())
            {
                return true;
            }
            Plugin.Logger.LogWarning("Nouvelle partie : la partie en cours n'a pas pu être effacée");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Effacement de la progression : {ex}");
        }
        return false;
    }

    /// <summary>
    /// Does nothing when the hardcore plugin has not published its setter. Every launch path sets
    /// the flag explicitly, so an earlier hardcore choice does not carry over to the next game.
    /// </summary>
    private static void SetHardcore(bool on) => HardcoreSetNext?.Invoke(on);

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void DrawTutorial(SctLayout ui)
    {
        ui.Header(Lang.Pick("Didacticiel", "Tutorial"),
            Lang.Pick("Apprends à jouer pas à pas, sans limite de temps.",
                "Learn to play step by step, with no time limit."));
        ui.BeginBox();
        // The French and English lists hold the same four lines in the same order.
        foreach (var line in Lang.IsFrench
            ? new[] { "Miner, revenir à la base, fabriquer et poser un four,", "cuire ses minerais, déposer des lingots, choisir une perk.", "Objectifs à l'écran, repères pour savoir où aller.", "Couches 1 et 2 seulement, niveau maximum 5." }
            : new[] { "Mine, return to base, craft and place a furnace,", "smelt your ores, deposit ingots, pick a perk.", "On-screen objectives, markers showing where to go.", "Layers 1 and 2 only, max level 5." })
        {
            ui.Label(line);
        }
        ui.Label("<color=#AEB8C8>" + Lang.Pick("Ta partie en cours est mise de côté et rendue à la fin.",
            "Your current game is set aside and given back at the end.") + "</color>");
        ui.EndBox();
        if (TutorialDone)
        {
            ui.Label($"<color=#{Palette.GoodHex("80ff80")}>{Lang.Pick("Déjà terminé : tu peux le refaire quand tu veux.", "Already completed: replay it anytime.")}</color>");
        }
        if (ui.Button("<size=18><b>" + Lang.Pick("LANCER LE DIDACTICIEL", "START THE TUTORIAL") + "</b></size>", height: 50f))
        {
            // The menu is taken and the dialog closed before handing over to the tutorial. If the
            // start delegate has disappeared, the dialog just closes.
            var menu = _menu;
            _menu = null;
            TutorialStart?.Invoke(menu);
        }
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void DrawNormal(SctLayout ui)
    {
        ui.Header(Lang.Pick("Partie normale", "Normal game"),
            Lang.Pick("Le jeu avec tous tes mods : perks, améliorations, bâtiments...", "The game with all your mods: perks, upgrades, buildings..."));
        DrawDifficulty(ui);
        ui.Space(6f);
        if (ui.Button("<size=18><b>" + Lang.Pick("JOUER", "PLAY") + "</b></size>", height: 50f))
        {
            Request(() =>
            {
                // A normal game always runs with mods, even if the Custom tab left the toggle on
                // no-mods.
                _vanilla = false;
                SetHardcore(false);
                Launch(GameMode.Normal, "", [], daily: null);
            });
        }
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void DrawSpeedrun(SctLayout ui)
    {
        ui.Header("Speedrun", Lang.Pick("Sans mods (jeu d'origine) : mode Normal, carte au hasard. Records à part.",
            "No mods (original game): Normal mode, random map. Separate records."));
        // The no-mods record is computed from the tracker's attempts under this category key,
        // honouring the config for assisted runs and the primary timing.
        var bests = PersonalBests.Compute(Tracker.Data.attempts, "Normal vanilla",
            Plugin.CountAssistedRuns.Value, Plugin.PrimaryTiming.Value);
        ui.Label($"{Lang.Pick("Record sans mods", "No-mods record")} : <b>{Format.Time(bests.TotalTime)}</b>" +
            $"   <color=#AEB8C8>{Plugin.HistoryKey.Value} : {Lang.Pick("records et historique", "records and history")}</color>");
        if (ui.Button("<size=18><b>" + Lang.Pick("JOUER SANS MODS", "PLAY WITHOUT MODS") + "</b></size>", height: 50f))
        {
            Request(() =>
            {
                // Le mode sans mods reste en Normal.
                if (DifficultyApi.Installed && DifficultyApi.Name != "Normal")
                {
                    DifficultyApi.Set("Normal");
                }
                // Set before Launch because Launch passes the current _vanilla value on to the
                // tracker.
                _vanilla = true;
                SetHardcore(false);
                Launch(GameMode.Normal, "", [], daily: null);
            });
        }
        ui.Space(8f);
        DrawPractice(ui);
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void DrawHardcore(SctLayout ui)
    {
        ui.Header("Hardcore", Lang.Pick("Avec tes mods, mais sans droit à l'erreur.", "With your mods, but no room for error."));
        ui.BeginBox();
        ui.Label(Lang.Pick("<b>2 runs</b> pour remplir le quota de chaque palier (au lieu de 3).",
            "<b>2 runs</b> to meet each tier's quota (instead of 3)."));
        ui.Label($"<color=#{Palette.BadHex("ff8080")}>{Lang.Pick("Quota manqué = partie perdue, sauvegarde effacée.",
            "Quota missed = game lost, save deleted.")}</color>");
        ui.EndBox();
        DrawDifficulty(ui);
        ui.Space(6f);
        if (ui.Button("<size=18><b>" + Lang.Pick("JOUER EN HARDCORE", "PLAY HARDCORE") + "</b></size>", height: 50f))
        {
            Request(() =>
            {
                _vanilla = false; // avec les mods
                // The hardcore flag is set before Play, as the plugin's setter expects to be
                // called before the game starts.
                SetHardcore(true);
                Launch(GameMode.Normal, "", [], daily: null);
            });
        }
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void DrawCustom(SctLayout ui)
    {
        // The mods toggle and difficulty come first; the launch buttons below pass the current
        // _vanilla value through Launch.
        DrawVanilla(ui);
        DrawDifficulty(ui);
        ui.Space(6f);

        ui.BeginBox();
        ui.Header("Partie personnalisée",
            "Graine vide = carte au hasard. Même graine = mêmes cartes à chaque run.");
        ui.BeginHorizontal();
        ui.Label("Graine", 60f);
        _seedText = ui.TextField(_seedText, 40, ui.Width - 130f);
        // The preview button is disabled while the seed is blank, because a blank seed means a
        // random map.
        GUI.enabled = !string.IsNullOrWhiteSpace(_seedText);
        if (ui.Button("Voir la carte", 126f))
        {
            MapWindow.OpenPreview(_seedText, 1);
        }
        GUI.enabled = true;
        ui.EndHorizontal();
        if (_suggestedMode.HasValue)
        {
            ui.Label($"Mode de la tentative d'origine : <b>{_suggestedMode}</b>");
        }
        ui.Space(4f);
        ui.BeginHorizontal();
        ui.Label("<b>Mutateurs</b>", ui.Width - 198f);
        if (ui.Button("Au hasard", 110f))
        {
            _mutators.Clear();
            // Replaces the current selection with a fresh random set drawn from an unseeded
            // Random.
            foreach (var mutator in Mutators.Random(new System.Random()))
            {
                _mutators.Add(mutator);
            }
        }
        if (ui.Button("Aucun", 80f))
        {
            _mutators.Clear();
        }
        ui.EndHorizontal();
        foreach (var mutator in Mutators.All)
        {
            // Turning a mutator on removes every mutator that IncompatibleWith lists for it, so a
            // clashing pair cannot both stay selected. Turning one off removes only that one, and
            // a mutator left on is untouched.
            bool on = _mutators.Contains(mutator);
            bool after = ui.Toggle(on, $"{Mutators.Label(mutator)}  <color=#AEB8C8>{Mutators.Description(mutator)}</color>");
            if (after && !on)
            {
                _mutators.Add(mutator);
                foreach (var clash in Mutators.IncompatibleWith(mutator))
                {
                    _mutators.Remove(clash);
                }
            }
            else if (!after)
            {
                _mutators.Remove(mutator);
            }
        }
        ui.Space(6f);
        ui.Label("<b>Lancer en mode</b>");
        ui.BeginHorizontal();
        float third = (ui.Width - 8f) / 3f;
        if (ui.Button("Normal", third, 36f))
        {
            // The seed and the copy of the mutator set are read when the launch runs, before
            // Launch clears the fields, so a pending launch uses the values current at
            // confirmation.
            Request(() => { SetHardcore(false); Launch(GameMode.Normal, _seedText, [.. _mutators], daily: null); });
        }
        if (ui.Button("FurnaceLess", third, 36f))
        {
            Request(() => { SetHardcore(false); Launch(GameMode.FurnaceLess, _seedText, [.. _mutators], daily: null); });
        }
        if (ui.Button("Sans perks", height: 36f))
        {
            Request(() => { SetHardcore(false); Launch(GameMode.NoPerks, _seedText, [.. _mutators], daily: null); });
        }
        ui.EndHorizontal();
        ui.Label("<color=#AEB8C8>FurnaceLess : aucun four.</color>");
        // The two bonus figures are computed live from NoPerksMode for 3 and 5 levels.
        ui.Label($"<color=#AEB8C8>Sans perks : upgrades -{Plugin.NoPerksDiscount.Value} %, DataPoints progressifs " +
            $"(3 niv. = +{NoPerksMode.LevelBonus(3)}, 5 niv. = +{NoPerksMode.LevelBonus(5)}).</color>");
        ui.EndBox();
    }

    /// <summary>
    /// Practice run chosen through PrefillPractice. While set, DrawPractice shows it instead of the
    /// manual seed and tier fields.
    /// </summary>
    private PracticeTarget _practice;
    /// <summary>
    /// Manual tier, 1 or 2, taken from the two-button toolbar.
    /// </summary>
    private int _practiceTier = 1;
    private string _practiceSeedText = "";

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void DrawPractice(SctLayout ui)
    {
        ui.BeginBox();
        ui.Header("Entraînement", "Une seule run (carte + palier), hors records.");
        if (_practice != null)
        {
            ui.Label($"Run choisie : {_practice.Label}\n" +
                $"Palier {_practice.Tier}, carte {_practice.MapSeed}, {_practice.Mode}" +
                (_practice.Mutators.Count > 0 ? " + " + string.Join(" + ", _practice.Mutators.Select(Mutators.Label)) : ""));
            ui.BeginHorizontal();
            if (ui.Button("Lancer l'entraînement", 210f, 32f))
            {
                // Captured in a local so a pending launch keeps its target even if Forget clears
                // the field before confirmation.
                PracticeTarget target = _practice;
                Request(() => LaunchPractice(target));
            }
            if (ui.Button("Voir la carte", 130f, 32f))
            {
                MapWindow.OpenMap(_practice.MapSeed);
            }
            if (ui.Button("Oublier", height: 32f))
            {
                _practice = null;
            }
            ui.EndHorizontal();
        }
        else
        {
            ui.BeginHorizontal();
            ui.Label("Carte", 60f);
            _practiceSeedText = ui.TextField(_practiceSeedText, 12, 130f);
            ui.Label("Palier", 50f);
            // The toolbar is zero-based, so index 0 maps to tier 1 and index 1 to tier 2.
            _practiceTier = ui.Toolbar(_practiceTier - 1, ["1", "2"], 90f) + 1;
            ui.EndHorizontal();
            ui.Label("<color=#AEB8C8>Graine de carte d'une run (F4), ou « S'entraîner sur cette run » dans F4.</color>");
            // Both buttons stay disabled until the trimmed text parses as an int; for example, "
            // 42 " enables them with seed 42.
            GUI.enabled = int.TryParse(_practiceSeedText.Trim(), out int mapSeed);
            ui.BeginHorizontal();
            if (ui.Button("Lancer l'entraînement", 210f, 32f))
            {
                // The manual target uses the tier as run index too, so tier 2 gives run index 2.
                // It is labelled with the seed.
                Request(() => LaunchPractice(
                    new PracticeTarget { MapSeed = mapSeed, Tier = _practiceTier, RunIndex = _practiceTier, Label = $"carte {mapSeed}" }));
            }
            if (ui.Button("Voir la carte", 130f, 32f))
            {
                MapWindow.OpenMap(mapSeed);
            }
            ui.EndHorizontal();
            GUI.enabled = true;
        }
        ui.EndBox();
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void LaunchPractice(PracticeTarget target)
    {
        var menu = _menu;
        // Fermée avant la charge : OnGUI s'y reprendrait et enverrait Play une deuxième fois.
        _menu = null;
        // Clearing the target means the section shows the manual fields on the next opening.
        _practice = null;
        // The attempt is recorded before the practice save is written and Play is called, so the
        // tracker already knows it is a practice run when the game loads. Practice belongs to the
        // Speedrun tab, which plays without mods like its own button.
        _vanilla = true;
        // Uses the target's own mode and mutators, with an empty seed text and no daily date.
        Tracker.StartAttempt(target.Mode, "", target.Mutators, null, _vanilla, target);
        Practice.WriteSave(target);
        PlayBypassingDialog(menu);
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void DrawVanilla(SctLayout ui)
    {
        // Index 1 of the toolbar is the no-mods choice; any other result means with mods.
        _vanilla = ui.Toolbar(_vanilla ? 1 : 0,
            ["<b>Avec mes mods</b>", "<b>Sans mods (vanilla)</b>"], height: 40f) == 1;
        if (!_vanilla)
        {
            ui.Label("<color=#AEB8C8>Tous tes mods installés restent actifs. Records dans la catégorie du mode.</color>");
            return;
        }
        // Sorts every loaded plugin that is not on the allowed list. Those whose GUID starts with
        // "sct." are counted as set aside, and the others are listed in red as staying active.
        var retired = new List<string>();
        var others = new List<string>();
        foreach (var info in Il2CppUtil.Plugins())
        {
            string guid = info.Metadata.GUID;
            if (VanillaAllowed.Contains(guid))
            {
                continue;
            }
            (guid.StartsWith("sct.") ? retired : others).Add(info.Metadata.Name);
        }
        // The count goes into the text as is; for example, three set-aside plugins read as "3
        // mod(s) SCT".
        ui.Label("<color=#AEB8C8>Seul le speedrun reste actif " +
            $"({(retired.Count == 0 ? "aucun mod" : retired.Count + " mod(s) SCT")} mis en retrait).\n" +
            "Gardés : chrono coloré, valeur de l'inventaire, touches, daltonien, sons, passer l'intro, succès. Records à part.</color>");
        if (others.Count > 0)
        {
            ui.Label($"<color=#{Palette.BadHex("ff8080")}>Mods non SCT, restent actifs :\n{string.Join(", ", others)}</color>");
        }
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void DrawDifficulty(SctLayout ui)
    {
        // Without the difficulty plugin the whole row is hidden.
        if (!DifficultyApi.Installed)
        {
            return;
        }
        var levels = DifficultyApi.Levels;
        ui.BeginHorizontal();
        ui.Label("<b>Difficulté</b>", 90f);
        GUI.enabled = !_vanilla; // le mode sans mods reste en Normal
        // In no-mods mode the bar is disabled and shows Normal selected. Otherwise the current
        // level is looked up; a name missing from the list gives -1 and shows the custom-level
        // note below.
        int index = Array.IndexOf(levels, _vanilla ? "Normal" : DifficultyApi.Name);
        int picked = ui.Toolbar(index, levels);
        // The difficulty changes at once through the API, not at launch.
        if (picked != index && picked >= 0)
        {
            DifficultyApi.Set(levels[picked]);
        }
        GUI.enabled = true;
        ui.EndHorizontal();
        if (index < 0 && !_vanilla)
        {
            ui.Label($"<color=#AEB8C8>Niveau personnalisé ({DifficultyApi.Name}) : voir la config de SCT Difficulté.</color>");
        }
        ui.Label("<color=#AEB8C8>Facile / Difficile / Expert : quota, chrono, solidité des blocs et quantité de minerais. Records à part.</color>");
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void DrawDaily(SctLayout ui)
    {
        // Computed on each draw, so the shown challenge changes at UTC midnight even while the
        // dialog is open.
        var today = DailyChallenge.Today;
        ui.BeginBox();
        ui.Header($"Défi du jour  <color=#AEB8C8><size=14>{today.Date}</size></color>",
            "Même carte et mêmes mutateurs pour tous.");
        ui.Label($"Mode Normal, mutateurs : <b>{string.Join(", ", today.Mutators.Select(Mutators.Label))}</b>");
        if (DifficultyApi.Installed && DifficultyApi.Name != "Normal")
        {
            ui.Label($"<color=#{Palette.WarningHex("ffcc66")}>Le défi du jour se joue en difficulté Normal : elle sera remise à Normal.</color>");
        }
        if (ui.Button("<b>Jouer le défi du jour</b>", height: 36f))
        {
            Request(() =>
            {
                // Difficulty is forced back to Normal only when the launch runs, as the warning
                // above announces.
                if (DifficultyApi.Installed && DifficultyApi.Name != "Normal")
                {
                    DifficultyApi.Set("Normal");
                }
                SetHardcore(false);
                // The date is passed as the daily argument to the tracker; the other tabs pass
                // null there.
                Launch(GameMode.Normal, today.SeedText, today.Mutators, today.Date);
            });
        }
        ui.EndBox();
    }

    // --- Lancement ---

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void Launch(GameMode mode, string seedText, List<Mutator> mutators, string daily)
    {
        // Clears the custom seed, suggested mode and mutators. Callers build their arguments
        // before this call, so the clearing does not affect this launch.
        var menu = _menu;
        // Fermée avant la charge : OnGUI s'y reprendrait et enverrait Play une deuxième fois.
        _menu = null;
        _seedText = "";
        _suggestedMode = null;
        _mutators.Clear();
        StartGame(menu, mode, seedText, mutators, daily, _vanilla);
    }

    private static void StartGame(MainMenuController menu, GameMode mode, string seedText,
        List<Mutator> mutators, string daily, bool vanilla)
    {
        // The attempt is recorded before Play, so the tracker already holds it when the game
        // loads.
        Tracker.StartAttempt(mode, seedText, mutators, daily, vanilla, practice: null);
        PlayBypassingDialog(menu);
    }

    private static void PlayBypassingDialog(MainMenuController menu)
    {
        // Bypass is set only around Play and reset in finally, so the flag cannot stay set if Play
        // throws.
        NewGamePatch.Bypass = true;
        try
        {
            menu.Play();
        }
        finally
        {
            NewGamePatch.Bypass = false;
        }
    }

    // --- « Sans mods (vanilla) » ---
    // Le speedrun reste actif, en Normal, pour un record à part. Les outils d'affichage
    // listés ci-dessous sont conservés ; les autres mods SCT sont mis en retrait.

    /// <summary>Les seuls mods SCT gardés en « Sans mods » : outils et informations d'affichage.</summary>
    private static readonly string[] VanillaAllowed =
    [
        "sct.speedrun", "sct.hud.timer", "sct.hud.value",
        "sct.keybinds", "sct.daltonien", "sct.audiocues", "sct.saveslots",
        "sct.skipintro", "sct.achievements", "sct.runsummary", "sct.suitcolor",
    ];
}

/// <summary>
/// Daily challenge for the current UTC day, rebuilt from the date each time Today is read.
/// </summary>
internal struct DailyChallenge
{
    public string Date;
    public string SeedText;
    public List<Mutator> Mutators;

    public static DailyChallenge Today
    {
        get
        {
            // Using the UTC date gives every player the same key for the day. The seed text is
            // "daily-" plus the yyyy-MM-dd date, and the mutators come from a Random seeded by
            // that text, so both stay the same all day.
            string date = DateTime.UtcNow.ToString("yyyy-MM-dd");
            string seedText = "daily-" + date;
            return new DailyChallenge
            {
                Date = date,
                SeedText = seedText,
                Mutators = SCTSpeedrun.Mutators.Random(new System.Random(Seeds.FromText(seedText))),
            };
        }
    }
}

/// <summary>Mémorise le menu principal à son réveil.</summary>
[HarmonyPatch(typeof(MainMenuController), "Awake")]
internal static class MenuCapturePatch
{
    /// <summary>
    /// Last main menu controller seen; it is replaced each time a MainMenuController wakes.
    /// </summary>
    internal static MainMenuController Menu;

    /// <summary>
    /// Harmony postfix, run after the original Awake has finished.
    /// </summary>
    private static void Postfix(MainMenuController __instance)
    {
        Menu = __instance;
    }
}
