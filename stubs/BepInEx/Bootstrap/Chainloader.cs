// Stand-in for the BepInEx plugin loader: the chainloader. Initialize sets the game folder's paths and makes the
// folders; LoadPlugins loads every plugin assembly under BepInEx/plugins; LoadPlugin puts one plugin on its own
// GameObject (its Awake runs then); Unload destroys it (its OnDestroy runs). PluginInfos lists what is loaded.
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
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The loader's start: plugins still loaded are unloaded, the paths point into gameFolder, the folders
        // exist and LogOutput.log starts empty.
        public static void Initialize(string gameFolder)
        {
            foreach (string guid in PluginInfos.Keys.ToList()) Unload(guid);
            PluginInfos.Clear();
            Paths.SetGameRoot(gameFolder);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
            Log.LogMessage("Chainloader ready in " + Paths.GameRootPath);
        }

        // Every .dll under the plugin folder, at any depth: an assembly already loaded under the same name is
        // used as it is; each BaseUnityPlugin type with [BepInPlugin] in it is loaded.
        public static void LoadPlugins()
        {
            if (!Directory.Exists(Paths.PluginPath)) return;
            var files = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal);
            foreach (string path in files)
            {
                Assembly assembly;
                try
                {
                    var name = AssemblyName.GetAssemblyName(path);
                    assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
                    if (assembly == null)
                    {
                        try { assembly = Assembly.Load(name); }
                        catch (Exception) { assembly = Assembly.LoadFrom(path); }
                    }
                }
                catch (Exception e)
                {
                    Log.LogWarning($"Skipping {path}: {e.Message}");
                    continue;
                }
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                             && t.IsDefined(typeof(BepInPlugin), false)))
                {
                    try { LoadPlugin(type); }
                    catch (Exception e) { Log.LogError($"Error loading {type.FullName}: {e}"); }
                }
            }
        }

        // A new GameObject named after the plugin, with the plugin added to it. A GUID already loaded is
        // not loaded twice: the loaded instance is returned.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType))
                throw new ArgumentException(pluginType + " is not a BepInEx plugin (a BaseUnityPlugin with [BepInPlugin])");
            if (PluginInfos.TryGetValue(metadata.GUID, out var loaded) && loaded.Instance != null)
            {
                Log.LogWarning($"Skipping [{loaded}]: a plugin with GUID {metadata.GUID} is already loaded");
                return loaded.Instance;
            }
            var info = new PluginInfo { Metadata = metadata, Location = pluginType.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            Log.LogInfo($"Loading [{info}]");
            // BaseUnityPlugin's constructor takes this PluginInfo and sets its Instance, before Awake.
            var holder = new GameObject(metadata.Name);
            info.Instance = (BaseUnityPlugin)holder.AddComponent(pluginType);
            return info.Instance;
        }

        // Destroys the plugin's GameObject at once (its OnDestroy runs) and forgets its PluginInfo.
        public static void Unload(string guid)
        {
            if (guid == null || !PluginInfos.TryGetValue(guid, out var info)) return;
            try
            {
                if (info.Instance != null) UnityEngine.Object.DestroyImmediate(info.Instance.gameObject);
            }
            finally
            {
                PluginInfos.Remove(guid);
            }
        }
    }
}
