// Stand-in for the BepInEx loader's configuration: a config file of [Section]s with "# description"
// lines and "Key = Value" entries (invariant culture), bound entries and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> m_FileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_Entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
                return;
            string section = "";
            foreach (var rawLine in File.ReadAllLines(configPath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    m_FileValues[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>The value comes from the file when it has the key, else the default; the file is then written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key again adds a second entry here, while BepInEx
            // returns the entry it already bound.
            var entry = new ConfigEntry<T>(section, key, description, defaultValue);
            if (m_FileValues.TryGetValue((section, key), out var text))
                entry.SetSerializedValue(text);
            m_Entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            var lines = m_Entries.Select(e => (e.Section, e.Key, e.Description, Value: e.GetSerializedValue()))
                .Concat(m_FileValues.Where(v => !m_Entries.Any(e => e.Section == v.Key.Item1 && e.Key == v.Key.Item2))
                    .Select(v => (Section: v.Key.Item1, Key: v.Key.Item2, Description: (string)null, v.Value)));
            var text = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var entry in section)
                {
                    if (entry.Description != null)
                        text.Append("# ").Append(entry.Description.Replace("\n", "\n# ")).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string text);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, string description, T defaultValue) : base(section, key, description)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value here neither saves the file nor raises SettingChanged, unlike BepInEx's
        /// ConfigEntry.
        /// </summary>
        public T Value { get; set; }

        internal override string GetSerializedValue() => Value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Value?.ToString() ?? ""
        };

        internal override void SetSerializedValue(string text)
        {
            object value = typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                : typeof(T) == typeof(string) ? text
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            Value = (T)value;
        }
    }

    /// <summary>
    /// This is a class here, so an unset shortcut is null, while in BepInEx KeyboardShortcut is a
    /// struct.
    /// </summary>
    public class KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        /// <summary>True while the main key and every modifier are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
