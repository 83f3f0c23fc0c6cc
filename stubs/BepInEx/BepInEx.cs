// Stand-in for the mod loader (BepInEx): the plug-in attribute and base class, the loader's
// folders, a config file that is read and written, and a console log. Not the loader itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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

    public static class Paths
    {
        // The loader's folder in the game's folder, which is the current directory.
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        /// <summary>
        /// Writes straight to standard output; the loader's log source instead raises a log event
        /// that its listeners, such as the console and the log file, pick up.
        /// </summary>
        void Write(string level, object data) => Console.Out.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? new KeyCode[0];

        // "J + LeftShift": the main key, then each modifier.
        public override string ToString() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            // Splits on '+' only and throws on an unknown key name; BepInEx's version also splits
            // on other separators, and on a bad name it logs the error and returns Empty instead
            // of throwing.
            KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
            return keys[0] == KeyCode.None ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object o) => o is KeyboardShortcut k && k.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Text { get; }
        internal abstract string DefaultText { get; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        internal T value;
        internal T defaultValue;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                file.Changed(this);
            }
        }

        internal override string Text => ConfigFile.ToText(value);
        internal override string DefaultText => ConfigFile.ToText(defaultValue);
        internal override Type SettingType => typeof(T);
    }

    // A file of [section] headers and "key = value" lines, with each setting's description,
    // type and default above it as comments. Read once when opened; written on every bind and
    // every change.
    public sealed class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // A setting bound again hands back its entry, as a settings manager finds it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase e in entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = description,
                value = defaultValue, defaultValue = defaultValue };
            // A value the file holds but cannot be read as the setting's type leaves the default.
            if (read.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.value = (T)FromText(text, typeof(T)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Changed(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
            sb.AppendLine($"## Plugin GUID: {owner.GUID}");
            // Only bound entries are written, so a value read from the file that no Bind has asked
            // for is dropped; BepInEx keeps such orphaned values and writes them back.
            foreach (IGrouping<string, ConfigEntryBase> group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key))
            {
                sb.AppendLine().AppendLine($"[{group.Key}]");
                foreach (ConfigEntryBase e in group)
                {
                    sb.AppendLine().AppendLine("## " + e.Description);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + e.DefaultText);
                    sb.AppendLine(e.Key + " = " + e.Text);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string ToText(object value) =>
            value is float f ? f.ToString(CultureInfo.InvariantCulture)
            : value is bool b ? (b ? "true" : "false")
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only float, bool, KeyCode and KeyboardShortcut are parsed; any other type is handed the
        /// raw text, while BepInEx converts a wider set of types such as integers and enums.
        /// </summary>
        static object FromText(string text, Type type) =>
            type == typeof(float) ? float.Parse(text, CultureInfo.InvariantCulture)
            : type == typeof(bool) ? bool.Parse(text)
            : type == typeof(KeyCode) ? Enum.Parse<KeyCode>(text)
            : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
            : (object)text;
    }
}
