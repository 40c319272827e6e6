// Stand-in for Unity's Shader, Material and MaterialPropertyBlock, written from the scripts' calls and Unity's public docs: named property stores, nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new();
        private static readonly Dictionary<string, int> ids = new();
        internal static readonly Dictionary<int, object> Globals = new();

        /// <summary>
        /// Always true here, whatever the shader.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unlike Unity, where Find gives null for a name no shader has, this stub creates and
            // caches a shader for any non-empty name.
            if (!found.TryGetValue(name, out Shader shader) || !shader) found[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public static void SetGlobalVector(int nameID, Vector4 value) => Globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => Globals[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalInteger(int nameID, int value) => Globals[nameID] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => Globals[nameID] = value;
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => Globals[nameID] = values.Clone();
        public static void SetGlobalVectorArray(string name, Vector4[] values) => Globals[PropertyToID(name)] = values.Clone();
    }

    public class Material : Object
    {
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private readonly Dictionary<int, object> values;
        private readonly HashSet<string> keywords;

        public Material(Shader shader) { this.shader = shader; values = new(); keywords = new(); }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            values = new(source.values); keywords = new(source.keywords);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => values[MainTex] = value; }
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetInt(string name, int value) => values[Shader.PropertyToID(name)] = (float)value;
        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => values.TryGetValue(Shader.PropertyToID(name), out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new();
        public void SetFloat(string name, float value) => Values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => Values[nameID] = value;
        public void SetVector(string name, Vector4 value) => Values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => Values[nameID] = value;
        public void SetColor(string name, Color value) => Values[Shader.PropertyToID(name)] = value;
    }
}
