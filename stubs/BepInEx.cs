// Plain stand-in of BepInEx 5 (plugin attribute, plugin base, config file, log source), written from
// this plugin's calls; it is not BepInEx. In the game, build against BepInEx's own assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here; BepInEx keeps it as the plugin's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // BepInEx keeps each plugin's settings in BepInEx/config/<GUID>.cfg under the game folder.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        public T Value { get; set; }
    }

    // Reads "key = value" under "[section]" lines; Bind writes every bound entry back with its description.
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _held = new Dictionary<string, string>();
        readonly List<(string section, string key, string description, string defaultValue, Func<object> value)> _bound =
            new List<(string, string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _held[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key a second time adds another entry here, while BepInEx
        /// returns the entry it has already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(_held.TryGetValue(section + "." + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
            _bound.Add((section, key, description, Text(defaultValue), () => entry.Value));
            var sb = new StringBuilder();
            foreach (var group in _bound.GroupBy(b => b.section))
            {
                sb.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var b in group)
                    sb.AppendLine("## " + b.description).AppendLine("# Default value: " + b.defaultValue)
                        .AppendLine(b.key + " = " + Text(b.value())).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
            return entry;
        }

        static string Text(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _name;
        public ManualLogSource(string sourceName) { _name = sourceName; }
        /// <summary>
        /// Each call writes straight to the console, while in BepInEx a log source hands its events
        /// to the registered log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _name + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _name + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + _name + "] " + data);
    }
}
