using System;

namespace SCTSpeedrun;

/// <summary>
/// What the tracker announces, for the overlays and the other SCT plug-ins (found by reflection).
/// </summary>
internal static class SpeedrunEvents
{
    public static event Action<Attempt> Started;
    public static event Action<Attempt> Abandoned;
    public static event Action<Attempt> Finished;
    /// <summary>The attempt and the tier just completed (1 or 2).</summary>
    public static event Action<Attempt, int> TierSplit;
    /// <summary>True while in-game time is paused (loading, pause, run not started or ended).</summary>
    public static event Action<bool> LoadingChanged;

    public static void RaiseStarted(Attempt attempt) => Started?.Invoke(attempt);
    public static void RaiseAbandoned(Attempt attempt) => Abandoned?.Invoke(attempt);
    public static void RaiseFinished(Attempt attempt) => Finished?.Invoke(attempt);
    public static void RaiseTierSplit(Attempt attempt, int tier) => TierSplit?.Invoke(attempt, tier);
    public static void RaiseLoadingChanged(bool loading) => LoadingChanged?.Invoke(loading);
}
