// Stand-in for Unity's UnityEngine.GameObject: components, activation and the Awake/OnEnable/OnDisable/OnDestroy sequence (written from the scripts' calls and Unity's public docs).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;
        internal Scene sceneValue = SceneManager.GetActiveScene();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { owner = this, messages = Messages.For(typeof(Transform)) };
            this.components.Add(transform);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted here. Unity allows only layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set and compared here. Unity reports an error when a tag that is not
        /// defined in the tag manager is assigned or passed to CompareTag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public Scene scene => sceneValue;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            bool was = activeInHierarchy;
            active = value;
            if (was == activeInHierarchy) return;
            if (value) Activate(); else Deactivate();
        }

        internal void Activate()
        {
            foreach (Component c in components.ToArray()) { if (!activeInHierarchy) return; if (!c.destroyed) Wake(c); }
            foreach (Transform child in transform.children.ToArray()) if (activeInHierarchy && child.gameObject.active) child.gameObject.Activate();
        }

        internal void Deactivate()
        {
            foreach (Component c in components.ToArray()) Disable(c);
            foreach (Transform child in transform.children.ToArray()) if (child.gameObject.active) child.gameObject.Deactivate();
        }

        void Wake(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                if (c.messages.Any) Engine.StartQueue.Add(c);
                Messages.Call(c, c.messages.Awake);
            }
            Enable(c);
        }

        internal void Enable(Component c)
        {
            if (c.destroyed || c.enabledCalled || !c.Enabled || !activeInHierarchy) return;
            c.enabledCalled = true;
            Messages.Call(c, c.messages.OnEnable);
        }

        internal void Disable(Component c)
        {
            if (c is MonoBehaviour mb && !activeInHierarchy) mb.StopAllCoroutines();
            if (!c.enabledCalled) return;
            c.enabledCalled = false;
            Messages.Call(c, c.messages.OnDisable);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
                if (t.IsDefined(typeof(DisallowMultipleComponent), false) && GetComponent(t) != null)
                {
                    Debug.LogWarning($"Can't add component '{type.Name}' to {name} because such a component is already added to the game object!", this);
                    return null;
                }
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (needed != null && !needed.IsAbstract && GetComponent(needed) == null) AddComponent(needed);
            Component c = Attach(type);
            if (activeInHierarchy) Wake(c);
            return c;
        }

        Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            c.messages = Messages.For(type);
            components.Add(c);
            if (c.messages.Any) Engine.Scripts.Add(c);
            return c;
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T match && !c.destroyed) return match;
            return default;
        }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components) if (c is T match && !c.destroyed) found.Add(match);
            return found.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            if (GetComponent<T>() is T own && own != null) return own;
            foreach (Transform child in transform.children)
                if (child.gameObject.GetComponentInChildren<T>(includeInactive) is T found && found != null) return found;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in Search<GameObject>(false))
            {
                if (go.name == name) return go;
                if (name.Contains('/') && go.transform.parent == null && name.StartsWith(go.name + "/") && go.transform.Find(name.Substring(go.name.Length + 1)) is Transform t)
                    return t.gameObject;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Primitives.Build(go, type);
            return go;
        }

        internal void MoveToScene(Scene scene)
        {
            sceneValue = scene;
            foreach (Transform child in transform.children) child.gameObject.MoveToScene(scene);
        }

        internal void DestroyComponent(Component c)
        {
            c.destroying = true;
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            Disable(c);
            if (c.awoken) Messages.Call(c, c.messages.OnDestroy);
            components.Remove(c);
            Forget(c);
        }

        static void Forget(Component c)
        {
            c.MarkDestroyed();
            if (c.messages.Any) Engine.Scripts.Remove(c);
        }

        internal void DestroyHierarchy()
        {
            MarkDestroying();
            if (activeInHierarchy) Deactivate();
            SendOnDestroy();
            transform.parent?.children.Remove(transform);
            Release();
        }

        void MarkDestroying()
        {
            destroying = true;
            foreach (Component c in components) c.destroying = true;
            foreach (Transform child in transform.children) child.gameObject.MarkDestroying();
        }

        void SendOnDestroy()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                if (c.awoken && !c.destroyed) Messages.Call(c, c.messages.OnDestroy);
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.SendOnDestroy();
        }

        void Release()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Release();
            foreach (Component c in components) Forget(c);
            MarkDestroyed();
        }

        // Instantiate: the copy is built inactive, so no message runs before every field is copied.
        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { active = false, layer = layer, tag = tag };
            map[this] = copy;
            map[transform] = copy.transform;
            foreach (Component c in components)
            {
                if (c is Transform || c.destroyed) continue;
                Component cc = copy.Attach(c.GetType());
                if (c is Behaviour b) ((Behaviour)cc).CopyEnabled(b);
                map[c] = cc;
            }
            foreach (Transform child in transform.children)
            {
                GameObject childCopy = child.gameObject.CloneHierarchy(map);
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.transform.SetLocalPositionAndRotation(child.localPosition, child.localRotation);
                childCopy.transform.localScale = child.localScale;
                childCopy.active = child.gameObject.active;
            }
            return copy;
        }
    }
}
