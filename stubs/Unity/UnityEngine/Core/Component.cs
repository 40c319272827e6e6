// Stand-in for Unity's UnityEngine.Component, Behaviour, MonoBehaviour and ScriptableObject, with the messages Unity finds by name (written from the scripts' calls and Unity's public docs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken, started, enabledCalled;
        internal Messages messages;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string tag) => owner.CompareTag(tag);
        internal virtual bool Enabled => true;

        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (owner != null && awoken && !destroying) { if (value) owner.Enable(this); else owner.Disable(this); }
            }
        }
        public bool isActiveAndEnabled => enabledCalled;
        internal override bool Enabled => enabledFlag;
        internal void CopyEnabled(Behaviour from) => enabledFlag = from.enabledFlag;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new();

        /// <summary>
        /// Unity also starts and stops coroutines by method name and offers Invoke, InvokeRepeating
        /// and CancelInvoke, but this stub's MonoBehaviour takes only enumerators and Coroutine
        /// handles.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!", this);
                return null;
            }
            return Coroutines.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) Coroutines.Stop(routine); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.ToArray()) if (c.routine == routine) Coroutines.Stop(c);
        }
        public void StopAllCoroutines() { foreach (Coroutine c in coroutines.ToArray()) Coroutines.Stop(c); }
    }

    public class ScriptableObject : Object
    {
        internal bool enabledCalled;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Serialized.Create(type);
            so.Created();
            return so;
        }
        internal void Created()
        {
            Messages m = Messages.For(GetType());
            Messages.Call(this, m.Awake);
            if (destroyed) return;
            enabledCalled = true;
            Messages.Call(this, m.OnEnable);
        }
    }
}

namespace UnityEngine.StandIn
{
    // The messages a script type declares (any access level, found by name as Unity does), and its execution order.
    internal sealed class Messages
    {
        static readonly Dictionary<Type, Messages> cache = new();
        internal MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit, OnApplicationFocus;
        internal int Order;
        internal bool Any;

        internal static Messages For(Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out Messages m)) return m;
                MethodInfo F(string name, Type[] parameters = null) => Find(type, name, parameters ?? Type.EmptyTypes);
                m = new Messages
                {
                    Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                    Awake = F("Awake"), OnEnable = F("OnEnable"), Start = F("Start"), FixedUpdate = F("FixedUpdate"), Update = F("Update"),
                    LateUpdate = F("LateUpdate"), OnGUI = F("OnGUI"), OnDisable = F("OnDisable"), OnDestroy = F("OnDestroy"),
                    OnApplicationQuit = F("OnApplicationQuit"), OnApplicationFocus = F("OnApplicationFocus", new[] { typeof(bool) })
                };
                m.Any = new[] { m.Awake, m.OnEnable, m.Start, m.FixedUpdate, m.Update, m.LateUpdate, m.OnGUI, m.OnDisable, m.OnDestroy, m.OnApplicationQuit, m.OnApplicationFocus }.Any(x => x != null);
                return cache[type] = m;
            }
        }

        static MethodInfo Find(Type type, string name, Type[] parameters)
        {
            for (Type t = type; t != null && !Serialized.IsCore(t); t = t.BaseType)
                if (t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null) is MethodInfo m)
                    return m.ReturnType == typeof(void) || name == "Start" && m.ReturnType == typeof(IEnumerator) ? m : null;
            return null;
        }

        internal static object Call(object target, MethodInfo method, params object[] args)
        {
            if (method == null) return null;
            try { return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args.Length == 0 ? null : args, null); }
            catch (Exception e) { Debug.LogException(e, target as Object); return null; }
        }
    }
}
