// Stand-in for BepInEx's TomlTypeConverter: setting values to and from their text in the .cfg file.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// BepInEx handles more types, for example Color, Vector2, Vector4 and Quaternion, and lets
        /// AddConverter register others; this stub accepts only strings, bools, enums, the numbers
        /// in IsNumber, Vector3 and KeyboardShortcut.
        /// </summary>
        public static bool CanConvert(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || IsNumber(type)
                || type == typeof(Vector3) || type == typeof(KeyboardShortcut);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? "");
            }
            if (valueType == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (valueType.IsEnum || IsNumber(valueType))
            {
                return Convert.ToString(value, Invariant);
            }
            if (valueType == typeof(Vector3))
            {
                var v = (Vector3)value;
                return string.Format(Invariant, "{{\"x\":{0},\"y\":{1},\"z\":{2}}}", v.x, v.y, v.z);
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            throw new InvalidOperationException($"Cannot convert from type {valueType}");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            if (IsNumber(valueType))
            {
                return Convert.ChangeType(value, valueType, Invariant);
            }
            if (valueType == typeof(Vector3))
            {
                return new Vector3(Field(value, "x"), Field(value, "y"), Field(value, "z"));
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(value);
            }
            throw new InvalidOperationException($"Cannot convert to type {valueType}");
        }

        private static bool IsNumber(Type type)
        {
            return type == typeof(int) || type == typeof(float) || type == typeof(double) || type == typeof(long)
                || type == typeof(short) || type == typeof(byte) || type == typeof(uint) || type == typeof(ulong)
                || type == typeof(ushort) || type == typeof(sbyte) || type == typeof(decimal);
        }

        // Reads "name":number out of {"x":1,"y":2,"z":3}.
        private static float Field(string json, string name)
        {
            string tag = "\"" + name + "\"";
            int at = json.IndexOf(tag, StringComparison.Ordinal);
            if (at < 0)
            {
                throw new FormatException($"No \"{name}\" in {json}");
            }
            int start = json.IndexOf(':', at + tag.Length) + 1;
            int end = start;
            while (end < json.Length && json[end] != ',' && json[end] != '}')
            {
                end++;
            }
            return float.Parse(json.Substring(start, end - start).Trim(), NumberStyles.Float, Invariant);
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char next = text[++i];
                sb.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return sb.ToString();
        }
    }
}
