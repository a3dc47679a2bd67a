using System;
using System.Collections.Generic;
using UnityEngine;

namespace SCTCommon;

// Les couleurs qui portent un sens suivent le mode de SCT Daltonisme ; sans
// lui, chaque couleur reste celle donnée.
internal static class Palette
{
    private static ColorVision Mode
    {
        get
        {
            int mode = AppDomain.CurrentDomain.GetData("sct.colorvision") is Func<int> read ? read() : 0;
            // An unknown value from a newer plug-in falls back to the plain colours.
            return Enum.IsDefined(typeof(ColorVision), mode) ? (ColorVision)mode : ColorVision.Normal;
        }
    }

    // Protanopia and deuteranopia both confuse red with green, so they share one table.
    private static bool RedGreen(ColorVision mode) => mode == ColorVision.Protanopia || mode == ColorVision.Deuteranopia;

    public static string GoodHex(string hex) => Pick(hex, "66aaff", "33dddd");

    public static string BadHex(string hex) => Pick(hex, "ffaa33", "ff5566");

    public static string WarningHex(string hex) => Pick(hex, "ffff66", "ffc8dc");

    private static string Pick(string normal, string redGreen, string tritan)
    {
        ColorVision mode = Mode;
        if (RedGreen(mode)) return redGreen;
        return mode == ColorVision.Tritanopia ? tritan : normal;
    }

    public static Color Ore(ResourceType type, Color color)
    {
        ColorVision mode = Mode;
        var table = RedGreen(mode) ? RedGreenOres : mode == ColorVision.Tritanopia ? TritanOres : null;
        return table != null && table.TryGetValue(type, out Color replaced) ? replaced : color;
    }

    // Le tracé de route et les repères sur la carte ; l'alpha donné est gardé.
    public static Color Accent(Color color)
    {
        ColorVision mode = Mode;
        if (RedGreen(mode)) return new Color(0.35f, 0.65f, 1f, color.a);
        if (mode == ColorVision.Tritanopia) return new Color(1f, 0.35f, 0.65f, color.a);
        return color;
    }

    // Okabe-Ito hues stay apart for red/green confusions; coal and silver keep their shades.
    private static readonly Dictionary<ResourceType, Color> RedGreenOres = new Dictionary<ResourceType, Color>
    {
        { ResourceType.Copper, new Color(0.84f, 0.37f, 0.00f) },
        { ResourceType.Iron, new Color(0.90f, 0.62f, 0.00f) },
        { ResourceType.Gold, new Color(0.94f, 0.89f, 0.26f) },
        { ResourceType.Diamond, new Color(0.34f, 0.71f, 0.91f) },
        { ResourceType.Amethyst, new Color(0.00f, 0.45f, 0.70f) },
        { ResourceType.Pink_Diamond, new Color(0.80f, 0.47f, 0.65f) },
        { ResourceType.Ruby, new Color(0.00f, 0.62f, 0.45f) },
    };

    // Tritanopia confuses blue/green and yellow/violet: red/cyan and lightness instead.
    private static readonly Dictionary<ResourceType, Color> TritanOres = new Dictionary<ResourceType, Color>
    {
        { ResourceType.Iron, new Color(0.70f, 0.25f, 0.05f) },
        { ResourceType.Gold, new Color(1.00f, 0.45f, 0.45f) },
        { ResourceType.Diamond, new Color(0.00f, 0.85f, 0.85f) },
        { ResourceType.Amethyst, new Color(0.45f, 0.00f, 0.25f) },
        { ResourceType.Pink_Diamond, new Color(1.00f, 0.70f, 0.85f) },
        { ResourceType.Ruby, new Color(0.90f, 0.00f, 0.10f) },
    };
}
