/*
 * Keeps an ini file in memory as named sections of key/value text, with both section names and
 * keys matched case-insensitively. The constructor reads the file once if it exists. Callers then
 * get or create sections through the indexer and read or change values with the typed getters and
 * setters. Save rewrites the whole file from memory unless the handler was opened read-only. Keys
 * that come before any header go to the section with the empty name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Branelor.Tools
{
    /// <summary>
    /// Reads and writes an ini file: "[Section]" lines followed by "key=value" lines.
    /// </summary>
    public class IniFileHandler
    {
        /// <summary>
        /// Holds one section's keys case-insensitively, so "Port" and "port" are the same entry;
        /// every typed getter and setter passes through the text stored in Values.
        /// </summary>
        public class IniSection
        {
            internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Converts the stored text with the invariant culture, so "1.5" parses the same on
            /// every machine; a missing key returns defaultValue, but text that does not convert,
            /// such as "abc" for an int, makes ChangeType throw instead.
            /// </summary>
            public T GetValue<T>(string key, T defaultValue)
                => Values.TryGetValue(key, out string value) ? (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

            public string GetString(string key, string defaultValue) => GetValue(key, defaultValue);

            public bool GetBool(string key, bool defaultValue) => GetValue(key, defaultValue);

            public int GetInt(string key, int defaultValue) => GetValue(key, defaultValue);

            public void SetString(string key, string value) => Values[key] = value;

            /// <summary>
            /// bool.ToString writes "True" or "False", which GetBool reads back through ChangeType.
            /// </summary>
            public void SetBool(string key, bool value) => Values[key] = value.ToString();

            public void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        private readonly Dictionary<string, IniSection> sections = new Dictionary<string, IniSection>(StringComparer.OrdinalIgnoreCase);
        private readonly string fileName;
        private readonly bool readOnly;

        public IniFileHandler(string fileName, bool readOnly)
        {
            this.fileName = fileName;
            this.readOnly = readOnly;
            IniSection section = this[string.Empty]; // the root section comes first, so Save writes its keys before any header
            if (!File.Exists(fileName))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(fileName))
            {
                string text = line.Trim();
                int separator = text.IndexOf('=');
                // The header test runs before the '=' test, so a line "[a=b]" opens a section
                // named "a=b" rather than setting a key.
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    // A repeated header returns the existing section, so keys under both headers
                    // merge into one.
                    section = this[text.Substring(1, text.Length - 2).Trim()];
                }
                else if (separator > 0)
                {
                    // separator > 0 skips lines without '=' and lines that start with it, such as
                    // "=x"; "a = b " is stored as key "a" with value "b", and a repeated key
                    // overwrites the earlier value.
                    section.Values[text.Substring(0, separator).Trim()] = text.Substring(separator + 1).Trim();
                }
            }
        }

        /// <summary>
        /// The named section; a missing one is created.
        /// </summary>
        public IniSection this[string sectionName]
        {
            get
            {
                if (!sections.TryGetValue(sectionName, out IniSection section))
                {
                    sections[sectionName] = section = new IniSection();
                }
                return section;
            }
        }

        public void Save()
        {
            // A read-only handler never writes, even after values were changed in memory.
            if (readOnly)
            {
                return;
            }
            var lines = new List<string>();
            foreach (KeyValuePair<string, IniSection> section in sections)
            {
                // The root section gets no header line, so its keys stay at the top without
                // brackets.
                if (section.Key.Length > 0)
                {
                    lines.Add("[" + section.Key + "]");
                }
                foreach (KeyValuePair<string, string> entry in section.Value.Values)
                {
                    lines.Add(entry.Key + "=" + entry.Value);
                }
            }
            File.WriteAllLines(fileName, lines);
        }
    }
}
