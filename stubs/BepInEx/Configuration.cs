// Stand-in for the mod loader's configuration: a text config file of [Section] and "Key = Value"
// lines that binds entries, clamps them to their acceptable range, saves and reloads; and
// KeyboardShortcut read from the input stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Any minimum and maximum are accepted here, whereas BepInEx's AcceptableValueRange throws
        /// when the minimum is not lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string Describe() => $"# Acceptable value range: From {Convert.ToString(MinValue, CultureInfo.InvariantCulture)} to {Convert.ToString(MaxValue, CultureInfo.InvariantCulture)}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags argument is dropped in this stub; BepInEx keeps it in the description's Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        internal ConfigEntry(ConfigFile file) { _file = file; }

        public T Value
        {
            get => _value;
            // Every assignment saves the file here, even one that leaves the value unchanged, and
            // there is no SettingChanged event; BepInEx returns early on an equal value and raises
            // SettingChanged before saving.
            set
            {
                object clamped = Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
                _value = (T)clamped;
                if (_file.SaveOnConfigSet) _file.Save();
            }
        }

        internal override object BoxedValue { get => _value; set => _value = (T)(Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value); }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub, whereas BepInEx
        /// hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = configDescription ?? new ConfigDescription(string.Empty), DefaultValue = defaultValue };
            entry.BoxedValue = _stored.TryGetValue((section, key), out string text) && TryParse(text, typeof(T), out object stored) ? stored : defaultValue;
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again; bound entries take its values.</summary>
        public void Reload()
        {
            _stored = new Dictionary<(string, string), string>();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (ConfigEntryBase entry in _entries)
            {
                if (_stored.TryGetValue((entry.Section, entry.Key), out string text) && TryParse(text, entry.DefaultValue.GetType(), out object value)) entry.BoxedValue = value;
            }
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in _entries) _stored[(entry.Section, entry.Key)] = Format(entry.BoxedValue);
            var text = new StringBuilder();
            foreach (var group in _stored.GroupBy(p => p.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var pair in group)
                {
                    ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Section == pair.Key.Item1 && e.Key == pair.Key.Item2);
                    if (entry != null)
                    {
                        text.Append("## ").AppendLine(entry.Description.Description);
                        text.Append("# Setting type: ").AppendLine(entry.DefaultValue.GetType().Name);
                        text.Append("# Default value: ").AppendLine(Format(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.Describe());
                    }
                    text.Append(pair.Key.Item2).Append(" = ").AppendLine(pair.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static string Format(object value) => value switch
        {
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Only float, int, bool, string and KeyboardShortcut are parsed here, so any other type,
        /// enums included, gives false and the entry keeps its default; BepInEx converts many more
        /// types.
        /// </summary>
        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
            else if (type == typeof(string)) value = text;
            return value != null;
        }
    }

    public struct KeyboardShortcut
    {
        private static readonly KeyCode[] ModifierKeys = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };
        private readonly KeyCode[] _modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        /// <summary>The main key went down this frame with exactly the listed modifier keys held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersMatch();

        /// <summary>The main key is held with exactly the listed modifier keys held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersMatch();

        private bool ModifiersMatch()
        {
            KeyCode[] listed = _modifiers ?? new KeyCode[0];
            return ModifierKeys.All(k => listed.Contains(k) == Input.GetKey(k));
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        internal static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0)
                .Select(p => Enum.TryParse(p, out KeyCode k) ? k : KeyCode.None).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
