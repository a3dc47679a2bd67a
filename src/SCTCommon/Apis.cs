using System;
using System.IO;
using UnityEngine;

namespace SCTCommon;

// Les autres plug-ins SCT publient leurs points d'entrée dans les données de
// l'AppDomain (un délégué par case). Absent = le jeu seul.

// SCT Sans fin : le palier vu par le jeu peut dépasser celui de la démo.
internal static class EndlessApi
{
    public static int EffectiveTier(int tier) =>
        AppDomain.CurrentDomain.GetData("sct.endless.tier") is Func<int, int> effective ? effective(tier) : tier;
}

// SCT Difficulté.
internal static class DifficultyApi
{
    public static bool Installed => AppDomain.CurrentDomain.GetData("sct.difficulty.name") is Func<string>;

    public static string Name =>
        (AppDomain.CurrentDomain.GetData("sct.difficulty.name") as Func<string>)?.Invoke() ?? "Normal";

    public static string[] Levels =>
        (AppDomain.CurrentDomain.GetData("sct.difficulty.levels") as Func<string[]>)?.Invoke() ?? new[] { "Normal" };

    public static void Set(string level) =>
        (AppDomain.CurrentDomain.GetData("sct.difficulty.set") as Action<string>)?.Invoke(level);
}

// SCT Emplacements : chaque emplacement a son dossier ; nos fichiers vont à
// côté de sa sauvegarde, préfixés « sct_ ».
internal static class SaveSlotApi
{
    public static string PathOf(string name)
    {
        string dir = (AppDomain.CurrentDomain.GetData("sct.saveslots.dir") as Func<string>)?.Invoke();
        if (string.IsNullOrEmpty(dir)) dir = Application.persistentDataPath;
        return Path.Combine(dir, "sct_" + name);
    }

    // Change à chaque chargement d'un autre emplacement ; 0 sans le plug-in.
    public static int Version =>
        AppDomain.CurrentDomain.GetData("sct.saveslots.version") is Func<int> version ? version() : 0;
}

// Partie « vanilla » : les autres plug-ins SCT lisent cette case et se retirent.
internal static class Vanilla
{
    public static void Set(bool active) => AppDomain.CurrentDomain.SetData("sct.vanilla", active);

    public static bool Active => AppDomain.CurrentDomain.GetData("sct.vanilla") is bool active && active;
}
