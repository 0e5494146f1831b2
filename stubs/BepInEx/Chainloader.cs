// Stand-in for the BepInEx mod loader's chainloader: finds the plug-ins under BepInEx/plugins, orders them by their dependencies and starts each on its own game object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        static readonly List<GameObject> objects = new List<GameObject>();

        // Every plug-in started, by GUID; each is recorded before its Awake runs.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The host's start: call after Paths.SetRoot.
        public static void Start()
        {
            var found = new Dictionary<string, (Type Type, PluginInfo Info)>();
            Directory.CreateDirectory(Paths.PluginPath);
            // Each start begins a new log.
            File.Delete(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            foreach (string file in Directory.EnumerateFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                foreach (Type type in PluginTypes(file))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (found.ContainsKey(metadata.GUID) || PluginInfos.ContainsKey(metadata.GUID)) { log.LogWarning($"Skipping {type.FullName}: {metadata.GUID} is already loaded"); continue; }
                    found[metadata.GUID] = (type, new PluginInfo { Metadata = metadata });
                }

            // Depth-first over the GUIDs in order: every dependency present starts first (the plug-ins here have only soft ones).
            var seen = new HashSet<string>();
            var order = new List<string>();
            void Visit(string guid)
            {
                if (!seen.Add(guid)) return;
                foreach (BepInDependency dep in found[guid].Type.GetCustomAttributes<BepInDependency>())
                    if (found.ContainsKey(dep.DependencyGUID)) Visit(dep.DependencyGUID);
                order.Add(guid);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            log.LogInfo($"{order.Count} plugins to load");
            foreach (string guid in order)
            {
                (Type type, PluginInfo info) = found[guid];
                PluginInfos[guid] = info;
                var go = new GameObject(info.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                objects.Add(go);
                try
                {
                    log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                    info.Instance = (BaseUnityPlugin)go.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    log.LogError($"Error loading [{info.Metadata.Name}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                }
            }
            log.LogInfo("Chainloader startup complete");
        }

        // Destroys the plug-in objects and forgets the plug-ins (for tests that start again).
        public static void Stop()
        {
            foreach (GameObject go in objects) UnityEngine.Object.DestroyImmediate(go);
            objects.Clear();
            PluginInfos.Clear();
        }

        static IEnumerable<Type> PluginTypes(string file)
        {
            Type[] types;
            try
            {
                AssemblyName name = AssemblyName.GetAssemblyName(file);
                // An assembly the process already holds (the host may reference it) is used as it is.
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), name) && a.GetName().Name == name.Name)
                    ?? Assembly.LoadFrom(file);
                types = assembly.GetTypes();
            }
            catch (BadImageFormatException) { return new Type[0]; }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            catch (Exception e) when (e is IOException || e is FileLoadException) { log.LogWarning($"Skipping {file}: {e.Message}"); return new Type[0]; }
            return types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        }
    }
}
