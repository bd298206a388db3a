/*
 * Stand-in for the BepInEx 5 loader's API, which can't be had here: the plug-in attribute, the
 * plug-in base class with its logger, config file and info, and a config file kept as plain text
 * in config/<GUID>.cfg under the working folder ([Section], "## description", "Key = value"). It is
 * read when the plug-in is created and written whenever a setting is bound or changed.
 */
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo { public string Location { get; internal set; } }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            // BepInEx places this file in its own config folder, not in a config folder under the
            // working folder.
            Config = new ConfigFile(Path.Combine("config", meta.GUID + ".cfg"));
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string m_name;
        public ManualLogSource(string sourceName) { m_name = sourceName; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + m_name + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + m_name + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract string GetSerializedValue();
        /// <summary>Sets the value from text, as a settings panel does; a text that doesn't parse throws.</summary>
        public abstract void SetSerializedValue(string value);
        internal abstract void Read(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(T value) { m_value = value; }

        public T Value
        {
            get => m_value;
            set
            {
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed(this);
            }
        }

        public override string GetSerializedValue() =>
            m_value is bool b ? (b ? "true" : "false") : Convert.ToString(m_value, CultureInfo.InvariantCulture);
        /// <summary>
        /// Text that fails to parse throws here. BepInEx catches the failure, logs a warning and
        /// keeps the current value.
        /// </summary>
        public override void SetSerializedValue(string value) => Value = Parse(value);
        internal override void Read(string value) => m_value = Parse(value);
        static T Parse(string value) => (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        readonly string m_path;
        readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) m_read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
            }
        }

        /// <summary>The value in the file wins over the default; one that doesn't parse keeps the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding a section and key that are already bound adds a second entry here, and the
            // indexer then finds the first one. BepInEx returns the entry already bound.
            var e = new ConfigEntry<T>(defaultValue) { ConfigFile = this, Section = section, Key = key, Description = description };
            if (m_read.TryGetValue(section + "." + key, out string text))
                try { e.Read(text); }
                catch (FormatException) { Console.WriteLine("[Warning:BepInEx] " + m_path + ": " + key + " = " + text.Trim() + " is not a " + typeof(T).Name + "; default kept"); }
            m_entries.Add(e);
            Save();
            return e;
        }

        /// <summary>
        /// A section and key that were never bound give null here, while BepInEx's indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => m_entries.Find(e => e.Section == section && e.Key == key);

        internal void Changed(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (string section in m_entries.Select(e => e.Section).Distinct())
            {
                lines.Add("[" + section + "]");
                foreach (ConfigEntryBase e in m_entries.Where(e => e.Section == section))
                    lines.AddRange(new[] { "", "## " + e.Description, e.Key + " = " + e.GetSerializedValue() });
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            File.WriteAllLines(m_path, lines);
        }
    }
}
