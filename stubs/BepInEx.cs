// Stand-in for BepInEx, the mod loader, not BepInEx itself: a plug-in's attribute, its config file
// and log, and the loading that puts each plug-in class on a GameObject of its own.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder, unless the host points it elsewhere.</summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>What BepInEx does at the game's start: each plug-in class of an assembly on its own GameObject.</summary>
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes())
            {
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin)))
                {
                    plugins.Add((BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type));
                }
            }
            return plugins;
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads `Key = Value` lines under `[Section]` when the file exists; the same key binds the same entry.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) { return; }
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); }
                else if (!line.StartsWith("#") && eq > 0) { _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim(); }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = section + "." + key;
            if (_entries.TryGetValue(id, out var known)) { return (ConfigEntry<T>)known; }
            var entry = new ConfigEntry<T> { Value = defaultValue };
            try
            {
                if (_read.TryGetValue(id, out var text))
                {
                    entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { /* An unreadable value keeps the default, as BepInEx does. */ }
            _entries[id] = entry;
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    /// <summary>Writes each line to the console, as BepInEx's console does.</summary>
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) => _name = name;

        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level + ": " + _name + "] " + data);
    }
}
