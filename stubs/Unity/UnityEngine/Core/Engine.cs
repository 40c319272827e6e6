// Stand-in for the Unity engine (not Unity's API): the host's boot, scene registry and frame loop that the stand-in's parts hook into.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        /// <summary>Where the text renderer writes (OnGUI text, UI Toolkit text, scene dumps, logs).</summary>
        public static TextWriter Output = Console.Out;
        // Folders that hold Resources data (<path>.json/.txt/.bytes text, .png pictures, .shader shaders), searched in order.
        public static readonly List<string> ResourceRoots = new();

        /// <summary>Raised each frame after Time advances, before any FixedUpdate/Update (input edges are applied here).</summary>
        public static event Action FrameBegin;
        /// <summary>Raised after LateUpdate (UI Toolkit schedulers and animations run here).</summary>
        public static event Action AfterLateUpdate;
        /// <summary>Raised once per frame in the render phase (cameras render, endCameraRendering fires).</summary>
        public static event Action Render;
        /// <summary>Raised at the very end of the frame (text outputs are flushed when they changed).</summary>
        public static event Action FrameEnd;

        internal static void RaiseFrameBegin() => FrameBegin?.Invoke();
        internal static void RaiseAfterLateUpdate() => AfterLateUpdate?.Invoke();
        internal static void RaiseRender() => Render?.Invoke();
        internal static void RaiseFrameEnd() => FrameEnd?.Invoke();

        const double DefaultStep = 1.0 / 60.0;
        // Components that declare messages, in execution order (DefaultExecutionOrder, then creation).
        internal static readonly SortedSet<Component> Scripts = new(Comparer<Component>.Create((a, b) =>
            a.messages.Order != b.messages.Order ? a.messages.Order.CompareTo(b.messages.Order) : a.GetInstanceID().CompareTo(b.GetInstanceID())));
        internal static readonly List<Component> StartQueue = new();
        internal static int MainThread;
        static readonly List<(string name, Action build)> scenes = new();
        static int sceneHandles, quitCode, pendingScene = -1;
        static volatile bool quitRequested;
        static bool focusSent;

        // What the engine does at each of its own systems in the player loop.
        static readonly Dictionary<Type, Action> systems = new()
        {
            [typeof(PlayerLoop.Initialization.PlayerUpdateTime)] = () => Time.Advance(Application.targetFrameRate > 0 ? 1.0 / Application.targetFrameRate : DefaultStep),
            [typeof(PlayerLoop.EarlyUpdate.UpdateInputManager)] = RaiseFrameBegin,
            [typeof(PlayerLoop.EarlyUpdate.ScriptRunDelayedStartupFrame)] = RunStarts,
            [typeof(PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)] = () => Send(m => m.FixedUpdate),
            [typeof(PlayerLoop.FixedUpdate.Physics2DFixedUpdate)] = Rigidbody2D.Step,
            [typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate)] = () => Send(m => m.Update),
            [typeof(PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)] = Coroutines.ResumeFrame,
            [typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)] = () => Send(m => m.LateUpdate),
            [typeof(PlayerLoop.PostLateUpdate.UIElementsUpdatePanels)] = RaiseAfterLateUpdate,
            [typeof(PlayerLoop.PostLateUpdate.FinishFrameRendering)] = () => { RaiseRender(); Send(m => m.OnGUI); },
            [typeof(PlayerLoop.PostLateUpdate.PresentAfterDraw)] = Coroutines.ResumeEndOfFrame,
            [typeof(PlayerLoop.PostLateUpdate.MemoryFrameMaintenance)] = Object.ProcessPendingDestroys,
            [typeof(PlayerLoop.PostLateUpdate.PlayerSendFrameComplete)] = RaiseFrameEnd,
        };

        // Registers a code-built scene; its build index is the registration order.
        public static void RegisterScene(string name, Action build)
        {
            int index = SceneIndex(name);
            if (index >= 0) scenes[index] = (name, build); else scenes.Add((name, build));
        }

        // Runs the game's [RuntimeInitializeOnLoadMethod]s in Unity's order around building the named scene.
        public static void Boot(Assembly game, string scene)
        {
            MainThread = Environment.CurrentManagedThreadId;
            Object.ResetAll();
            Coroutines.Reset();
            Scripts.Clear();
            StartQueue.Clear();
            Time.Reset();
            LowLevel.PlayerLoop.Reset();
            quitRequested = focusSent = false;
            quitCode = 0;
            pendingScene = -1;
            Configure(Environment.GetCommandLineArgs());
            string managed = Path.GetDirectoryName(game.Location);
            Application.dataPath = Path.GetFileName(managed) == "Managed" ? Path.GetDirectoryName(managed) : managed;
            int index = SceneIndex(scene);
            if (index < 0) throw new ArgumentException($"Unknown scene '{scene}'; registered: {string.Join(", ", scenes.Select(s => s.name))}");

            var init = new List<(RuntimeInitializeLoadType when, MethodInfo method)>();
            // The game's scripts and the Unity packages it uses (Unity.*), as Unity runs the methods of every script assembly.
            static Type[] Types(Assembly assembly)
            {
                try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
            }
            // Only the game assembly and the assemblies it references directly whose names start
            // with "Unity." are scanned. Unity runs [RuntimeInitializeOnLoadMethod] methods from
            // every script assembly, including ones with other names or ones reached only
            // indirectly.
            var types = game.GetReferencedAssemblies().Where(n => n.Name.StartsWith("Unity.")).Select(Assembly.Load).Append(game).SelectMany(Types);
            foreach (Type type in types.Where(t => !t.ContainsGenericParameters))
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } attribute && method.GetParameters().Length == 0)
                        init.Add((attribute.loadType, method));
            void Init(RuntimeInitializeLoadType when) { foreach (var entry in init) if (entry.when == when) Messages.Call(null, entry.method); }

            SceneManager.Active = new Scene(++sceneHandles, scenes[index].name, index);
            Init(RuntimeInitializeLoadType.SubsystemRegistration);
            Init(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Init(RuntimeInitializeLoadType.BeforeSplashScreen);
            Init(RuntimeInitializeLoadType.BeforeSceneLoad);
            Build(index);
            Init(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void Configure(string[] args)
        {
            int Number(string flag, int fallback) =>
                Array.IndexOf(args, flag) is int i && i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int value) ? value : fallback;
            Application.isBatchMode = args.Contains("-batchmode");
            // The device type is OpenGLCore unless -nographics is given, on any machine. In Unity
            // it is the graphics API the player actually selected for the platform and hardware.
            SystemInfo.graphicsDeviceType = args.Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.OpenGLCore;
            Screen.SetResolution(Number("-screen-width", Screen.width), Number("-screen-height", Screen.height),
                Number("-screen-fullscreen", Screen.fullScreen ? 1 : 0) != 0 ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }

        static void Build(int index)
        {
            Time.LevelLoaded();
            try { scenes[index].build(); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static int SceneIndex(string name) => scenes.FindIndex(s => s.name == name);

        internal static void RequestScene(int index, string label)
        {
            if (index >= 0 && index < scenes.Count) pendingScene = index;
            else Debug.LogError($"Scene '{label}' couldn't be loaded because it has not been added to the build settings.");
        }

        internal static void RequestQuit(int code)
        {
            if (quitRequested) return;
            quitCode = code;
            quitRequested = true;
        }

        // Runs frames until Application.Quit (returns its code) or frameLimit frames (0: no limit; returns 0); then the game quits.
        public static int Run(int frameLimit)
        {
            for (int frame = 0; frameLimit <= 0 || frame < frameLimit; frame++)
            {
                Frame();
                if (quitRequested) break;
            }
            foreach (Component c in Scripts.ToArray())
                if (!c.destroyed && c.gameObject.activeInHierarchy) Messages.Call(c, c.messages.OnApplicationQuit);
            Object.ResetAll();
            PlayerPrefs.Save();
            Output.Flush();
            return quitRequested ? quitCode : 0;
        }

        static void Frame()
        {
            if (pendingScene >= 0)
            {
                int index = pendingScene;
                pendingScene = -1;
                foreach (Object o in Object.Live.Values.ToArray())
                    if (o is GameObject go && !go.destroyed && go.transform.parent == null && go.scene != SceneManager.DontDestroyScene) Object.DestroyNow(go);
                SceneManager.Active = new Scene(++sceneHandles, scenes[index].name, index);
                Build(index);
            }
            Walk(LowLevel.PlayerLoop.Current);
        }

        static void Walk(LowLevel.PlayerLoopSystem system)
        {
            if (system.type == typeof(PlayerLoop.FixedUpdate))
            {
                while (Time.NextFixedStep()) WalkChildren(system);
                return;
            }
            try
            {
                if (system.type != null && systems.TryGetValue(system.type, out Action action)) action();
                system.updateDelegate?.Invoke();
            }
            catch (Exception e) { Debug.LogException(e); }
            WalkChildren(system);
        }

        static void WalkChildren(LowLevel.PlayerLoopSystem system)
        {
            if (system.subSystemList != null) foreach (var child in system.subSystemList) Walk(child);
        }

        static void Send(Func<Messages, MethodInfo> message)
        {
            foreach (Component c in Scripts.ToArray())
                if (message(c.messages) is MethodInfo method && c.started && c.enabledCalled && !c.destroyed) Messages.Call(c, method);
        }

        // Start runs once, before the component's first FixedUpdate/Update, for components that are enabled by now.
        static void RunStarts()
        {
            Component[] batch = StartQueue.OrderBy(c => c.messages.Order).ThenBy(c => c.GetInstanceID()).ToArray();
            StartQueue.Clear();
            foreach (Component c in batch)
            {
                if (c.destroyed) continue;
                if (!c.enabledCalled) { StartQueue.Add(c); continue; }
                c.started = true;
                if (Messages.Call(c, c.messages.Start) is IEnumerator routine && c is MonoBehaviour mb && !mb.destroyed && mb.gameObject.activeInHierarchy)
                    mb.StartCoroutine(routine);
            }
            if (focusSent) return;
            focusSent = true;
            foreach (Component c in Scripts.ToArray())
                if (!c.destroyed && c.gameObject.activeInHierarchy) Messages.Call(c, c.messages.OnApplicationFocus, true);
        }

        // Writes every GameObject: hierarchy path, activeInHierarchy, world position, and the sprite/material its components show ("hidden" when disabled).
        public static void DumpScene()
        {
            lock (Output)
                foreach (Object o in Object.Live.Values.ToArray())
                    if (o is GameObject go && !go.destroyed && go.transform.parent == null) Dump(go, "");
        }

        static void Dump(GameObject go, string parentPath)
        {
            string path = parentPath + go.name;
            Vector3 p = go.transform.position;
            var line = new StringBuilder(string.Format(CultureInfo.InvariantCulture, "[scene] {0} active={1} pos=({2:F2}, {3:F2}, {4:F2})",
                path, go.activeInHierarchy ? "true" : "false", p.x, p.y, p.z));
            foreach (Component c in go.components)
            {
                if (c.destroyed) continue;
                var shows = new StringBuilder();
                Shows(c, "sprite", shows);
                if (!Shows(c, "sharedMaterial", shows)) Shows(c, "material", shows);
                if (shows.Length == 0) continue;
                bool enabled = c is Behaviour b ? b.enabled : c.GetType().GetProperty("enabled", typeof(bool))?.GetValue(c) is not false;
                line.Append(enabled ? "" : " hidden").Append(shows);
            }
            Output.WriteLine(line.ToString());
            foreach (Transform child in go.transform.children.ToArray()) Dump(child.gameObject, path + "/");
        }

        static bool Shows(Component c, string property, StringBuilder line)
        {
            if (c.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public) is not PropertyInfo info || !info.CanRead) return false;
            if (info.GetValue(c) is not Object shown || !shown) return true;
            string name = shown.name;
            foreach (string source in new[] { "texture", "shader" })
                if (string.IsNullOrEmpty(name) && shown.GetType().GetProperty(source)?.GetValue(shown) is Object named && named) name = named.name;
            line.Append(property == "sprite" ? " sprite=" : " material=").Append(string.IsNullOrEmpty(name) ? "(unnamed)" : name);
            return true;
        }
    }
}
