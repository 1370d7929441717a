// Stand-in for BepInEx 6 (core and the Unity IL2CPP loader): the plugin attribute, paths,
// logging and the BasePlugin that a loader creates and calls Load() on.
using System;
using System.IO;
using System.Reflection;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config: where plugins keep their .cfg files. The loader sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        // Each line with its level and this source's name, on the console.
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private GameObject _manager;

        public ManualLogSource Log { get; }

        /// <summary>The plugin's settings: &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public abstract void Load();

        public virtual bool Unload() => false;

        /// <summary>Puts T on the loader's manager object, which the frame loop drives.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            _manager ??= new GameObject("BepInEx_Manager");
            return _manager.AddComponent<T>();
        }
    }
}
