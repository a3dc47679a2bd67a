using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace SCTSpeedrun;

/// <summary>
/// FurnaceLess: no furnace is given. The assist mod alone may still give one (and NoBuildGivePatch
/// lets it give builds under No Build), which CalledFromAssistMod tells from the call stack.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.GiveBuild))]
internal static class FurnaceGivePatch
{
    internal static bool Refused(BuildType buildType) =>
        buildType == BuildType.Furnace && Tracker.Data != null && Tracker.SaveMode == GameMode.FurnaceLess
        && !CalledFromAssistMod();

    private static bool Prefix(BuildType buildType) =>
        SCTCommon.Safe.Prefix("Sans four (don)", () => !Refused(buildType));

    /// <summary>True when a method of the assist mod's assembly is on the current call stack.</summary>
    internal static bool CalledFromAssistMod()
    {
        var info = SCTCommon.Il2CppUtil.Plugins().FirstOrDefault(p => p.Metadata?.GUID == Tracker.AssistModGuid);
        Assembly assembly = info?.Instance?.GetType().Assembly;
        if (assembly == null) return false;
        foreach (var frame in new StackTrace().GetFrames())
        {
            // Harmony's patched replacements are dynamic methods with no declaring type: skipped.
            var type = frame?.GetMethod()?.DeclaringType;
            if (type != null && type.Assembly == assembly) return true;
        }
        return false;
    }
}

/// <summary>FurnaceLess: the furnace is not offered for crafting either.</summary>
[HarmonyPatch(typeof(UpgradeManager), nameof(UpgradeManager.IsBuildAvailable))]
internal static class FurnaceCraftPatch
{
    private static void Postfix(BuildType buildType, ref bool __result)
    {
        if (!__result) return;
        bool refused = false;
        SCTCommon.Safe.Run("Sans four (fabrication)", () => refused = FurnaceGivePatch.Refused(buildType));
        if (refused) __result = false;
    }
}
