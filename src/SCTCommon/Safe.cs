using System;
using BepInEx.Logging;

namespace SCTCommon;

// Les patchs et les rappels passent par ici : une erreur est notée dans le
// journal et n'arrête ni le jeu ni les autres mods.
internal static class Safe
{
    private static ManualLogSource _log;

    public static void Run(string what, Action action)
    {
        try { action(); }
        catch (Exception ex) { Report(what, ex); }
    }

    // Préfixe Harmony : true laisse la méthode du jeu s'exécuter, ce qui reste
    // le cas si notre code échoue.
    public static bool Prefix(string what, Func<bool> func)
    {
        try { return func(); }
        catch (Exception ex) { Report(what, ex); return true; }
    }

    private static void Report(string what, Exception ex)
    {
        _log ??= Logger.CreateLogSource("SCTCommon");
        _log.LogError($"{what} : {ex}");
    }
}
