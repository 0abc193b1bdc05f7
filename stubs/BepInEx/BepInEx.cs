// Stand-in for BepInEx (the plugin loader): a plugin's metadata and config file, loading a plugin as the
// loader does, and UnityInput reading the Unity stand-in's keys. Not the loader itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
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

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        // A run or a test points this at a folder of its own before loading plugins.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                           ?? throw new InvalidOperationException("Plugin type " + GetType() + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = metadata };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
    }

    public interface IInputSystem
    {
        IEnumerable<KeyCode> SupportedKeyCodes { get; }
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
        bool GetKeyUp(KeyCode key);
    }

    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new LegacyInputSystem();

        sealed class LegacyInputSystem : IInputSystem
        {
            readonly KeyCode[] _keys = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Distinct().ToArray();
            public IEnumerable<KeyCode> SupportedKeyCodes => _keys;
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
            public bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        // As the loader does: the plugin is a component of the manager object, so its Awake runs.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}
