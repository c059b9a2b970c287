// Stand-in for the BepInEx mod loader (not served here): the plug-in base class and its attributes.
// The loader's part is done by whoever adds the plug-in class to a GameObject (the example).
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder, as the loader lays it out beside the game.</summary>
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    /// <summary>
    /// Logger, Info and Config are made on first use from the class's BepInPlugin attribute.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource _logger;
        private PluginInfo _info;
        private ConfigFile _config;

        private BepInPlugin Meta => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));

        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Meta.Name);
        public PluginInfo Info => _info ??= new PluginInfo { Location = GetType().Assembly.Location };
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Meta.GUID + ".cfg"), Meta);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => Engine.Print($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
