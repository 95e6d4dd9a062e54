// Stand-in for the BepInEx plug-in loader's settings file: plain, lets the plug-in run; not the loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration
{
    // A .cfg file of "[Section]" headers, "## description" comments and "Key = value" lines.
    // It is read when made; a setting missing from it is appended with its default value.
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly List<string> m_lines = new List<string>();
        private readonly Dictionary<string, object> m_entries = new Dictionary<string, object>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            m_path = configPath;
            if (File.Exists(m_path))
            {
                m_lines.AddRange(File.ReadAllLines(m_path));
            }
            else
            {
                if (ownerMetadata != null)
                {
                    m_lines.Add("## Settings file was created by plugin " + ownerMetadata.Name + " v" + ownerMetadata.Version);
                    m_lines.Add("## Plugin GUID: " + ownerMetadata.GUID);
                    m_lines.Add("");
                }
                if (saveOnInit) Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string id = section + "\n" + key;
            if (m_entries.TryGetValue(id, out object known)) return (ConfigEntry<T>)known;

            var range = configDescription?.AcceptableValues;
            T value = defaultValue;
            int line = FindLine(section, key);
            if (line >= 0)
            {
                string text = ValueOf(m_lines[line]);
                if (!TryParse(text, out value)) value = defaultValue;
            }
            else
            {
                Append(section, key, defaultValue, configDescription);
                Save();
            }
            if (range != null) value = (T)range.Clamp(value);

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, value, range);
            m_entries[id] = entry;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        // Writes a changed value back into its line and saves.
        internal void Store(string section, string key, object value)
        {
            int line = FindLine(section, key);
            if (line < 0) return;
            // Only this one value line is rewritten, and the file's other lines stay as they were
            // read. BepInEx's own ConfigFile rewrites the whole file from its bound settings when
            // it saves.
            m_lines[line] = key + " = " + Format(value);
            Save();
        }

        private void Save()
        {
            string dir = Path.GetDirectoryName(m_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(m_path, m_lines);
        }

        // The index of the "Key = value" line of that section, or -1.
        private int FindLine(string section, string key)
        {
            string current = "";
            for (int i = 0; i < m_lines.Count; i++)
            {
                string t = m_lines[i].Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                if (t.StartsWith("[") && t.EndsWith("]"))
                {
                    current = t.Substring(1, t.Length - 2).Trim();
                    continue;
                }
                int eq = t.IndexOf('=');
                if (eq < 0) continue;
                if (current == section && t.Substring(0, eq).Trim() == key) return i;
            }
            return -1;
        }

        private static string ValueOf(string line)
        {
            int eq = line.IndexOf('=');
            return line.Substring(eq + 1).Trim();
        }

        // Adds the setting at the end of its section, or a new section at the end of the file.
        private void Append<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var block = new List<string>();
            string text = description?.Description;
            if (!string.IsNullOrEmpty(text))
            {
                foreach (string row in text.Replace("\r", "").Split('\n')) block.Add("## " + row);
            }
            block.Add("# Setting type: " + typeof(T).Name);
            block.Add("# Default value: " + Format(defaultValue));
            if (description?.AcceptableValues != null)
                block.Add("# " + description.AcceptableValues.ToDescriptionString());
            block.Add(key + " = " + Format(defaultValue));
            block.Add("");

            int header = -1;
            for (int i = 0; i < m_lines.Count; i++)
            {
                string t = m_lines[i].Trim();
                if (t.StartsWith("[") && t.EndsWith("]") && t.Substring(1, t.Length - 2).Trim() == section)
                    header = i;
            }
            if (header < 0)
            {
                if (m_lines.Count > 0 && m_lines[m_lines.Count - 1].Trim().Length != 0) m_lines.Add("");
                m_lines.Add("[" + section + "]");
                m_lines.Add("");
                m_lines.AddRange(block);
                return;
            }
            int end = header + 1;
            while (end < m_lines.Count && !m_lines[end].Trim().StartsWith("[")) end++;
            if (m_lines[end - 1].Trim().Length != 0) block.Insert(0, "");
            m_lines.InsertRange(end, block);
        }

        private static string Format(object value)
        {
            if (value == null) return "";
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        private static bool TryParse<T>(string text, out T value)
        {
            value = default(T);
            try
            {
                Type type = typeof(T);
                object parsed;
                if (type == typeof(string)) parsed = text;
                else if (type == typeof(bool)) parsed = bool.Parse(text);
                else if (type.IsEnum) parsed = Enum.Parse(type, text, true);
                else parsed = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                value = (T)parsed;
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException
                || e is OverflowException || e is ArgumentException)
            {
                return false;
            }
        }
    }

    // One bound setting.
    public class ConfigEntry<T>
    {
        private readonly ConfigFile m_file;
        private readonly string m_section;
        private readonly string m_key;
        private readonly AcceptableValueBase m_range;
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, T value, AcceptableValueBase range)
        {
            m_file = file;
            m_section = section;
            m_key = key;
            DefaultValue = defaultValue;
            m_range = range;
            m_value = value;
        }

        public T DefaultValue { get; }

        // Setting it clamps to the acceptable values and writes the file, as the loader does.
        public T Value
        {
            get { return m_value; }
            set
            {
                // Every set here writes the file, even when the value has not changed. BepInEx's
                // entry returns early when the new value is equal, and otherwise raises its
                // setting-changed event.
                m_value = m_range != null ? (T)m_range.Clamp(value) : value;
                m_file.Store(m_section, m_key, m_value);
            }
        }
    }

    // The text written above a setting, and the values it accepts.
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    // The values a setting accepts.
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }

    // A closed range: values outside it are clamped to its ends.
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture)
                + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
        }
    }
}
