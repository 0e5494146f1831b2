// Stand-in for the BepInEx mod loader's config: entries bound to a plain [Section] / Key = Value file, written on change and read back on bind.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped here. BepInEx stores them in a Tags property and throws
        /// ArgumentNullException for a null description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// The bounds are not checked here. BepInEx throws ArgumentException when minValue is not
        /// lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// An empty or null list is accepted here, and Clamp then throws. BepInEx rejects such a
        /// list in the constructor.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        // A value outside the list falls back to the first one.
        public override object Clamp(object value)
            => value is T v && AcceptableValues.Any(a => a.Equals(v)) ? value : AcceptableValues[0];
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        readonly AcceptableValueBase acceptable;
        internal string Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = type; acceptable = description?.AcceptableValues;
            Description = description?.Description;
        }

        internal object Accept(object value) => acceptable?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), description)
        {
            value = (T)Accept(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T accepted = (T)Accept(value);
                if (Equals(this.value, accepted)) return;
                this.value = accepted;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values in the file that no entry has bound (yet); they are kept when the file is written.
        readonly Dictionary<(string, string), string> unbound = new Dictionary<(string, string), string>();
        bool loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase old = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null)
                return old as ConfigEntry<T> ?? throw new ArgumentException($"[{section}] {key} is already bound as {old.SettingType.Name}");
            // Any T is bound here. BepInEx throws ArgumentException for a type its TOML converter
            // does not support.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (unbound.Remove((section, key), out string text)) Load(entry, text);
            Changed();
            return entry;
        }

        public void Reload()
        {
            unbound.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), text = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null) Load(entry, text); else unbound[(section, key)] = text;
            }
        }

        public void Save()
        {
            // Only the description is written above each key. BepInEx also writes a file header,
            // plus the setting type, default value and acceptable values as # lines.
            var text = new StringBuilder();
            var sections = entries.Select(e => e.Section).Concat(unbound.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append($"[{section}]\n");
                // The description is written for the player who edits the file.
                foreach (ConfigEntryBase e in entries.Where(e => e.Section == section))
                    text.Append(string.IsNullOrEmpty(e.Description) ? "" : $"## {e.Description.Replace("\n", "\n## ")}\n").Append($"{e.Key} = {Text(e.BoxedValue)}\n");
                foreach (var pair in unbound.Where(p => p.Key.Item1 == section)) text.Append($"{pair.Key.Item2} = {pair.Value}\n");
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void Changed()
        {
            if (!loading && SaveOnConfigSet) Save();
        }

        // A value the file holds that does not parse leaves the entry as it was.
        void Load(ConfigEntryBase entry, string text)
        {
            object value;
            try
            {
                Type type = entry.SettingType;
                value = type == typeof(string) ? text.Replace("\\n", "\n").Replace("\\\\", "\\")
                    : type.IsEnum ? Enum.Parse(type, text, true)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException) { return; }
            loading = true;
            try { entry.BoxedValue = value; } finally { loading = false; }
        }

        static string Text(object value)
            => value is string s ? s.Replace("\\", "\\\\").Replace("\n", "\\n")
            : value is bool b ? (b ? "true" : "false")
            : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
    }
}
