// Stand-in for BepInEx's Chainloader: sets up paths and logging, then loads the plugins of the given
// assemblies in dependency order onto one "BepInEx_Manager" GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Plugins come only from the assemblies given to Start, unlike BepInEx, which scans its
    /// plugins folder for plugin DLLs itself; a dependency counts as present by GUID alone, with no
    /// minimum version, incompatibility or process checks as BepInEx makes.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        private static ManualLogSource Log => Logging.Logger.InternalLogSource;
        private static bool _initialized;

        // Points Paths at the BepInEx folder and starts the console log, <BepInEx>/LogOutput.log and
        // the forwarding of the engine's own log messages.
        public static void Initialize(string bepInExRoot)
        {
            if (_initialized)
            {
                return;
            }
            _initialized = true;
            Paths.SetRoot(bepInExRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Logging.Logger.Listeners.Add(new ConsoleLogListener());
            Logging.Logger.Listeners.Add(new DiskLogListener("LogOutput.log"));
            Logging.Logger.Sources.Add(new UnityLogSource());
            Log.LogMessage("BepInEx root: " + Paths.BepInExRootPath);
        }

        // Finds every BaseUnityPlugin with [BepInPlugin] in the assemblies, orders them so that each
        // comes after its dependencies, skips those whose hard dependencies are missing, and adds the
        // rest to the manager object (which runs their Awake).
        public static void Start(params Assembly[] assemblies)
        {
            if (!_initialized)
            {
                Initialize(Paths.BepInExRootPath);
            }
            var found = new Dictionary<string, Type>();
            foreach (Type type in assemblies.SelectMany(LoadableTypes))
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    continue;
                }
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null)
                {
                    Log.LogWarning($"Skipping {type.FullName}: no BepInPlugin attribute");
                    continue;
                }
                if (found.ContainsKey(meta.GUID) || PluginInfos.ContainsKey(meta.GUID))
                {
                    Log.LogWarning($"Skipping {type.FullName}: a plugin with GUID {meta.GUID} is already loaded");
                    continue;
                }
                found[meta.GUID] = type;
            }
            Log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var state = new Dictionary<string, bool>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal))
            {
                Load(guid, found, state, new HashSet<string>());
            }
        }

        // Loads a plugin after its dependencies; returns whether it is loaded.
        private static bool Load(string guid, Dictionary<string, Type> found, Dictionary<string, bool> state, HashSet<string> visiting)
        {
            if (PluginInfos.TryGetValue(guid, out PluginInfo loaded))
            {
                return loaded.Instance != null;
            }
            if (state.TryGetValue(guid, out bool done))
            {
                return done;
            }
            if (!found.TryGetValue(guid, out Type type) || !visiting.Add(guid))
            {
                return false;
            }
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>())
            {
                bool present = Load(dep.DependencyGUID, found, state, visiting);
                if (!present && (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has a missing hard dependency: {dep.DependencyGUID}");
                    state[guid] = false;
                    return false;
                }
            }
            visiting.Remove(guid);

            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            var info = new PluginInfo();
            PluginInfos[guid] = info;
            try
            {
                ManagerObject.AddComponent(type);
            }
            catch (Exception e)
            {
                Log.LogError($"Error loading [{meta.Name} {meta.Version}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
            }
            bool ok = info.Instance != null;
            if (!ok)
            {
                PluginInfos.Remove(guid);
            }
            state[guid] = ok;
            return ok;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
