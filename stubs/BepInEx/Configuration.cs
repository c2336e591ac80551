// Stand-in for BepInEx.Configuration: a real config file (sections, defaults, descriptions, ranges) and KeyboardShortcut.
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
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.ToString(MinValue) + " to " + TomlTypeConverter.ToString(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public Type SettingType { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            Definition = definition; DefaultValue = defaultValue; Description = description; SettingType = typeof(T);
            Value = defaultValue;
        }
        public T Value
        {
            get => value;
            // Setting Value here only clamps it. In BepInEx the entry also raises SettingChanged,
            // and the file is saved again when SaveOnConfigSet is on, as it is by default.
            set => this.value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, by section and key, waiting to be bound.
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        private void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // The lookup matches type as well as section and key. Binding the same key with
            // another type therefore makes a second entry here, whereas BepInEx returns the
            // existing entry cast to the new type, which throws.
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription);
            if (orphans.TryGetValue((section, key), out var text))
            {
                // A value that fails to parse keeps the default silently here; BepInEx logs a
                // warning for it.
                try { entry.Value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T)); }
                catch (Exception) { }
                orphans.Remove((section, key));
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                sb.AppendLine("## Plugin GUID: " + owner.GUID);
                sb.AppendLine();
            }
            var all = entries.Select(e => (e.Definition.Section, e.Definition.Key, (ConfigEntryBase)e)).ToList();
            foreach (var section in all.Select(e => e.Section).Concat(orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (var (_, key, e) in all.Where(a => a.Section == section).OrderBy(a => a.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + TomlTypeConverter.ToString(e.DefaultValue));
                    if (e.Description?.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine(key + " = " + TomlTypeConverter.ToString(e.BoxedValue));
                    sb.AppendLine();
                }
                foreach (var o in orphans.Where(o => o.Key.Item1 == section))
                {
                    sb.AppendLine(o.Key.Item2 + " = " + o.Value);
                    sb.AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray(); }
        public KeyCode MainKey => keys != null && keys.Length > 0 ? keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);

        // Down on the frame the main key goes down while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", keys);
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var parts = str.Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p.Trim(), true)).ToArray();
                return parts.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (Exception) { return new KeyboardShortcut(KeyCode.None); }
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }));
    }

    internal static class TomlTypeConverter
    {
        public static string ToString(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case KeyboardShortcut k: return k.Serialize();
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            // Any type without a case here comes back as the raw string. For a type such as
            // double, Bind's cast then throws, the exception is swallowed and the default is kept;
            // BepInEx instead refuses to bind types it cannot convert.
            return text;
        }
    }
}
