using System;

namespace SCTSpeedrun;

internal static class Format
{
    /// <summary>"m:ss.f", or "h:mm:ss.f" past an hour; a negative time means no value: "-".</summary>
    public static string Time(float seconds)
    {
        if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f) return "-";
        // Tenths are truncated, as speedrun timers do; the epsilon keeps 0.7f (0.69999…) at 0.7.
        long tenths = (long)Math.Floor(seconds * 10.0 + 1e-4);
        long hours = tenths / 36000, minutes = tenths / 600 % 60, secs = tenths / 10 % 60, tenth = tenths % 10;
        return hours > 0
            ? $"{hours}:{minutes:00}:{secs:00}.{tenth}"
            : $"{minutes}:{secs:00}.{tenth}";
    }

    /// <summary>A score, or "-" when there is none (negative).</summary>
    public static string Score(int score) => score < 0 ? "-" : score.ToString();
}
