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

    public static void RaiseStarted(Attempt attempt) => Raise("Started", Started, h => h(attempt));
    public static void RaiseAbandoned(Attempt attempt) => Raise("Abandoned", Abandoned, h => h(attempt));
    public static void RaiseFinished(Attempt attempt) => Raise("Finished", Finished, h => h(attempt));
    public static void RaiseTierSplit(Attempt attempt, int tier) => Raise("TierSplit", TierSplit, h => h(attempt, tier));
    public static void RaiseLoadingChanged(bool loading) => Raise("LoadingChanged", LoadingChanged, h => h(loading));

    // Each listener on its own: a failing one is logged and neither stops the others nor the
    // tracker that raised the event.
    private static void Raise<T>(string name, T handlers, Action<T> call) where T : Delegate
    {
        if (handlers == null) return;
        foreach (T handler in handlers.GetInvocationList())
            SCTCommon.Safe.Run("Événement " + name, () => call(handler));
    }
}
