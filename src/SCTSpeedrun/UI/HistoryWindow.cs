/*
 * Unity IMGUI window, opened and closed with a configurable key, that shows the speedrun history
 * read from Tracker.Data.attempts. It has personal bests per category, today's daily leaderboard,
 * an export/import bar, the attempt list and a detail panel for the selected attempt. Update
 * toggles the window, SetOpen frees the cursor and later restores it, and OnGUI hands drawing to
 * Draw through a lazily built SctWindow. Selection, pending delete and status message live in
 * fields, so they persist between frames. Deletions and comparison choices are written back
 * through Tracker.Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.Attributes;
using SCTCommon;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SCTSpeedrun.UI;

/// <summary>
/// Speedrun history: personal bests (times and scores), today's daily leaderboard, attempt
/// details with per-run resources/perks and the config changes made during the attempt.
/// </summary>
internal class HistoryWindow : MonoBehaviour
{
    /// <summary>Whether the window is open.</summary>
    private bool _open;

    /// <summary>Previous cursor visibility state, to restore on close.</summary>
    private bool _previousCursorVisible;

    /// <summary>Previous cursor lock state, to restore on close.</summary>
    private CursorLockMode _previousLockState;

    /// <summary>The window chrome.</summary>
    private SctWindow? _window;

    /// <summary>Selected attempt id (kept across refreshes).</summary>
    private string? _selectedAttempt;

    /// <summary>Selected run index within the attempt, or -1 for none.</summary>
    private int _selectedRun = -1;

    /// <summary>Whether the config changes panel is expanded.</summary>
    private bool _showChanges = true;

    /// <summary>Whether the loaded-mods panel is expanded.</summary>
    private bool _showMods;

    /// <summary>Whether the imported attempts are listed.</summary>
    private bool _showImported = true;

    /// <summary>Whether the imports panel is expanded.</summary>
    private bool _showImportPanel;

    /// <summary>Pending delete confirmation: attempt id.</summary>
    private string? _confirmDelete;

    /// <summary>Status message shown under the export/import bar.</summary>
    private string? _message;
    
    /// <summary>Window identifier for SCTCommon.</summary>
    private const int WindowId = 378802;

    /// <summary>Constructor for IL2Cpp.</summary>
    public HistoryWindow(System.IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Polls the hotkey every frame. It is ignored while SctLayout reports typing, so pressing the
    /// key inside a text field does not toggle the window.
    /// </summary>
    private void Update()
    {
        // Keyboard.current is null when no keyboard device is present, so the key check is
        // skipped.
        Keyboard? keyboard = Keyboard.current;
        if (keyboard is not null && !SctLayout.IsTyping && keyboard[Plugin.HistoryKey.Value].wasPressedThisFrame)
            SetOpen(!_open);
    }

    /// <summary>Opens or closes the window, freeing the cursor while it is open.</summary>
    private void SetOpen(bool open)
    {
        _open = open;
        if (open)
        {
            // The cursor state is captured before it is overridden, so closing restores exactly
            // what the game had.
            _previousCursorVisible = Cursor.visible;
            _previousLockState = Cursor.lockState;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // An existing selection is kept across reopenings. Otherwise it falls back to the
            // running attempt, then to the last attempt in the list, which the list panel shows at
            // the top.
            _selectedAttempt ??= Tracker.Active?.id ?? Tracker.Data.attempts.LastOrDefault()?.id;
        }
        else
        {
            // Restores the state saved on open. Closing without a prior open would restore default
            // field values.
            Cursor.visible = _previousCursorVisible;
            Cursor.lockState = _previousLockState;
        }
    }

    private void OnGUI()
    {
        // Nothing is drawn while the map window is open, so the two windows never draw at once.
        if (!_open || MapWindow.IsOpen)
            return;

        // Built once and reused, because OnGUI runs several times per frame.
        _window ??= new SctWindow(WindowId, new Rect(40, 30, 900, 770), () => "Speedrun : records et historique", Draw, false);
        _window.OnGUI();
    }

    [HideFromIl2Cpp]
    private void Draw(SctLayout ui)
    {
        // The personal-best table gets its own scroll area, keyed "pb", so a long category list
        // does not push the rest of the window down.
        ui.BeginScroll(170, "pb");
        DrawPersonalBests(ui);
        ui.EndScroll();
        DrawTransferBar(ui);
        if (_showImportPanel)
            DrawImportPanel(ui);
        ui.Space(4);

        // The attempt list sits in a fixed 270-wide column on the left, and the selected attempt's
        // detail is on the right.
        ui.BeginHorizontal();
        ui.BeginColumn(270);
        DrawAttemptList(ui);
        ui.EndColumn();
        ui.BeginColumn(-1);
        DrawAttemptDetail(ui);
        ui.EndColumn();
        ui.EndHorizontal();

        // The assisted-runs note is appended only when assisted attempts are excluded from
        // personal bests.
        ui.Label($"[{Plugin.HistoryKey.Value}] pour fermer" +
                 (Plugin.CountAssistedRuns.Value ? "" : "  -  les tentatives assistées (ModAlpha) ne comptent pas pour les PB"));
    }

    /// <summary>Best results per category, followed by today's daily leaderboard.</summary>
    private static void DrawPersonalBests(SctLayout ui)
    {
        TimingMethod method = Plugin.PrimaryTiming.Value;
        ui.Label($"<b>Records personnels</b>  <color=#AEB8C8>(chrono {method})</color>");
        Row(ui, 120, "", "", "Palier 1", "Palier 2", "Total", "Somme des meilleurs");

        // Rows cover every GameMode name plus any other category found on non-imported,
        // non-practice attempts. Distinct means a category matching a mode name adds no second
        // row, while modes with no attempts still get an empty row.
        string[] categories = [.. Enum.GetNames(typeof(GameMode))
            .Concat(Tracker.Data.attempts
                .Where(a => !a.imported && !a.practice)
                .Select(a => a.Category))
            .Distinct()];
        foreach (string category in categories)
        {
            // Compute receives the whole attempt list and does its own filtering by category,
            // assisted setting and timing method.
            PersonalBests pb = PersonalBests.Compute(Tracker.Data.attempts, category, Plugin.CountAssistedRuns.Value, method);
            Row(ui, 120, category, "temps", Format.Time(pb.Tier1Time), Format.Time(pb.Tier2Time), Format.Time(pb.TotalTime), Format.Time(pb.SumOfBest));
            Row(ui, 120, "", "score", Format.Score(pb.Tier1Score), Format.Score(pb.Tier2Score), Format.Score(pb.TotalScore), "");
        }

        DrawDailyLeaderboard(ui, method);
    }

    /// <summary>Finished attempts at today's daily challenge, from imports too.</summary>
    private static void DrawDailyLeaderboard(SctLayout ui, TimingMethod method)
    {
        DailyChallenge today = DailyChallenge.Today;
        // Keeps finished attempts dated today, local or imported, and drops assisted ones unless
        // they count. A negative total is sorted as float.MaxValue, so totals 300, -1 and 250 are
        // ranked 250, 300, then -1.
        var local = Tracker.Data.attempts
            .Where(a => a.daily == today.Date && a.finished && (!a.assisted || Plugin.CountAssistedRuns.Value))
            .OrderBy(a => a.Total(method) < 0 ? float.MaxValue : a.Total(method))
            .ToList();

        ui.Space(4);
        ui.Label($"<b>Défi du jour {today.Date}</b>  ({string.Join(", ", today.Mutators.Select(Mutators.Label))})");
        if (local.Count == 0)
        {
            ui.Label("Aucune tentative terminée : joue le défi, échange les exports avec les autres joueurs et importe-les.");
            return;
        }

        ui.Label("<color=#AEB8C8>Local (mes tentatives + imports) :</color>");
        for (int i = 0; i < local.Count; i++)
        {
            Attempt a = local[i];
            string player = string.IsNullOrEmpty(a.player) ? "?" : a.player;
            // Rank is the 1-based position in the sorted list. An attempt with no player name
            // shows "?".
            Row(ui, 120, $"{i + 1}. {player}", Format.Time(a.Total(method)), $"{a.TotalScore} pts", a.imported ? "importé" : "moi");
        }
    }

    /// <summary>Export/import bar of personal attempts.</summary>
    [HideFromIl2Cpp]
    private void DrawTransferBar(SctLayout ui)
    {
        ui.BeginHorizontal();
        // Imported attempts and the one in progress are left out, so only the player's own
        // finished or abandoned attempts are exported.
        List<Attempt> local = Tracker.Data.attempts.Where(a => !a.imported && a.id != Tracker.Active?.id).ToList();
        // GUI.enabled is global IMGUI state, so it is reset to true right after the button.
        // Otherwise every later control would stay disabled.
        GUI.enabled = local.Count > 0;
        if (ui.Button($"Exporter mes tentatives ({local.Count})", 230))
            _message = "Exporté : " + System.IO.Path.GetFileName(Transfer.Export(local));
        GUI.enabled = true;

        if (ui.Button("Dossier des exports", 160))
            Transfer.OpenFolder(Transfer.ExportDir);
        _showImportPanel = ui.ToggleButton(_showImportPanel, "Importer...", 110);
        _showImported = ui.Toggle(_showImported, " Afficher les imports");
        ui.EndHorizontal();

        // The message persists until another action replaces it.
        if (!string.IsNullOrEmpty(_message))
            ui.Label($"<color=#{Palette.WarningHex("ffcc66")}>{_message}</color>");
    }

    [HideFromIl2Cpp]
    private void DrawImportPanel(SctLayout ui)
    {
        ui.BeginBox();
        ui.Label("Dépose les fichiers .json exportés dans : " + Transfer.ImportDir);
        // The import folder is rescanned on every draw while the panel is open, so newly dropped
        // files show up without a refresh.
        string[] files = Transfer.ImportFiles();
        if (files.Length == 0)
            ui.Label("Aucun fichier à importer.");
        foreach (string file in files)
        {
            ui.BeginHorizontal();
            ui.Label(System.IO.Path.GetFileName(file), ui.Width - 100);
            if (ui.Button("Importer", 90))
                _message = Transfer.Import(file);
            ui.EndHorizontal();
        }
        if (ui.Button("Ouvrir le dossier des imports", -1))
            Transfer.OpenFolder(Transfer.ImportDir);
        ui.EndBox();
    }

    /// <summary>List of the attempts, most recent first.</summary>
    [HideFromIl2Cpp]
    private void DrawAttemptList(SctLayout ui)
    {
        ui.Label("<b>Tentatives</b>");
        ui.BeginScroll(380, "attempts");
        // Walks the list backwards, so the most recently added attempt is listed first.
        for (int i = Tracker.Data.attempts.Count - 1; i >= 0; i--)
        {
            Attempt attempt = Tracker.Data.attempts[i];
            // Imported attempts are hidden when their toggle is off.
            if (attempt.imported && !_showImported)
                continue;
            string imported = attempt.imported ? $"<color=#66ccff>{attempt.player}</color>  " : "";
            string label = $"{imported}{attempt.startedAt}  {attempt.Category}\n{attempt.Status}" +
                           $"{(attempt.assisted ? " (assisté)" : "")}  {Format.Time(attempt.Total(Plugin.PrimaryTiming.Value))}  {attempt.TotalScore} pts";
            // ToggleButton reports the button's state. Only a click on a different attempt changes
            // the selection and collapses any open run. Clicking the selected attempt again keeps
            // it selected.
            if (ui.ToggleButton(attempt.id == _selectedAttempt, label, -1, 42) && attempt.id != _selectedAttempt)
            {
                _selectedAttempt = attempt.id;
                _selectedRun = -1;
            }
        }
        // This checks the full list, so when every attempt is imported and hidden, the scroll area
        // is simply empty.
        if (Tracker.Data.attempts.Count == 0)
            ui.Label("Aucune tentative : lance une nouvelle partie.");
        ui.EndScroll();
    }

    /// <summary>Detail panel of the selected attempt.</summary>
    [HideFromIl2Cpp]
    private void DrawAttemptDetail(SctLayout ui)
    {
        // The selection is copied to a local before the lookup. The result is null when nothing is
        // selected or the attempt was deleted, and then the panel stays empty.
        string? selected = _selectedAttempt;
        Attempt? a = Tracker.Data.attempts.FirstOrDefault(x => x.id == selected);
        ui.BeginScroll(400, "detail");
        if (a is not null)
        {
            ui.Label($"<b>{a.startedAt} - {a.Category} - {a.Status}</b>" +
                     (a.daily is not null ? $"  <color=#66ccff>Défi du {a.daily}</color>" : "") +
                     (a.assisted ? "  (assisté)" : ""));
            ui.Label("Joueur : " + (string.IsNullOrEmpty(a.player) ? "?" : a.player) +
                     (string.IsNullOrEmpty(a.steamId) ? "" : $"  <color=#AEB8C8>SteamID {a.steamId}</color>") +
                     (a.imported ? $"  <color=#66ccff>(importée le {a.importedAt}, hors PB)</color>" : ""));
            DrawAttemptActions(ui, a);

            // Both IGT and RTA are always shown here, whatever the primary timing setting.
            Row(ui, 110, "", "<b>IGT</b>", "<b>RTA</b>", "<b>Score</b>");
            Row(ui, 110, "Palier 1", Format.Time(a.Tier1Time(TimingMethod.IGT)), Format.Time(a.Tier1Time(TimingMethod.RTA)), a.TierScore(1).ToString());
            Row(ui, 110, "Palier 2", Format.Time(a.Tier2Time(TimingMethod.IGT)), Format.Time(a.Tier2Time(TimingMethod.RTA)), a.TierScore(2).ToString());
            Row(ui, 110, "Total", Format.Time(a.Total(TimingMethod.IGT)), Format.Time(a.Total(TimingMethod.RTA)), a.TotalScore.ToString());

            DrawSeed(ui, a);
            DrawMods(ui, a);
            DrawConfigChanges(ui, a);

            ui.Space(6);
            Row(ui, 62, "<b>Run</b>", "<b>Palier</b>", "<b>Durée</b>", "<b>Niveau</b>", "<b>Miné</b>", "<b>Score</b>", "<b>Perks</b>");
            for (int i = 0; i < a.runs.Count; i++)
            {
                RunRecord run = a.runs[i];
                ui.BeginHorizontal();
                // A true result selects this run. A false result while it was selected means it
                // was clicked off, so at most one run is expanded at a time.
                if (ui.ToggleButton(_selectedRun == i, $"#{run.index}", 58))
                    _selectedRun = i;
                else if (_selectedRun == i)
                    _selectedRun = -1;
                // Runs that were not scored show "-" instead of a score.
                foreach (string cell in new[] { run.tier.ToString(), Format.Time(run.duration), run.level.ToString(), run.MinedTotal.ToString(), run.scored ? run.score.ToString() : "-", run.perks.Count.ToString() })
                    ui.Label(cell, 62);
                ui.EndHorizontal();
                // The run detail is drawn inline, directly under its row.
                if (_selectedRun == i)
                    DrawRunDetail(ui, a, run);
            }
        }
        ui.EndScroll();
    }

    /// <summary>Seed of the attempt with copy and replay buttons, and the chrono comparison toggle.</summary>
    [HideFromIl2Cpp]
    private void DrawSeed(SctLayout ui, Attempt a)
    {
        ui.BeginHorizontal();
        // A typed seed is shown with its original text. Otherwise the seed is marked as random.
        string seed = a.CustomSeed ? $"saisie « {a.seedText} »" : "au hasard";
        ui.Label($"Graine : <b>{a.seed}</b>  <color=#AEB8C8>({seed})</color>", ui.Width - 240);
        if (ui.Button("Copier", 70))
            GUIUtility.systemCopyBuffer = a.seed.ToString();
        if (ui.Button("Rejouer cette graine", 160))
        {
            // For a typed seed, the text is prefilled rather than the number, so the new game goes
            // through the same seed input. Mode, mutators and the vanilla flag are carried over
            // too.
            ModeSelectDialog.Prefill(a.CustomSeed ? a.seedText : a.seed.ToString(), a.Mode, a.mutators, a.vanilla);
            _message = $"Graine {a.seed} prête : lance une nouvelle partie depuis le menu principal.";
        }
        ui.EndHorizontal();
        ui.BeginHorizontal();
        // The comparison button appears only for an attempt that is not already the reference. It
        // is disabled until tier 1 is done and while the attempt is the running one.
        if (Tracker.Data.comparisonAttemptId != a.id)
        {
            GUI.enabled = a.Tier1Done && a.id != Tracker.Active?.id;
            if (ui.Button("Comparer mon chrono à cette tentative", 280))
            {
                Tracker.Data.comparisonAttemptId = a.id;
                // The choice is saved immediately, so the chosen reference is kept in
                // Tracker.Data.
                Tracker.Save();
            }
            GUI.enabled = true;
        }
        else
        {
            ui.Label($"<color=#{Palette.GoodHex("80ff80")}>Référence du chrono</color>", 170);
            if (ui.Button("Revenir à mes PB", 150))
            {
                // Clearing the id makes the chrono compare against personal bests again.
                Tracker.Data.comparisonAttemptId = null;
                Tracker.Save();
            }
        }
        ui.EndHorizontal();
    }

    /// <summary>Export, delete and replay actions for the selected attempt.</summary>
    [HideFromIl2Cpp]
    private void DrawAttemptActions(SctLayout ui, Attempt a)
    {
        bool running = a.id == Tracker.Active?.id;
        ui.BeginHorizontal();

        // Disabling from here also covers the delete confirmation buttons, so the running attempt
        // can be neither exported nor deleted.
        GUI.enabled = !running;
        if (ui.Button("Exporter", 100))
            _message = "Exporté : " + System.IO.Path.GetFileName(Transfer.Export([a]));

        // Deleting takes two clicks. _confirmDelete holds the attempt id, and the prompt only
        // appears while that same attempt is shown.
        if (_confirmDelete == a.id)
        {
            ui.Label($"<color=#{Palette.BadHex("ff8080")}>Supprimer définitivement ?</color>", 190);
            if (ui.Button("Oui", 60))
            {
                // After removal and save the selection is cleared, because the detail panel would
                // no longer find this attempt.
                Tracker.Data.attempts.Remove(a);
                Tracker.Save();
                _confirmDelete = null;
                _selectedAttempt = null;
                _message = "Tentative supprimée.";
            }
            if (ui.Button("Non", 60))
                _confirmDelete = null;
        }
        else if (ui.Button("Supprimer", 100))
        {
            _confirmDelete = a.id;
        }
        // Replay needs at least one run. It opens at the expanded run, or at the first run when
        // none is expanded.
        GUI.enabled = a.runs.Count > 0;
        if (ui.Button("Replay", 80))
            MapWindow.OpenReplay(a, _selectedRun < 0 ? 0 : _selectedRun);
        GUI.enabled = true;
        if (running)
            ui.Label("<color=#AEB8C8>En cours : export et suppression une fois terminée ou abandonnée.</color>");
        ui.EndHorizontal();
    }

    /// <summary>Loaded mods when the attempt started, expandable with their config.</summary>
    [HideFromIl2Cpp]
    private void DrawMods(SctLayout ui, Attempt a)
    {
        // Without a start snapshot, only the plain mod names are listed, and nothing is shown when
        // that list is also empty.
        if (a.modsAtStart.Count == 0)
        {
            if (a.mods.Count > 0)
                ui.Label("Mods : " + string.Join(", ", a.mods));
            return;
        }
        // One expanded flag is shared by every attempt, so it stays open when switching selection.
        _showMods = ui.Toggle(_showMods, $" Mods chargés au départ ({a.modsAtStart.Count})");
        if (!_showMods)
            return;
        ui.BeginBox();
        foreach (ModSnapshot mod in a.modsAtStart)
        {
            ui.Label($"<b>{mod.name}</b> {mod.version}  <color=#AEB8C8>{mod.guid}</color>");
            foreach (ConfigValue value in mod.config)
                ui.Label($"    {value.setting} = {value.value}");
        }
        ui.EndBox();
    }

    /// <summary>Config changes recorded during the attempt, expandable.</summary>
    [HideFromIl2Cpp]
    private void DrawConfigChanges(SctLayout ui, Attempt a)
    {
        string header = a.configChanges.Count == 0
            ? " Aucun changement de config pendant la tentative"
            : $" <color=#{Palette.WarningHex("ffcc66")}>Changements de config ({a.configChanges.Count})</color>";
        _showChanges = ui.Toggle(_showChanges, header);
        // The toggle is drawn even with no changes, but the box is skipped then.
        if (!_showChanges || a.configChanges.Count == 0)
            return;
        ui.BeginBox();
        foreach (ConfigChange change in a.configChanges)
        {
            // Changes without a setting name leave that part out of the line.
            string setting = string.IsNullOrEmpty(change.setting) ? "" : $" {change.setting} :";
            ui.Label($"[{Format.Time(change.time)}] {change.kind} - {change.guid}{setting} {change.oldValue} -> {change.newValue}");
        }
        ui.EndBox();
    }

    /// <summary>Detail of a run: map seed, map and practice links, resources, perks with their rarity and the no-perk bonus.</summary>
    [HideFromIl2Cpp]
    private void DrawRunDetail(SctLayout ui, Attempt attempt, RunRecord r)
    {
        ui.BeginBox();
        ui.BeginHorizontal();
        // The ghost mark appears when the run has a non-empty ghost string.
        ui.Label($"<b>Graine de la carte</b> : {r.seed}" + (string.IsNullOrEmpty(r.ghost) ? "" : "  <color=#AEB8C8>(fantôme)</color>"), ui.Width - 80);
        if (ui.Button("Copier", 70))
            GUIUtility.systemCopyBuffer = r.seed.ToString();
        ui.EndHorizontal();
        ui.BeginHorizontal();
        if (ui.Button("Voir la carte", 120))
            MapWindow.OpenMap(r.seed);
        if (ui.Button("S'entraîner sur cette run", 200))
        {
            // The practice target is built from both the attempt and the run, so the practice
            // session reflects that run's context.
            ModeSelectDialog.PrefillPractice(PracticeTarget.From(attempt, r));
            _message = $"Entraînement prêt (carte {r.seed}) : supprime ta progression dans le menu principal puis clique sur Jouer.";
        }
        ui.EndHorizontal();
        ui.Label("<b>Miné</b> : " + Join(r.mined));
        ui.Label("<b>Livré (score)</b> : " + Join(r.delivered));
        ui.Label("<b>Perks</b> : " + (r.perks.Count == 0 ? "aucune" : string.Join(", ", r.perks.Select(p => $"{p.name} ({p.rarity})"))));
        // The no-perk bonus line is shown only when it added points.
        if (r.bonusPoints > 0)
            ui.Label($"<b>Bonus Sans perks</b> : +{r.bonusPoints} DataPoints");
        ui.EndBox();
    }

    /// <summary>
    /// Resources are listed by quantity, largest first, so A x3 and B x7 become "B x7, A x3". An
    /// empty list gives "rien".
    /// </summary>
    private static string Join(List<ResourceCount> counts) =>
        counts.Count == 0 ? "rien" : string.Join(", ", counts.OrderByDescending(c => c.quantity).Select(c => $"{c.resource} x{c.quantity}"));

    /// <summary>
    /// Every cell gets the same width, so empty strings act as spacers that keep the columns
    /// aligned between rows.
    /// </summary>
    private static void Row(SctLayout ui, float width, params string[] cells)
    {
        ui.BeginHorizontal();
        foreach (string cell in cells)
            ui.Label(cell, width);
        ui.EndHorizontal();
    }
}
