// Stand-in for Unity's UnityEngine.PlayerPrefs: kept in a JSON file under Application.persistentDataPath, written on Save and on quit (written from the scripts' calls and Unity's public docs).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        /// <summary>
        /// Unlike Unity, which keeps prefs in a store of the platform, the values here are read
        /// from the JSON file on first access. A number with a dot or an exponent loads as a float,
        /// and any other number as an int. A file that is not valid JSON gives an empty set, which
        /// the next Save overwrites.
        /// </summary>
        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (JsonProperty p in JsonDocument.Parse(File.ReadAllText(FilePath)).RootElement.EnumerateObject())
                            values[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()
                                : p.Value.GetRawText().Contains('.') || p.Value.GetRawText().Contains('E') ? p.Value.GetSingle() : (object)p.Value.GetInt32();
                }
                catch (JsonException) { }
                return values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";

        public static void Save()
        {
            if (values == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using var stream = File.Create(FilePath);
            using var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
            json.WriteStartObject();
            foreach (var pair in values)
                switch (pair.Value)
                {
                    case int i: json.WriteNumber(pair.Key, i); break;
                    case float f: json.WritePropertyName(pair.Key); json.WriteRawValue(f.ToString("0.0######E+0", CultureInfo.InvariantCulture)); break;
                    default: json.WriteString(pair.Key, (string)pair.Value); break;
                }
            json.WriteEndObject();
        }
    }
}
