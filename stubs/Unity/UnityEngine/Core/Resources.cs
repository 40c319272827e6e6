// Stand-in for Unity's UnityEngine.Resources and TextAsset: assets come from the data folders in Engine.ResourceRoots; what has no file there is missing (null) as in Unity (written from the scripts' calls and Unity's public docs).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => new UTF8Encoding(false).GetString(data).TrimStart('\uFEFF');
        public byte[] bytes => (byte[])data.Clone();
        public long dataSize => data.Length;
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly string[] TextExtensions = { ".json", ".txt", ".bytes", ".csv", ".xml" };
        static readonly Dictionary<string, Object> loaded = new();

        public static T Load<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + ":" + path;
            if (loaded.TryGetValue(key, out Object cached) && cached) return (T)cached;
            foreach (string root in Engine.ResourceRoots)
                if (Find(Path.Combine(root, path), typeof(T)) is T found) return (T)(loaded[key] = found);
            return null;
        }

        // Every asset of the type in the folder: each file's name before its first dot, as Load would find it.
        public static T[] LoadAll<T>(string path) where T : Object =>
            Engine.ResourceRoots.Select(root => Path.Combine(root, path)).Where(Directory.Exists).SelectMany(Directory.EnumerateFiles)
                .Select(file => Path.Combine(Path.GetDirectoryName(file), Path.GetFileName(file).Split('.')[0])).Distinct()
                .Select(file => Find(file, typeof(T))).OfType<T>().ToArray();

        // An asset exists when its file does: text (.json/.txt/.bytes...), a picture (.png: a blank texture of its size), a
        // ScriptableObject (.asset.json) or a shader (.shader).
        static Object Find(string file, Type type)
        {
            string name = Path.GetFileName(file);
            if (type.IsAssignableFrom(typeof(TextAsset)))
                foreach (string extension in TextExtensions)
                    if (File.Exists(file + extension)) return new TextAsset(File.ReadAllBytes(file + extension)) { name = name };
            if (File.Exists(file + ".png") && (type.IsAssignableFrom(typeof(Texture2D)) || type == typeof(Sprite)))
            {
                var header = new byte[24];
                using (FileStream png = File.OpenRead(file + ".png")) png.ReadExactly(header);
                int width = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20));
                // Only the size is read from the PNG header and the pixels stay blank, unlike
                // Unity, which loads the image itself.
                Texture2D texture = Texture2D.Blank(width, height);
                texture.name = name;
                if (type != typeof(Sprite)) return texture;
                // The pivot is always centred at 100 pixels per unit, where Unity takes both from
                // the sprite's import settings.
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(.5f, .5f), 100f);
                sprite.name = name;
                return sprite;
            }
            // A ScriptableObject asset (PanelSettings, a settings object): its serialized fields as JSON in <name>.asset.json.
            if (File.Exists(file + ".asset.json") && typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                ScriptableObject asset = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file + ".asset.json"), asset);
                asset.name = name;
                return asset;
            }
            if (File.Exists(file + ".shader") && type.IsAssignableFrom(typeof(Shader)))
            {
                string declared = File.ReadLines(file + ".shader").Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Shader \""));
                return Shader.Find(declared?.Split('"')[1] ?? name);
            }
            return null;
        }

        // Unity's built-in resources (the legacy font) always exist: a plain instance of the asked type with that name.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = "builtin:" + typeof(T).FullName + ":" + path;
            if (loaded.TryGetValue(key, out Object cached) && cached) return (T)cached;
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileNameWithoutExtension(path);
            loaded[key] = asset;
            return asset;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => new List<T>(Object.Search<T>(true)).ToArray();
    }
}
