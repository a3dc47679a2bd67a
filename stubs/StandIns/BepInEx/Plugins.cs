// Stand-in for BepInEx's IL2CPP plug-in loading (BepInPlugin, PluginInfo, Paths, BasePlugin,
// IL2CPPChainloader): finds the [BepInPlugin] classes in the DLLs of a folder, creates them with
// their log and config, and calls Load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public object Instance { get; set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>
        /// The root defaults to the process's working directory here; in BepInEx it is the folder
        /// of the game executable.
        /// </summary>
        static Paths() => SetGameRoot(Environment.CurrentDirectory);

        public static void SetGameRoot(string path) => GameRootPath = Path.GetFullPath(path);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }

        // As in BepInEx, the log and the config exist from construction, named after the plug-in.
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null) return;
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public abstract void Load();

        /// <summary>
        /// Each call makes its own hidden GameObject, and the type is not registered with IL2CPP
        /// first, unlike BepInEx.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            var go = new GameObject(typeof(T).Name) { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; set; } = new IL2CPPChainloader();
        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();

        private static bool _resolving;

        public void LoadPlugins(string pluginsDir)
        {
            HookResolve();
            if (!Directory.Exists(pluginsDir)) return;
            // Plug-ins load in ordinal path order, then in each DLL's type order;
            // [BepInDependency] and [BepInIncompatibility] are not read, unlike BepInEx, which
            // orders and filters plug-ins by them.
            foreach (string path in Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = LoadTypes(path); }
                catch (Exception e) when (e is BadImageFormatException or FileLoadException or FileNotFoundException)
                {
                    Console.Out.WriteLine($"[Warning:BepInEx] {Path.GetFileName(path)} skipped: {e.Message}");
                    continue;
                }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !type.IsSubclassOf(typeof(BasePlugin)) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                    BasePlugin plugin;
                    try { plugin = (BasePlugin)Activator.CreateInstance(type, true); }
                    catch (Exception e)
                    {
                        Console.Out.WriteLine($"[Error  :BepInEx] Could not create {type.FullName}: {(e as TargetInvocationException)?.InnerException ?? e}");
                        continue;
                    }
                    Add(plugin, path);
                }
            }
        }

        public PluginInfo Add(BasePlugin plugin) => Add(plugin, plugin.GetType().Assembly.Location);

        private PluginInfo Add(BasePlugin plugin, string location)
        {
            var metadata = plugin.GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException($"{plugin.GetType().FullName} has no [BepInPlugin]");
            // The first plug-in with a GUID wins here; BepInEx keeps the highest version among
            // duplicates.
            if (Plugins.ContainsKey(metadata.GUID))
            {
                Console.Out.WriteLine($"[Warning:BepInEx] {metadata.GUID} is already loaded, skipping {location}");
                return null;
            }
            plugin.Log ??= new ManualLogSource(metadata.Name);
            plugin.Config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            var info = new PluginInfo { Metadata = metadata, Instance = plugin };
            Plugins[metadata.GUID] = info;
            Console.Out.WriteLine($"[Info   :BepInEx] Loading [{metadata.Name} {metadata.Version}]");
            try { plugin.Load(); }
            catch (Exception e)
            {
                Plugins.Remove(metadata.GUID);
                Console.Out.WriteLine($"[Error  :BepInEx] Error loading [{metadata.Name}]: {e}");
                return null;
            }
            return info;
        }

        // An assembly already in the process is reused rather than loaded a second time.
        private static Type[] LoadTypes(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            Assembly assembly = Loaded(name) ?? Assembly.LoadFrom(path);
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }

        private static Assembly Loaded(string simpleName) =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == simpleName);

        // A plug-in references StandIns and Harmony by name: hand it the copies this process already
        // runs (one set of Unity statics), else the DLL beside the plug-in.
        private static void HookResolve()
        {
            if (_resolving) return;
            _resolving = true;
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                string name = new AssemblyName(args.Name).Name;
                Assembly loaded = Loaded(name);
                if (loaded != null) return loaded;
                string dir = Path.GetDirectoryName(args.RequestingAssembly?.Location ?? "");
                string beside = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, name + ".dll");
                return beside != null && File.Exists(beside) ? Assembly.LoadFrom(beside) : null;
            };
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    // The plug-in imports this namespace; nothing in it is called.
    public static class Placeholder { }
}
