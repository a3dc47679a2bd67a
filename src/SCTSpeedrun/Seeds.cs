using System;
using System.Globalization;
using System.Text;

namespace SCTSpeedrun;

internal static class Seeds
{
    /// <summary>
    /// The attempt seed from what the player typed: empty gives a fresh random seed, an integer is
    /// kept as is (so replaying "1234" gives the same maps), other text is hashed the same way on
    /// every machine (string.GetHashCode changes per process, the daily challenge cannot use it).
    /// </summary>
    public static int FromText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Random.Shared.Next(1, int.MaxValue);
        string trimmed = text.Trim();
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            return value;
        // FNV-1a, 32 bits, over the UTF-8 bytes.
        uint hash = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(trimmed))
        {
            hash ^= b;
            hash *= 16777619;
        }
        int seed = (int)(hash & 0x7FFFFFFF);
        return seed == 0 ? 1 : seed;
    }

    /// <summary>
    /// The map seed of run <paramref name="runIndex"/> of an attempt: every run gets its own map,
    /// the same for the same seed. In 1..int.MaxValue-1, the range the game draws its own seeds in.
    /// </summary>
    public static int ForRun(int seed, int runIndex)
    {
        // SplitMix64 finaliser over both numbers packed together.
        ulong z = ((ulong)(uint)seed << 32 | (uint)runIndex) + 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        z ^= z >> 31;
        return (int)(z % (int.MaxValue - 1)) + 1;
    }
}
