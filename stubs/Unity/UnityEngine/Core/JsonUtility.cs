// Stand-in for Unity's UnityEngine.JsonUtility with Unity's serializer rules (written from the scripts' calls and Unity's public docs).
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    // Public and [SerializeField] fields only (no properties, no dictionaries), nested [Serializable] classes by value, arrays and List<T>, enums as numbers.
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var text = new StringBuilder();
            WriteObject(text, obj, prettyPrint, 0);
            return text.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type))
                throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            JsonElement root = Parse(json);
            object obj = Serialized.Create(type);
            ReadObject(root, obj, 0);
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (!string.IsNullOrEmpty(json)) ReadObject(Parse(json), objectToOverwrite, 0);
        }

        static JsonElement Parse(string json)
        {
            // Only the ArgumentException and the "JSON parse error: " prefix imitate Unity; the
            // rest of the message is System.Text.Json's wording, not Unity's.
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return document.RootElement.Clone();
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static void Line(StringBuilder text, bool pretty, int indent)
        {
            if (pretty) text.Append('\n').Append(' ', indent * 4);
        }

        static void WriteObject(StringBuilder text, object obj, bool pretty, int depth)
        {
            text.Append('{');
            bool first = true;
            if (depth <= MaxDepth)
                foreach (FieldInfo f in Serialized.FieldsOf(obj.GetType()))
                {
                    if (!first) text.Append(',');
                    first = false;
                    Line(text, pretty, depth + 1);
                    WriteString(text, f.Name);
                    text.Append(pretty ? ": " : ":");
                    WriteValue(text, f.GetValue(obj), f.FieldType, pretty, depth + 1);
                }
            if (!first) Line(text, pretty, depth);
            text.Append('}');
        }

        static void WriteValue(StringBuilder text, object value, Type type, bool pretty, int depth)
        {
            if (type == typeof(string)) { WriteString(text, (string)value ?? ""); return; }
            if (type == typeof(bool)) { text.Append((bool)value ? "true" : "false"); return; }
            if (type.IsEnum) { text.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float)) { text.Append(((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(double)) { text.Append(((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(char)) { text.Append((int)(char)value); return; }
            if (type.IsPrimitive) { text.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(type)) { text.Append("{\"instanceID\":").Append(value is Object o && o ? o.GetInstanceID() : 0).Append('}'); return; }
            if (Serialized.ElementOf(type) is Type element)
            {
                text.Append('[');
                var items = (IList)value;
                for (int i = 0; i < (items?.Count ?? 0); i++)
                {
                    if (i > 0) text.Append(',');
                    Line(text, pretty, depth + 1);
                    WriteValue(text, items[i], element, pretty, depth + 1);
                }
                if (items?.Count > 0) Line(text, pretty, depth);
                text.Append(']');
                return;
            }
            WriteObject(text, value ?? Serialized.Create(type), pretty, depth);
        }

        static void WriteString(StringBuilder text, string s)
        {
            text.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    case '\b': text.Append("\\b"); break;
                    case '\f': text.Append("\\f"); break;
                    default:
                        if (c < ' ') text.Append("\\u").Append(((int)c).ToString("x4")); else text.Append(c);
                        break;
                }
            text.Append('"');
        }

        static void ReadObject(JsonElement json, object obj, int depth)
        {
            if (json.ValueKind != JsonValueKind.Object || depth > MaxDepth) return;
            foreach (FieldInfo f in Serialized.FieldsOf(obj.GetType()))
                if (json.TryGetProperty(f.Name, out JsonElement value) && Read(value, f.FieldType, f.GetValue(obj), depth + 1, out object read))
                    f.SetValue(obj, read);
        }

        // A value of the field's type from JSON; false leaves the field as it was (a mismatched kind, as Unity's reader skips it).
        static bool Read(JsonElement json, Type type, object current, int depth, out object value)
        {
            value = null;
            switch (json.ValueKind)
            {
                case JsonValueKind.String:
                    if (type == typeof(string)) { value = json.GetString(); return true; }
                    if (type == typeof(char) && json.GetString().Length == 1) { value = json.GetString()[0]; return true; }
                    return false;
                case JsonValueKind.True or JsonValueKind.False:
                    if (type != typeof(bool)) return false;
                    value = json.GetBoolean();
                    return true;
                case JsonValueKind.Number:
                    Type target = type.IsEnum ? Enum.GetUnderlyingType(type) : type == typeof(char) ? typeof(ushort) : type;
                    if (!target.IsPrimitive || target == typeof(bool)) return false;
                    object number = json.TryGetInt64(out long whole) ? whole : json.TryGetUInt64(out ulong big) ? big : json.GetDouble();
                    try { value = Convert.ChangeType(number, target, CultureInfo.InvariantCulture); }
                    catch (OverflowException) { return false; }
                    if (type.IsEnum) value = Enum.ToObject(type, value);
                    else if (type == typeof(char)) value = (char)(ushort)value;
                    return true;
                case JsonValueKind.Array:
                    if (Serialized.ElementOf(type) is not Type element) return false;
                    var items = new ArrayList();
                    foreach (JsonElement item in json.EnumerateArray())
                        items.Add(Read(item, element, null, depth, out object read) ? read : element.IsValueType ? Activator.CreateInstance(element) : null);
                    if (type.IsArray) { Array array = Array.CreateInstance(element, items.Count); items.CopyTo(array); value = array; }
                    else { var list = (IList)Activator.CreateInstance(type); foreach (object item in items) list.Add(item); value = list; }
                    return true;
                case JsonValueKind.Object:
                    if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || Serialized.ElementOf(type) != null) return false;
                    value = current ?? Serialized.Create(type);
                    ReadObject(json, value, depth);
                    return true;
            }
            return false;
        }
    }
}
