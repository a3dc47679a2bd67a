using System.Collections.Generic;
using System.Linq;

namespace SCTSpeedrun;

/// <summary>Best times and scores of one category; -1 where there is none.</summary>
internal sealed class PersonalBests
{
    public float Tier1Time = -1f;
    /// <summary>Best tier 2 segment (tier 1 split to tier 2 split).</summary>
    public float Tier2Time = -1f;
    public float TotalTime = -1f;
    /// <summary>Best tier 1 plus best tier 2 segment, -1 unless both exist.</summary>
    public float SumOfBest = -1f;
    public int Tier1Score = -1;
    public int Tier2Score = -1;
    public int TotalScore = -1;

    public static PersonalBests Compute(IEnumerable<Attempt> attempts, string category, bool countAssisted,
                                        TimingMethod method)
    {
        // Imported attempts are other players' (shown, never a PB); practice runs are out of the
        // records; assisted ones only count when the player allows it.
        var pool = attempts.Where(a => a != null && !a.imported && !a.practice && (countAssisted || !a.assisted)
                                       && a.Category == category).ToList();
        var bests = new PersonalBests();
        // A segment reached in an abandoned attempt is still a real segment, so splits use every
        // attempt; totals and full scores need a finished attempt.
        foreach (var a in pool)
        {
            bests.Tier1Time = Min(bests.Tier1Time, a.Tier1Time(method));
            bests.Tier2Time = Min(bests.Tier2Time, a.Tier2Time(method));
            if (a.Tier1Done) bests.Tier1Score = System.Math.Max(bests.Tier1Score, a.TierScore(1));
            if (!a.finished) continue;
            bests.TotalTime = Min(bests.TotalTime, a.Total(method));
            bests.Tier2Score = System.Math.Max(bests.Tier2Score, a.TierScore(2));
            bests.TotalScore = System.Math.Max(bests.TotalScore, a.TotalScore);
        }
        if (bests.Tier1Time >= 0f && bests.Tier2Time >= 0f)
            bests.SumOfBest = bests.Tier1Time + bests.Tier2Time;
        return bests;
    }

    // Negative means "none" on either side.
    private static float Min(float best, float value) =>
        value < 0f ? best : best < 0f ? value : System.Math.Min(best, value);
}
