// Stand-in for the BepInEx plugin loader's loading step (BepInEx.Bootstrap): it finds the plugin
// classes of an assembly, checks their hard dependencies against the plugins already loaded, and
// puts each one on a new game object, which runs its Awake.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>Loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads every [BepInPlugin] class of <paramref name="assembly"/> (the host's step 2): plugins
        /// of the same assembly are ordered so that a dependency comes first; a plugin whose hard
        /// dependency is not loaded is skipped with an error; each other plugin is registered in
        /// <see cref="PluginInfos"/> and added to a new GameObject (its Awake runs there).
        /// Returns the plugins loaded by this call.
        /// </summary>
        public static List<PluginInfo> LoadPlugins(Assembly assembly) => LoadPlugins(new[] { assembly });

        /// <summary>Same as <see cref="LoadPlugins(Assembly)"/> over several assemblies at once, ordered by dependency across them.</summary>
        public static List<PluginInfo> LoadPlugins(params Assembly[] assemblies)
        {
            var loaded = new List<PluginInfo>();
            var types = new List<Type>();
            foreach (var assembly in assemblies)
            {
                try { types.AddRange(assembly.GetTypes()); }
                catch (ReflectionTypeLoadException e) { types.AddRange(e.Types.Where(t => t != null)); }
            }

            var candidates = types
                .Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t))
                .Select(PluginInfo.For)
                .Where(i => i != null)
                .ToList();

            foreach (var info in Order(candidates))
            {
                string guid = info.Metadata.GUID;
                if (PluginInfos.ContainsKey(guid))
                {
                    Log.LogWarning($"Skipping [{info}]: a plugin with GUID {guid} is already loaded");
                    continue;
                }
                var missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID)
                    .ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }

                Log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try
                {
                    var host = new GameObject(info.Metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    info.Instance = (BaseUnityPlugin)host.AddComponent(info.PluginType);
                    loaded.Add(info);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{info}]: {(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)}");
                }
            }
            return loaded;
        }

        // Dependencies among the plugins being loaded come first; the rest keep their type order.
        private static IEnumerable<PluginInfo> Order(List<PluginInfo> plugins)
        {
            var byGuid = plugins.GroupBy(p => p.Metadata.GUID).ToDictionary(g => g.Key, g => g.First());
            var done = new HashSet<PluginInfo>();
            var result = new List<PluginInfo>();
            void Visit(PluginInfo p, HashSet<PluginInfo> path)
            {
                if (done.Contains(p) || !path.Add(p)) return;
                foreach (var d in p.Dependencies)
                    if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep, path);
                path.Remove(p);
                if (done.Add(p)) result.Add(p);
            }
            foreach (var p in plugins) Visit(p, new HashSet<PluginInfo>());
            return result;
        }
    }
}
