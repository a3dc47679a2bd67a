using System;
using System.Collections.Generic;
using UnityEngine;

namespace SCTSpeedrun;

// Encodage compact, en base64, des trajectoires de fantôme (une position toutes
// les Interval secondes) et des creusements.
internal static class GhostCodec
{
    public const float Interval = 0.1f;

    // Chaque échantillon : x puis y en centièmes de bloc, un int16 chacun.
    public static string Encode(List<Vector2> samples)
    {
        // 4 bytes per sample, in BitConverter's byte order.
        byte[] bytes = new byte[samples.Count * 4];
        for (int i = 0; i < samples.Count; i++)
        {
            BitConverter.GetBytes(Quantize(samples[i].x)).CopyTo(bytes, i * 4);
            BitConverter.GetBytes(Quantize(samples[i].y)).CopyTo(bytes, i * 4 + 2);
        }
        return Convert.ToBase64String(bytes);
    }

    public static List<Vector2> Decode(string data)
    {
        List<Vector2> samples = new List<Vector2>();
        if (string.IsNullOrEmpty(data)) return samples;

        byte[] bytes = Convert.FromBase64String(data);
        // A trailing incomplete group of bytes is ignored.
        for (int i = 0; i + 3 < bytes.Length; i += 4)
        {
            samples.Add(new Vector2(BitConverter.ToInt16(bytes, i) / 100f, BitConverter.ToInt16(bytes, i + 2) / 100f));
        }
        return samples;
    }

    // Une position hors plage est bornée au lieu de déborder.
    private static short Quantize(float value)
    {
        // Range ±327.67 blocks. Example: 12.34 → 1234, and 400 → 32767, which decodes as 327.67.
        return (short)Mathf.Clamp(Mathf.RoundToInt(value * 100f), short.MinValue, short.MaxValue);
    }
}

// Chaque creusement : instant en dixièmes de seconde (uint16, borné), puis x et
// y sur un octet chacun.
internal static class DigCodec
{
    public static string Encode(List<Dig> digs)
    {
        byte[] bytes = new byte[digs.Count * 4];
        for (int i = 0; i < digs.Count; i++)
        {
            // Resolution 0.1 s, capped at 6553.5 s. Negative times become 0.
            BitConverter.GetBytes((ushort)Mathf.Clamp(Mathf.RoundToInt(digs[i].Time * 10f), 0, ushort.MaxValue)).CopyTo(bytes, i * 4);
            // Coordinates outside 0-255 are clamped to the edge.
            bytes[i * 4 + 2] = (byte)Mathf.Clamp(digs[i].X, 0, 255);
            bytes[i * 4 + 3] = (byte)Mathf.Clamp(digs[i].Y, 0, 255);
        }
        return Convert.ToBase64String(bytes);
    }

    public static List<Dig> Decode(string data)
    {
        List<Dig> digs = new List<Dig>();
        if (string.IsNullOrEmpty(data)) return digs;

        byte[] bytes = Convert.FromBase64String(data);
        for (int i = 0; i + 3 < bytes.Length; i += 4)
        {
            digs.Add(new Dig { Time = BitConverter.ToUInt16(bytes, i) / 10f, X = bytes[i + 2], Y = bytes[i + 3] });
        }
        return digs;
    }
}
