/*
 * Tracks the configuration of every loaded plugin and records changes to it on the active attempt.
 * Snapshot reads each plugin's version and serialized settings into a list that is stored as
 * attempt.modsCurrent. HookAll subscribes to each plugin's config file once. A single setting
 * change is compared against modsCurrent and then written into it, while a full reload or a new
 * session takes a fresh snapshot and diffs it against modsCurrent. Every difference goes through
 * Record, which appends a ConfigChange stamped with attempt.time.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using SCTCommon;

namespace SCTSpeedrun;

// Les réglages des autres plugins : on photographie leur configuration et on
// s'abonne à SettingChanged / ConfigReloaded pour noter chaque changement qui
// survient pendant une tentative.
internal static class ConfigWatcher
{
    /// <summary>
    /// Measured in the same units as attempt.time; for example, a change at 11.5 merges into one
    /// recorded at 10.0, because the gap is 1.5, which is within 2.
    /// </summary>
    private const float MergeWindow = 2f;

    public static List<ModSnapshot> Snapshot()
    {
        List<ModSnapshot> mods = new List<ModSnapshot>();
        foreach (PluginInfo plugin in Plugins())
        {
            ModSnapshot mod = new ModSnapshot
            {
                guid = plugin.Metadata.GUID,
                name = plugin.Metadata.Name,
                version = plugin.Metadata.Version.ToString()
            };

            // Plugins whose instance is not a BasePlugin still get an entry, with a name and
            // version but no settings.
            BasePlugin basePlugin = plugin.Instance as BasePlugin;
            if (basePlugin != null)
            {
                foreach (var entry in basePlugin.Config)
                {
                    mod.config.Add(new ConfigValue
                    {
                        setting = Setting(entry.Key),
                        value = entry.Value.GetSerializedValue()
                    });
                }
            }

            mods.Add(mod);
        }
        return mods;
    }

    // Fichiers de configuration déjà suivis, avec le plugin auquel ils appartiennent.
    private static readonly Dictionary<ConfigFile, PluginInfo> Hooked = new Dictionary<ConfigFile, PluginInfo>();

    public static void HookAll()
    {
        foreach (PluginInfo plugin in Plugins())
        {
            BasePlugin basePlugin = plugin.Instance as BasePlugin;
            // The Hooked check keeps repeated calls from subscribing the same file twice, which
            // would record each change twice.
            if (basePlugin == null || Hooked.ContainsKey(basePlugin.Config)) continue;
            Hooked[basePlugin.Config] = plugin;
            basePlugin.Config.SettingChanged += OnSettingChanged;
            basePlugin.Config.ConfigReloaded += OnConfigReloaded;
        }
    }

    private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        Attempt attempt = Tracker.Active;
        ConfigFile file = sender as ConfigFile;
        PluginInfo plugin;
        // Changes made while no attempt is active, or coming from a file that was never hooked,
        // are ignored.
        if (attempt == null || file == null || !Hooked.TryGetValue(file, out plugin)) return;

        string setting = Setting(e.ChangedSetting.Definition);
        string newValue = e.ChangedSetting.GetSerializedValue();
        string oldValue = FindValue(attempt.modsCurrent, plugin.Metadata.GUID, setting)?.value;
        // A setting missing from the snapshot gives a null oldValue, so it always counts as a
        // change and is recorded with an empty old value.
        if (oldValue == newValue) return;

        // Un même réglage modifié plusieurs fois de suite dans la fenêtre de
        // regroupement ne met à jour que l'entrée précédente.
        ConfigChange last = attempt.configChanges.LastOrDefault();
        // When merging, the entry keeps its first oldValue and its time moves forward, so the
        // window slides: edits at 10.0, 11.5 and 13.0 produce a single entry.
        if (last != null && last.kind == "En jeu" && last.guid == plugin.Metadata.GUID
            && last.setting == setting && attempt.time - last.time <= MergeWindow)
        {
            last.newValue = newValue;
            last.time = attempt.time;
        }
        else
        {
            Record(attempt, "En jeu", plugin.Metadata.GUID, setting, oldValue, newValue);
        }
        // Writing the new value into modsCurrent makes it the baseline for the next event and for
        // later diffs.
        SetValue(attempt.modsCurrent, plugin.Metadata.GUID, setting, newValue);
    }

    private static void OnConfigReloaded(object sender, EventArgs e)
    {
        Attempt attempt = Tracker.Active;
        if (attempt == null) return;

        List<ModSnapshot> after = Snapshot();
        Diff(attempt, attempt.modsCurrent, after, "Rechargement");
        attempt.modsCurrent = after;
    }

    public static void CompareWithLastSession(Attempt attempt)
    {
        List<ModSnapshot> now = Snapshot();
        // An empty modsCurrent means there is no earlier snapshot, so the first session only
        // stores the baseline.
        if (attempt.modsCurrent.Count > 0)
        {
            Diff(attempt, attempt.modsCurrent, now, "Entre deux sessions");
        }
        attempt.modsCurrent = now;
    }

    private static void Diff(Attempt attempt, List<ModSnapshot> before, List<ModSnapshot> after, string kind)
    {
        foreach (ModSnapshot mod in after)
        {
            ModSnapshot old = before.FirstOrDefault(m => m.guid == mod.guid);
            if (old == null)
            {
                // A newly added mod gets one entry, and its individual settings are not listed.
                Record(attempt, "Mod ajouté", mod.guid, "", "", mod.version);
                continue;
            }
            if (old.version != mod.version) Record(attempt, kind, mod.guid, "(version)", old.version, mod.version);

            // Only settings present in the new snapshot are compared, so a setting that exists
            // only in before produces no entry.
            foreach (ConfigValue value in mod.config)
            {
                string oldValue = old.config.FirstOrDefault(c => c.setting == value.setting)?.value;
                if (oldValue != value.value) Record(attempt, kind, mod.guid, value.setting, oldValue, value.value);
            }
        }
        foreach (ModSnapshot mod in before)
        {
            if (after.All(m => m.guid != mod.guid)) Record(attempt, "Mod retiré", mod.guid, "", mod.version, "");
        }
    }

    private static void Record(Attempt attempt, string kind, string guid, string setting, string oldValue, string newValue)
    {
        attempt.configChanges.Add(new ConfigChange
        {
            time = attempt.time,
            kind = kind,
            guid = guid,
            setting = setting,
            oldValue = oldValue ?? "",
            newValue = newValue ?? ""
        });
        Plugin.Logger.LogInfo($"Config {kind} : {guid} {setting} {oldValue} -> {newValue}");
    }

    private static ConfigValue FindValue(List<ModSnapshot> mods, string guid, string setting)
    {
        ModSnapshot mod = mods.FirstOrDefault(m => m.guid == guid);
        return mod == null ? null : mod.config.FirstOrDefault(c => c.setting == setting);
    }

    private static void SetValue(List<ModSnapshot> mods, string guid, string setting, string value)
    {
        ModSnapshot mod = mods.FirstOrDefault(m => m.guid == guid);
        if (mod == null) return;
        ConfigValue existing = mod.config.FirstOrDefault(c => c.setting == setting);
        if (existing == null) mod.config.Add(new ConfigValue { setting = setting, value = value });
        else existing.value = value;
    }

    private static string Setting(ConfigDefinition definition)
    {
        return definition.Section + "." + definition.Key;
    }

    private static IEnumerable<PluginInfo> Plugins()
    {
        // Sorting by GUID keeps the order of snapshots stable from one call to the next.
        return Il2CppUtil.Plugins().OrderBy(p => p.Metadata.GUID);
    }
}
