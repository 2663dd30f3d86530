// Stand-in for BepInEx: the config file. It really reads and writes <guid>.cfg: a value already in the
// file wins over the default, an AcceptableValueRange clamps what is read and set, and every bind and
// change is saved. Also the log sources, which write "[Level:Source] text" lines to the listeners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are taken as given; BepInEx rejects null ones and ones holding
        /// characters such as brackets, quotes, tabs or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        protected T Clamp<T>(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        public string GetSerializedValue() => TomlTypeConverter.Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            // Only format, argument and overflow errors are caught here, so any other failure from
            // the conversion escapes to the caller; BepInEx catches any parse failure, logs it and
            // keeps the old value.
            try { BoxedValue = TomlTypeConverter.Read(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Logging.Logger.Config.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + value);
            }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description)) sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.Write(DefaultValue));
            // Enum settings get no list of their names here; BepInEx adds an acceptable-values
            // line for them, and a note for flag enums.
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Reads and writes values in the file's plain text form.</summary>
    internal static class TomlTypeConverter
    {
        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
            null => "",
            _ => value.ToString()
        };

        internal static object Read(string text, Type type)
        {
            text = text.Trim();
            // Strings are read exactly as written, and Write emits them raw; BepInEx escapes
            // backslashes, quotes and line breaks in them. So a string holding a line break
            // round-trips there but splits across lines in this file.
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();
        readonly BepInPlugin _owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        static string Key(string section, string key) => section + "\u0001" + key;


        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string k = Key(section, key);
            if (_entries.TryGetValue(k, out ConfigEntryBase had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries[k] = entry;
            if (_orphans.TryGetValue(k, out string text))
            {
                _orphans.Remove(k);
                entry.SetSerializedValue(text);
            }
            Changed();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string k = Key(section, line.Substring(0, eq).Trim()), v = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(k, out ConfigEntryBase e)) e.SetSerializedValue(v);
                else _orphans[k] = v;
            }
        }

        internal void Changed()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                sb.AppendLine();
            }
            var all = _entries.Values.Select(e => (e.Definition.Section, e.Definition.Key, Entry: e, Text: e.GetSerializedValue()))
                .Concat(_orphans.Select(o => (Section: o.Key.Split('\u0001')[0], Key: o.Key.Split('\u0001')[1], Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var group in all.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + group.Key + "]");
                sb.AppendLine();
                foreach (var e in group)
                {
                    e.Entry?.WriteDescription(sb);
                    sb.AppendLine(e.Key + " = " + e.Text);
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        /// <summary>
        /// Level and source are joined without padding here; BepInEx pads both to fixed widths.
        /// </summary>
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }

    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public static class Logger
    {
        /// <summary>Where every line goes; the console at first.</summary>
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleListener() };
        internal static readonly ManualLogSource Config = CreateLogSource("BepInEx");
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        sealed class ConsoleListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) => Console.WriteLine(e.ToString());
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            foreach (ILogListener l in Logger.Listeners.ToArray()) l.LogEvent(this, e);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
