// Stand-in for the BepInEx loader: the plug-in attribute and base class, the game folder's paths,
// and the chainloader that loads plug-ins (a kept GameObject gets each plug-in's component).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>The game folder; the host's part sets it.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();

        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plug-in by GUID. The host's part may list other plug-ins' GUIDs.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every plug-in class of the assembly onto one kept GameObject.</summary>
        public static void LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var type in assembly.GetTypes())
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    continue;
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
