// A small working replacement of the BepInEx 5 mod loader's API, written for this project from the
// plugin's calls: the plugin attribute, the plugin base class with its logger and config file,
// config entries read from and written to that file, and the config folder. Not BepInEx itself.
using System;
using System.Collections.Generic;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder, BepInEx/config under the working folder, made when needed.</summary>
        public static string ConfigPath
        {
            get { return Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config")).FullName; }
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>A config file of [Section] headers and "Key = value" lines, each under its "## description".</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<(string section, string key, string description, object value)> _entries =
            new List<(string, string, string, object)>();

        // What the file held when it was opened, by "section/key".
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) _saved[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            string found;
            if (_saved.TryGetValue(section + "/" + key, out found))
            {
                try { value = (T)Convert.ChangeType(found, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { /* an unreadable value keeps the default */ }
            }
            _entries.Add((section, key, description, value));
            Save();
            return new ConfigEntry<T> { Value = value };
        }

        private void Save()
        {
            var text = new System.Text.StringBuilder();
            string current = null;
            foreach (var e in _entries)
            {
                if (e.section != current) text.Append("[" + e.section + "]\n\n");
                current = e.section;
                string value = e.value is bool b ? (b ? "true" : "false")
                             : Convert.ToString(e.value, System.Globalization.CultureInfo.InvariantCulture);
                text.Append("## " + e.description + "\n" + e.key + " = " + value + "\n\n");
            }
            File.WriteAllText(_path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each line with its level and source, as the loader's console does.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogMessage(object data) { Log("Message", data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}
