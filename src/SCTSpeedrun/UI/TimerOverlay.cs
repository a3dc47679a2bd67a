/*
 * Shows a movable in-game box with the running attempt, or else the last finished non-imported
 * one, and nothing in menus or when the timer setting is off. Practice attempts get a short layout
 * with their run duration and the original run. Other attempts show both timing methods, the two
 * tier splits against a Reference, the score and warnings. Reference compares against the chosen
 * comparison attempt, or else the personal bests of the same category. Both layouts go through
 * DrawBox, which sizes the box from the text's line count and lets MovableBox place and edit it.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime.Attributes;
using SCTCommon;
using UnityEngine;

namespace SCTSpeedrun.UI;

// Chrono affiché en jeu : temps, paliers comparés à la référence, score et avertissements.
internal class TimerOverlay : MonoBehaviour
{
    private GUIStyle _style;
    private MovableBox _move;

    public TimerOverlay(nint ptr) : base(ptr)
    {
    }

    /// <summary>
    /// Runs every frame, even when OnGUI draws nothing, passing the configured layout key to
    /// LayoutEdit.
    /// </summary>
    private void Update()
    {
        LayoutEdit.Update(Plugin.LayoutKey.Value);
    }

    [HideFromIl2Cpp]
    private void DrawBox(float width, float height, string text)
    {
        if (_move == null)
            _move = new MovableBox(Plugin.Settings, "Affichage", "TimerPosition");

        // The default rect is 10 px from the top-right corner; with a width of 320 on a 1920-wide
        // screen its x is 1590. Place returns the rect that is then drawn and edited.
        Rect rect = _move.Place(new Rect(Screen.width - width - 10f, 10f, width, height));
        GUI.Box(rect, text, _style);
        _move.Edit(rect);
        LayoutEdit.DrawBanner(Plugin.LayoutKey.Value, _style);
    }

    private void OnGUI()
    {
        if (!Plugin.ShowTimer.Value || Tracker.InMenu)
            return;

        // After a run ends, the finished attempt stays displayed. Imported attempts are never
        // picked by this fallback.
        Attempt attempt = Tracker.Active ?? Tracker.Data.attempts.LastOrDefault(a => a.finished && !a.imported);
        if (attempt == null)
            return;

        // The style is built on the first draw and reused.
        _style ??= SctGui.BoxStyle(14, TextAnchor.UpperLeft);

        if (attempt.practice)
        {
            DrawPractice(attempt);
            return;
        }

        TimingMethod method = Plugin.PrimaryTiming.Value;
        // Whichever method is primary, the other one is shown small after the main time.
        TimingMethod other = method == TimingMethod.IGT ? TimingMethod.RTA : TimingMethod.IGT;
        Reference reference = Reference.For(attempt, method);

        string daily = attempt.daily != null ? "  <color=#66ccff>Défi " + attempt.daily + "</color>" : "";
        string assisted = attempt.assisted ? "  <color=#" + Palette.BadHex("ff8080") + ">(assisté)</color>" : "";
        // The warning line only appears when at least one config change is recorded, showing their
        // count.
        string configLine = attempt.configChanges.Count <= 0
            ? ""
            : $"\n<color=#{Palette.WarningHex("ffcc66")}>Config modifiée ({attempt.configChanges.Count})</color>";

        string text = string.Concat(
            $"<b>{attempt.Category}</b>{daily}  <color=#AEB8C8>graine {attempt.seed}</color>{assisted}\n"
                + $"<size=22><b>{Format.Time(attempt.Total(method))}</b></size>  <color=#AEB8C8>{other} {Format.Time(attempt.Total(other))}</color>\n",
            SplitLine("Palier 1", attempt.Tier1Time(method), reference.Tier1, attempt.TierScore(1)),
            "\n",
            SplitLine("Palier 2", attempt.Tier2Time(method), reference.Tier2, attempt.TierScore(2)),
            "\n",
            $"{reference.Label} : {Format.Time(reference.Total)}   SoB : {Format.Time(reference.SumOfBest)}\n",
            $"Score : {attempt.TotalScore}",
            configLine,
            attempt.finished ? "\n<color=#" + Palette.GoodHex("80ff80") + "><b>Terminé !</b></color>" : "",
            OneTrip.Locked ? "\n<color=#" + Palette.WarningHex("ffcc66") + ">Conteneur verrouillé (un seul aller-retour)</color>" : "",
            ReverseLine());
        DrawBox(320f, Height(text), text);
    }

    [HideFromIl2Cpp]
    private void DrawPractice(Attempt attempt)
    {
        // The shown duration comes from the last run record and is 0 when there is none.
        RunRecord lastRun = attempt.runs.LastOrDefault();
        Attempt source = Tracker.Data.attempts.FirstOrDefault(a => a.id == attempt.practiceSourceId);
        // The original run is found by the practice source id and seed; if either lookup fails,
        // its line is omitted.
        RunRecord originRun = source?.runs.FirstOrDefault(r => r.seed == attempt.practiceSeed);
        float duration = lastRun == null ? 0f : lastRun.duration;

        string text = string.Concat(
            $"<b>Entraînement</b>  <color=#AEB8C8>palier {attempt.practiceTier}, carte {attempt.practiceSeed}</color>\n"
                + $"<size=22><b>{Format.Time(duration)}</b></size>\n"
                + $"Score : {attempt.TotalScore}",
            originRun != null
                ? "\nRun d'origine : " + Format.Time(originRun.duration) + ", " + (originRun.scored ? originRun.score.ToString() + " pts" : "-")
                : "",
            OneTrip.Locked ? "\n<color=#" + Palette.WarningHex("ffcc66") + ">Conteneur verrouillé (un seul aller-retour)</color>" : "",
            attempt.finished ? "\n<color=#" + Palette.GoodHex("80ff80") + "><b>Terminé !</b> Supprime ta progression pour recommencer.</color>" : "");
        DrawBox(320f, Height(text), text);
    }

    private static float Height(string text)
    {
        // Each line adds 19 px to a fixed 44 px, so 8 lines give 34 + 152 + 10 = 196 px. The
        // larger first time line counts like any other.
        return 34 + text.Split('\n').Length * 19 + 10;
    }

    private static string ReverseLine()
    {
        Game game = Game.Instance;
        // Returns no line without a game, after the run ended, or when ReverseClock is not active.
        if (game == null || game._runEnded || !Tracker.HasMutator(Mutator.ReverseClock))
            return "";

        float remaining = ReverseClock.Remaining(game);
        // The negated test also treats a NaN remaining time as exhausted; positive values are
        // shown rounded to whole seconds.
        if (!(remaining > 0f))
            return "\n<color=#" + Palette.WarningHex("ffcc66") + ">Plus de temps gagnable cette run</color>";
        return $"\n<color=#AEB8C8>Temps gagnable : encore {remaining:0} s</color>";
    }

    private static string SplitLine(string label, float time, float reference, int score)
    {
        string delta = "";
        // The delta is shown only when both values are non-negative. For example, 95 against 100
        // gives diff -5 and a green minus 5. A tie also shows green.
        if (time >= 0f && reference >= 0f)
        {
            float diff = time - reference;
            delta = diff <= 0f
                ? $" <color=#{Palette.GoodHex("80ff80")}>-{Format.Time(-diff)}</color>"
                : $" <color=#{Palette.BadHex("ff8080")}>+{Format.Time(diff)}</color>";
        }
        return $"{label} : {Format.Time(time)}{delta}  ({score} pts)";
    }

    // Référence de comparaison : la tentative choisie si elle existe, sinon les PB de la catégorie.
    private struct Reference
    {
        public string Label;
        public float Tier1;
        public float Tier2;
        public float Total;
        public float SumOfBest;

        public static Reference For(Attempt attempt, TimingMethod method)
        {
            // The personal bests exclude the attempt being displayed, so it is never compared with
            // itself.
            PersonalBests bests = PersonalBests.Compute(
                Tracker.Data.attempts.Where(a => !ReferenceEquals(a, attempt)),
                attempt.Category, Plugin.CountAssistedRuns.Value, method);

            // The chosen comparison attempt wins when it exists and is not the displayed one. Its
            // Total is -1 while unfinished.
            Attempt comparison = Tracker.Data.attempts.FirstOrDefault(a => a.id == Tracker.Data.comparisonAttemptId && !ReferenceEquals(a, attempt));
            if (comparison != null)
            {
                return new Reference
                {
                    Label = "vs " + (comparison.imported ? comparison.player : "tentative") + " " + comparison.startedAt,
                    Tier1 = comparison.Tier1Time(method),
                    Tier2 = comparison.Tier2Time(method),
                    Total = comparison.finished ? comparison.Total(method) : -1f,
                    SumOfBest = bests.SumOfBest
                };
            }

            return new Reference
            {
                Label = "PB",
                Tier1 = bests.Tier1Time,
                Tier2 = bests.Tier2Time,
                Total = bests.TotalTime,
                SumOfBest = bests.SumOfBest
            };
        }
    }
}
