// Stand-in for the Unity engine's JsonUtility: an object's serializable fields (public ones not marked
// NonSerialized) as JSON text and back. Numbers, bools, strings, enums (as their number), arrays, lists
// and nested objects are written; a null string is written as "", a null array or list as [], a null
// object as {}. Reading fills a new object's fields that the text names and leaves the others as made.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// ToJson walks the fields that Fields picks, recursing through WriteValue. FromJson first
    /// parses the whole text with Parse into dictionaries, lists, strings, bools and number text.
    /// ToValue then converts each of these to its field's type, so a number stays text until its
    /// field's type is known; "3.5" for a float field is parsed as a double and then changed to a
    /// float.
    /// </summary>
    public static class JsonUtility
    {
        /// <summary>
        /// Only this overload exists; Unity's ToJson(object, bool prettyPrint) and
        /// FromJsonOverwrite are absent from this stub.
        /// </summary>
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var text = new StringBuilder();
            WriteObject(text, obj, obj.GetType());
            return text.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            int at = 0;
            object parsed = Parse(json, ref at);
            SkipSpace(json, ref at);
            if (at != json.Length) throw new ArgumentException("JSON parse error: text after the value");
            if (!(parsed is Dictionary<string, object> fields)) throw new ArgumentException("JSON must represent an object type.");
            return ToObject(fields, type);
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            // Unity also serializes non-public fields marked [SerializeField]; this stub skips
            // them.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!field.IsNotSerialized && !field.IsInitOnly) yield return field;
        }

        /// <summary>
        /// Unlike Unity, which needs [Serializable] on the type of a nested field before writing
        /// it, this stub writes the public fields of any nested type.
        /// </summary>
        private static void WriteObject(StringBuilder text, object obj, Type type)
        {
            text.Append('{');
            bool first = true;
            foreach (FieldInfo field in Fields(type))
            {
                if (!first) text.Append(',');
                first = false;
                WriteString(text, field.Name);
                text.Append(':');
                WriteValue(text, obj == null ? null : field.GetValue(obj), field.FieldType);
            }
            text.Append('}');
        }

        private static void WriteValue(StringBuilder text, object value, Type type)
        {
            if (type == typeof(string)) WriteString(text, (string)value ?? "");
            else if (type == typeof(bool)) text.Append((bool)value ? "true" : "false");
            else if (type.IsEnum) text.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            else if (type == typeof(float)) text.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(double)) text.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type.IsPrimitive) text.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (ElementType(type) is Type element)
            {
                text.Append('[');
                bool first = true;
                if (value != null)
                    foreach (object item in (IEnumerable)value)
                    {
                        if (!first) text.Append(',');
                        first = false;
                        WriteValue(text, item, element);
                    }
                text.Append(']');
            }
            else WriteObject(text, value, type);
        }

        /// <summary>The element type of an array or List, else null.</summary>
        private static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        private static void WriteString(StringBuilder text, string value)
        {
            text.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    default:
                        if (c < ' ') text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else text.Append(c);
                        break;
                }
            }
            text.Append('"');
        }

        private static object ToObject(Dictionary<string, object> fields, Type type)
        {
            object obj = Activator.CreateInstance(type, true);
            foreach (FieldInfo field in Fields(type))
                if (fields.TryGetValue(field.Name, out object value))
                    field.SetValue(obj, ToValue(value, field.FieldType));
            return obj;
        }

        private static object ToValue(object value, Type type)
        {
            if (type == typeof(string)) return value as string ?? "";
            if (type == typeof(bool)) return value is bool flag && flag;
            if (type.IsEnum) return Enum.ToObject(type, long.Parse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture));
            if (type.IsPrimitive) return Convert.ChangeType(double.Parse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
            if (ElementType(type) is Type element)
            {
                var items = value as List<object> ?? new List<object>();
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(ToValue(items[i], element), i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(ToValue(item, element));
                return list;
            }
            return ToObject(value as Dictionary<string, object> ?? new Dictionary<string, object>(), type);
        }

        /// <summary>A JSON value: an object as a dictionary, an array as a list, a number as its text.</summary>
        private static object Parse(string json, ref int at)
        {
            SkipSpace(json, ref at);
            if (at >= json.Length) throw new ArgumentException("JSON parse error: the text ends early");
            char c = json[at];
            if (c == '{')
            {
                var fields = new Dictionary<string, object>();
                at++;
                SkipSpace(json, ref at);
                if (json[at] == '}') { at++; return fields; }
                while (true)
                {
                    SkipSpace(json, ref at);
                    string name = ParseString(json, ref at);
                    SkipSpace(json, ref at);
                    Expect(json, ref at, ':');
                    fields[name] = Parse(json, ref at);
                    SkipSpace(json, ref at);
                    if (json[at] == ',') { at++; continue; }
                    Expect(json, ref at, '}');
                    return fields;
                }
            }
            if (c == '[')
            {
                var items = new List<object>();
                at++;
                SkipSpace(json, ref at);
                if (json[at] == ']') { at++; return items; }
                while (true)
                {
                    items.Add(Parse(json, ref at));
                    SkipSpace(json, ref at);
                    if (json[at] == ',') { at++; continue; }
                    Expect(json, ref at, ']');
                    return items;
                }
            }
            if (c == '"') return ParseString(json, ref at);
            if (json.Length - at >= 4 && string.CompareOrdinal(json, at, "true", 0, 4) == 0) { at += 4; return true; }
            if (json.Length - at >= 5 && string.CompareOrdinal(json, at, "false", 0, 5) == 0) { at += 5; return false; }
            if (json.Length - at >= 4 && string.CompareOrdinal(json, at, "null", 0, 4) == 0) { at += 4; return null; }
            int start = at;
            while (at < json.Length && "+-.0123456789eE".IndexOf(json[at]) >= 0) at++;
            if (at == start) throw new ArgumentException("JSON parse error: unexpected '" + c + "'");
            return json.Substring(start, at - start);
        }

        private static string ParseString(string json, ref int at)
        {
            Expect(json, ref at, '"');
            var text = new StringBuilder();
            while (json[at] != '"')
            {
                char c = json[at++];
                if (c != '\\') { text.Append(c); continue; }
                char escaped = json[at++];
                switch (escaped)
                {
                    case 'n': text.Append('\n'); break;
                    case 'r': text.Append('\r'); break;
                    case 't': text.Append('\t'); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'u': text.Append((char)int.Parse(json.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); at += 4; break;
                    default: text.Append(escaped); break;
                }
            }
            at++;
            return text.ToString();
        }

        private static void Expect(string json, ref int at, char c)
        {
            if (at >= json.Length || json[at] != c) throw new ArgumentException("JSON parse error: '" + c + "' expected");
            at++;
        }

        private static void SkipSpace(string json, ref int at)
        {
            while (at < json.Length && char.IsWhiteSpace(json[at])) at++;
        }
    }
}
