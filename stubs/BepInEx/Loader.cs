// Stand-in for the mod loader: the plug-in attribute and base class, plug-in info, paths, a logger
// that prints, and a chainloader that loads plug-in dlls from a folder and creates their components.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Metadata == GetType().GetCustomAttribute<BepInPlugin>())
                ?? new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>(), Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line logged by any source; hosts print it, tests read it.</summary>
        public static event Action<string> Logged = line => System.Console.WriteLine(line);
        /// <summary>
        /// Every logged line is also kept in this static list, which BepInEx's ManualLogSource
        /// lacks; there, a message only goes out through its LogEvent.
        /// </summary>
        public static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Logged?.Invoke(line);
        }

        public static void ClearListeners() => Logged = null;
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every dll under the folder and adds each plug-in class it holds to the manager object.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(string pluginFolder)
        {
            Paths.PluginPath = pluginFolder;
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            // Plug-ins are created in file and type order, with no dependency sorting and no
            // handling of a failing assembly, unlike BepInEx's chainloader, which orders by
            // BepInDependency and logs and skips an assembly that fails to load.
            foreach (string dll in Directory.GetFiles(pluginFolder, "*.dll", SearchOption.AllDirectories))
            {
                Assembly assembly = Assembly.LoadFrom(dll);
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || PluginInfos.ContainsKey(metadata.GUID)) continue;
                    PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = dll };
                    loaded.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
                }
            }
            return loaded;
        }
    }
}

/// <summary>The loader's Harmony adds UnpatchSelf; plain Harmony has UnpatchAll(id).</summary>
public static class HarmonyExtensions
{
    public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
