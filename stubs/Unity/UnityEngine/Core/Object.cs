// Stand-in for Unity's UnityEngine.Object, HideFlags and FindObjectsSortMode (written from the scripts' calls and Unity's public docs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int nextId;
        // GameObjects, components and ScriptableObjects by instance id: what Find*ByType and FindObjectsOfTypeAll search.
        internal static readonly SortedDictionary<int, Object> Live = new();
        static readonly List<Object> pending = new();
        static readonly HashSet<Object> pendingSet = new(ReferenceEqualityComparer.Instance);
        internal int id;
        internal bool destroyed, destroying;
        string objectName = "";

        public Object()
        {
            id = ++nextId;
            if (this is GameObject || this is Component || this is ScriptableObject) Live[id] = this;
        }

        public string name
        {
            get => this is Component c ? c.gameObject?.name ?? objectName : objectName;
            set { if (this is Component c && c.gameObject is GameObject go) go.name = value; else objectName = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public static bool operator ==(Object x, Object y)
        {
            if (x is null) return y is null || y.destroyed;
            if (y is null) return x.destroyed;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => exists is not null && !exists.destroyed;

        public static void Destroy(Object obj)
        {
            if (obj is not null && !obj.destroyed && pendingSet.Add(obj)) pending.Add(obj);
        }
        public static void DestroyImmediate(Object obj) { if (obj is not null) DestroyNow(obj); }

        internal static void ProcessPendingDestroys()
        {
            for (int i = 0; i < pending.Count; i++) DestroyNow(pending[i]);
            pending.Clear();
            pendingSet.Clear();
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed || obj.destroying) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); return;
                case Transform t: Debug.LogError($"Destroying the transform component is not permitted. Destroy the GameObject '{t.name}' instead."); return;
                case Component c: c.gameObject.DestroyComponent(c); return;
                case ScriptableObject so:
                    so.destroying = true;
                    if (so.enabledCalled) { so.enabledCalled = false; Messages.Call(so, Messages.For(so.GetType()).OnDisable); }
                    Messages.Call(so, Messages.For(so.GetType()).OnDestroy);
                    so.MarkDestroyed();
                    return;
                default: obj.MarkDestroyed(); return;
            }
        }

        internal void MarkDestroyed() { destroyed = true; Live.Remove(id); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.MoveToScene(SceneManagement.SceneManager.DontDestroyScene);
        }

        // Live scene objects of a type: components and GameObjects count only while active in the hierarchy (Unity's default).
        internal static IEnumerable<T> Search<T>(bool includeInactive)
        {
            foreach (Object o in Live.Values)
            {
                if (o is not T match || o.destroyed) continue;
                if (!includeInactive && (o is Component c && !c.gameObject.activeInHierarchy || o is GameObject g && !g.activeInHierarchy)) continue;
                yield return match;
            }
        }
        public static T FindAnyObjectByType<T>() where T : Object { foreach (T o in Search<T>(false)) return o; return null; }
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T[] FindObjectsByType<T>() where T : Object => new List<T>(Search<T>(false)).ToArray();
        /// <summary>
        /// The sort mode is ignored in this stub. Results always come in ascending instance-id
        /// order because Live is a SortedDictionary. Unity with FindObjectsSortMode.None returns
        /// them in no guaranteed order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, default, default);

        static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject source = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                GameObject copy = source.CloneHierarchy(map);
                copy.name = source.name + "(Clone)";
                foreach (var pair in map)
                    if (pair.Key is Component c && c is not Transform)
                        if (c.GetType().Assembly == typeof(Object).Assembly) Serialized.CopyState(c, pair.Value); else Serialized.CopyFields(c, pair.Value, map);
                if (parent != null) copy.transform.SetParent(parent, false);
                copy.transform.SetLocalPositionAndRotation(source.transform.localPosition, source.transform.localRotation);
                copy.transform.localScale = source.transform.localScale;
                if (placed) copy.transform.SetPositionAndRotation(position, rotation);
                copy.SetActive(source.activeSelf);
                return map[original];
            }
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Serialized.Create(so.GetType());
                if (so.GetType().Assembly == typeof(Object).Assembly) Serialized.CopyState(so, copy); else Serialized.CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                copy.Created();
                return copy;
            }
            ConstructorInfo copyCtor = original.GetType().GetConstructor(new[] { original.GetType() });
            // Other Object types are copied through a constructor taking their own type if one
            // exists, otherwise by a memberwise copy that shares every reference-typed field with
            // the original. Unity instead makes an independent engine-side copy, so a cloned
            // Material, for instance, no longer shares state with its source.
            Object clone = copyCtor != null ? (Object)copyCtor.Invoke(new object[] { original }) : original.Copy();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            return copy;
        }

        internal static void ResetAll()
        {
            pending.Clear();
            pendingSet.Clear();
            foreach (Object o in new List<Object>(Live.Values)) if (o is GameObject g && g.transform.parent == null) DestroyNow(g);
            foreach (Object o in new List<Object>(Live.Values)) DestroyNow(o);
        }
    }

    // What Unity's serializer copies: public and [SerializeField] instance fields, [Serializable] classes by value, arrays and lists.
    internal static class Serialized
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // The engine's own base classes, where a script type's fields and messages end.
        internal static bool IsCore(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);

        internal static IEnumerable<FieldInfo> FieldsOf(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && !IsCore(t); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(Fields))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Supported(f.FieldType)) yield return f;
        }

        internal static Type ElementOf(Type t) =>
            t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        internal static bool Supported(Type t, bool element = false)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (ElementOf(t) is Type e) return !element && Supported(e, true);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsPointer || t.Namespace?.StartsWith("System") == true) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || t.IsValueType && t.Namespace == "UnityEngine";
        }

        internal static object Create(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsOf(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), f.FieldType, map, 0));
        }

        // The stand-in's own types keep their state in properties: copy their plain fields.
        internal static void CopyState(Object from, Object to)
        {
            for (Type t = from.GetType(); !IsCore(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                    if (!f.IsInitOnly) f.SetValue(to, f.GetValue(from));
        }

        static object CopyValue(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || value.GetType().IsValueType || value is string) return value;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (ElementOf(type) is Type e)
            {
                var source = (IList)value;
                IList copy = type.IsArray ? Array.CreateInstance(e, source.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < source.Count; i++)
                    if (type.IsArray) copy[i] = CopyValue(source[i], e, map, depth); else copy.Add(CopyValue(source[i], e, map, depth));
                return copy;
            }
            if (depth >= 10) return null;
            object clone = Create(value.GetType());
            foreach (FieldInfo f in FieldsOf(value.GetType())) f.SetValue(clone, CopyValue(f.GetValue(value), f.FieldType, map, depth + 1));
            return clone;
        }
    }
}
