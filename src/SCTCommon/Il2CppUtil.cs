using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SCTCommon;

internal static class Il2CppUtil
{
    // A copy: the caller may still walk it while another plug-in loads.
    public static IEnumerable<PluginInfo> Plugins()
    {
        var loader = IL2CPPChainloader.Instance;
        if (loader == null || loader.Plugins == null) return Array.Empty<PluginInfo>();
        return loader.Plugins.Values.ToArray();
    }

    // La foreuse est-elle celle du joueur ? Les wrappers IL2CPP changent d'une
    // lecture à l'autre, seul le pointeur natif identifie l'objet.
    public static bool IsPlayer(Driller driller)
    {
        if (driller == null) return false;
        Player player = Player.Instance;
        if (player == null) return false;
        var mine = driller.gameObject;
        var theirs = player.gameObject;
        return mine != null && theirs != null && mine.Pointer == theirs.Pointer;
    }
}

// La liste des améliorations du jeu (UpgradeManager.upgrades).
internal static class Il2CppUpgradeList
{
    public static int IndexOf(UpgradeType type)
    {
        UpgradeManager manager = UpgradeManager.Instance;
        if (manager == null || manager.upgrades == null) return -1;
        var upgrades = manager.upgrades;
        for (int i = 0; i < upgrades.Count; i++)
        {
            var data = upgrades[i];
            if (data != null && data.upgradeType == type) return i;
        }
        return -1;
    }

    // Le tableau du jeu lui-même, pas une copie : l'appelant le modifie sur place.
    public static Il2CppStructArray<int> CostsAt(int index)
    {
        UpgradeManager manager = UpgradeManager.Instance;
        if (manager == null || manager.upgrades == null || index < 0 || index >= manager.upgrades.Count) return null;
        return manager.upgrades[index]?.costs;
    }
}
