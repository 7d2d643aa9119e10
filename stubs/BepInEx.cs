// Stand-in for the BepInEx mod loader, not the real thing: the plugin attributes, the plugin base
// class with its logger and config file, config entries kept as editable text, and the key shortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        // Reads the file's "[Section]" and "Key = Value" lines; lines starting with # are comments.
        public ConfigFile(string path)
        {
            _path = Path.GetFullPath(path);
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase found = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (found != null) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_fileValues.TryGetValue((section, key), out string text)) entry.SetText(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only the entries bound so far, so a file line that no Bind call asked for is lost
        /// on the next save. Real BepInEx keeps such orphaned entries.
        /// </summary>
        internal void Save()
        {
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (ConfigEntryBase e in group)
                {
                    lines.Add("## " + e.Description);
                    lines.Add($"{e.Key} = {e.GetText()}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        internal abstract string GetText();
        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
        {
            _file = file; Section = section; Key = key; _value = value; Description = description;
        }

        // Setting the value saves the file.
        public T Value
        {
            get => _value;
            set { _value = value; _file.Save(); }
        }

        /// <summary>
        /// A bool is written as True or False here, whereas real BepInEx writes lowercase true and
        /// false.
        /// </summary>
        internal override string GetText() => Convert.ToString(_value, CultureInfo.InvariantCulture);

        internal override void SetText(string text)
        {
            // Text that does not parse throws here, whereas real BepInEx logs a warning and keeps
            // the default. A shortcut is read as a single key name, without the modifiers the real
            // one accepts.
            _value = typeof(T) == typeof(KeyboardShortcut)
                ? (T)(object)new KeyboardShortcut(Enum.Parse<KeyCode>(text, true))
                : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        /// <summary>
        /// Ignores modifier keys, which the real IsDown also requires to be held.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
