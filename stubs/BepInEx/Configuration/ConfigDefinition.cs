// Stand-in for BepInEx's ConfigDefinition: the section and key that name one setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        // Characters that would break the file's "[section]" and "key = value" lines are refused.
        private static void Check(string value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
            if (value.Trim() != value || value.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
            {
                throw new ArgumentException("Cannot use whitespace at the ends or any of = \\n \\t \\ \" ' [ ] in " + name, name);
            }
        }

        /// <summary>
        /// This stub defines no == or != operators, so those compare references here, unlike
        /// BepInEx, whose operators compare section and key.
        /// </summary>
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }
}
