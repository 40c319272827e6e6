// Stand-in for Unity's UnityEngine.UIElements runtime (UIDocument, PanelSettings, StyleSheet, mesh generation, RuntimePanelUtils) and its frame work: scheduler, layout, input and the text renderer; written from the scripts' calls and Unity's public docs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize }
    public enum PanelRenderMode { ScreenOverlay }

    public class PanelSettings : ScriptableObject
    {
        public float scale { get; set; } = 1;
        /// <summary>
        /// Stored but never read: only scale changes sizes and coordinates here, while Unity's
        /// scale modes change how the panel scales to the screen.
        /// </summary>
        public PanelScaleMode scaleMode { get; set; }
        public PanelRenderMode renderMode { get; set; }
    }

    public class StyleSheet : ScriptableObject { }

    public sealed class UIDocument : MonoBehaviour
    {
        PanelSettings settings;
        Panel attached;
        bool live;
        float order;
        public VisualElement rootVisualElement { get; } = new VisualElement { fills = true };
        public PanelSettings panelSettings { get => settings; set { settings = value; Attach(); } }
        public float sortingOrder { get => order; set { order = value; Attach(); } }
        void OnEnable() { live = true; Attach(); }
        void OnDisable() { live = false; Attach(); }
        void OnDestroy() { live = false; Attach(); }

        void Attach()
        {
            var target = live && settings != null ? UIToolkit.PanelFor(settings) : null;
            if (attached != null && attached != target) { attached.documents.Remove(this); rootVisualElement.RemoveFromHierarchy(); }
            attached = target;
            if (target == null) return;
            if (!target.documents.Contains(this)) target.documents.Add(this);
            var tree = target.visualTree;
            tree.children.Clear();
            foreach (var document in target.documents.OrderBy(d => d.order))
            {
                document.rootVisualElement.hierarchyParent = tree;
                tree.children.Add(document.rootVisualElement);
            }
        }
    }

    public static class RuntimePanelUtils
    {
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            float scale = ((Panel)panel).Scale;
            return new Vector2(screenPosition.x / scale, screenPosition.y / scale);
        }
    }

    public struct Vertex
    {
        public const float nearZ = 0f;
        public Vector3 position;
        public Color32 tint;
    }

    public class MeshWriteData
    {
        internal readonly Vertex[] vertices;
        internal readonly ushort[] indices;
        int vertexCount, indexCount;
        internal MeshWriteData(int vertices, int indices) { this.vertices = new Vertex[vertices]; this.indices = new ushort[indices]; }
        public void SetNextVertex(Vertex vertex)
        {
            if (vertexCount >= vertices.Length) throw new ArgumentOutOfRangeException(nameof(vertex), "More vertices than allocated.");
            vertices[vertexCount++] = vertex;
        }
        public void SetNextIndex(ushort index)
        {
            if (indexCount >= indices.Length) throw new ArgumentOutOfRangeException(nameof(index), "More indices than allocated.");
            indices[indexCount++] = index;
        }
    }

    public class MeshGenerationContext
    {
        internal readonly List<MeshWriteData> meshes = new();
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
        public VisualElement visualElement { get; }
        /// <summary>
        /// The texture is dropped, and the meshes are only collected and never drawn, whereas Unity
        /// renders each mesh with the texture given.
        /// </summary>
        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null)
        {
            var mesh = new MeshWriteData(vertexCount, indexCount);
            meshes.Add(mesh);
            return mesh;
        }
    }

    // The UI's part of the frame: scheduler and animations after LateUpdate; layout, generateVisualContent and the text
    // renderer ([ui] lines per panel, written when its text changed) at frame end; scripted keys, typed text and the left
    // button dispatched to the panels at frame begin, after the input area has applied the frame's script (the handler moves
    // itself to the end of FrameBegin on the first frame). A click on a DropdownField picks its next choice (no menu to open).
    // Clickable controls and text fields show their centre in the key script's mouse coordinates (pixels from bottom-left).
    static class UIToolkit
    {
        internal static readonly List<ScheduledItem> Scheduled = new();
        internal static readonly List<(VisualElement element, float from, float to, double start, int duration, Action<VisualElement, float> callback)> Animations = new();
        static readonly Dictionary<PanelSettings, Panel> panels = new(ReferenceEqualityComparer.Instance);
        static readonly List<Panel> order = new();
        static readonly List<char> typed = new();
        static Keyboard keyboard;
        static VisualElement hovered, pressed;

        internal static double Now => Time.realtimeSinceStartupAsDouble * 1000.0;

        internal static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogError(e); }
        }

        internal static Panel PanelFor(PanelSettings settings)
        {
            if (panels.TryGetValue(settings, out var panel)) return panel;
            panels[settings] = panel = new Panel(settings);
            order.Add(panel);
            return panel;
        }

        [ModuleInitializer]
        internal static void Register()
        {
            Engine.FrameBegin += BindLast;
            Engine.AfterLateUpdate += Tick;
            Engine.FrameEnd += Show;
        }

        static void BindLast()
        {
            Engine.FrameBegin -= BindLast;
            Engine.FrameBegin += Input;
            Input();
        }

        static void Tick()
        {
            foreach (var item in Scheduled.ToArray())
            {
                if (item.paused) { Scheduled.Remove(item); continue; }
                if (item.element.panel == null || Now < item.due) continue;
                Scheduled.Remove(item);
                Run(item.action);
            }
            foreach (var a in Animations.ToArray())
            {
                if (a.element.panel == null) continue;
                float t = (float)Math.Clamp((Now - a.start) / a.duration, 0, 1), eased = 1 - (1 - t) * (1 - t);
                if (t >= 1) Animations.Remove(a);
                Run(() => a.callback(a.element, a.from + (a.to - a.from) * eased));
            }
        }

        static void Show()
        {
            foreach (var panel in order)
            {
                panel.visualTree.Arrange(new Rect(0, 0, Screen.width / panel.Scale, Screen.height / panel.Scale));
                var lines = new List<string>();
                Collect(panel, panel.visualTree, lines);
                var text = string.Join("\n", lines);
                if (text == panel.shown) continue;
                panel.shown = text;
                if (lines.Count == 0) Engine.Output.WriteLine("[ui]");
                foreach (var line in lines) Engine.Output.WriteLine("[ui] " + line);
            }
        }

        static void Collect(Panel panel, VisualElement e, List<string> lines)
        {
            if (!e.Displayed || !e.visible) return;
            // Content is generated again only when the element's rect has changed since the last
            // run, while Unity also regenerates after MarkDirtyRepaint.
            if (e.generateVisualContent != null && !e.rect.Equals(e.lastGenerated))
            {
                e.lastGenerated = e.rect;
                Run(() => e.generateVisualContent(new MeshGenerationContext(e)));
            }
            var shown = e.Shown;
            if (!string.IsNullOrEmpty(shown))
            {
                if (e.Clickable || e is TextField)
                {
                    var bound = e.worldBound;
                    if (float.IsFinite(bound.width))
                        shown += string.Format(CultureInfo.InvariantCulture, " @{0:0},{1:0}", bound.center.x * panel.Scale, Screen.height - bound.center.y * panel.Scale);
                    if (!e.enabledInHierarchy) shown += " (disabled)";
                }
                lines.AddRange(shown.Split('\n'));
            }
            foreach (var child in e.children.ToArray()) Collect(panel, child, lines);
        }

        static void OnText(char c) { if (!char.IsControl(c)) typed.Add(c); }

        static void Input()
        {
            if (!ReferenceEquals(keyboard, Keyboard.current))
            {
                if (keyboard != null) keyboard.onTextInput -= OnText;
                keyboard = Keyboard.current;
                if (keyboard != null) keyboard.onTextInput += OnText;
            }
            var panel = order.LastOrDefault(p => p.focus.focusedElement != null) ?? order.LastOrDefault(p => p.documents.Count > 0);
            if (panel != null && keyboard != null)
                foreach (var key in Enum.GetValues(typeof(Key)).Cast<Key>().Distinct())
                    if ((int)key != 0 && keyboard[key] is { wasPressedThisFrame: true }) KeyDown(panel, key.ToString());
            if (typed.Count > 0 && panel?.focus.focusedElement is TextField { enabledInHierarchy: true } field) field.Type(new string(typed.ToArray()));
            typed.Clear();
            Pointer();
        }

        static void KeyDown(Panel panel, string key)
        {
            var name = key switch
            {
                "Enter" => "Return", "NumpadEnter" => "KeypadEnter", "LeftCtrl" => "LeftControl", "RightCtrl" => "RightControl",
                "LeftMeta" => "LeftCommand", "RightMeta" => "RightCommand", _ when key.StartsWith("Digit") => "Alpha" + key.Substring(5),
                _ when key.StartsWith("Numpad") => "Keypad" + key.Substring(6), _ => key
            };
            Enum.TryParse(name, out KeyCode code);
            var target = panel.focus.focusedElement as VisualElement ?? panel.visualTree;
            var e = new KeyDownEvent
            {
                keyCode = code, shiftKey = keyboard.shiftKey.isPressed,
                ctrlKey = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed,
                commandKey = keyboard.leftMetaKey.isPressed || keyboard.rightMetaKey.isPressed
            };
            EventBase.Dispatch(target, e);
            if (e.prevented) return;
            if (key == "Tab")
            {
                // Tab order is plain tree order, and tabIndex only excludes negative values.
                // Unity's focus ring sorts elements by tabIndex.
                var peers = panel.visualTree.Tree().Where(v => v.CanFocus && v.tabIndex >= 0).ToList();
                int i = peers.IndexOf(target), n = peers.Count;
                if (n > 0) peers[i < 0 ? (e.shiftKey ? n - 1 : 0) : (i + (e.shiftKey ? n - 1 : 1)) % n].Focus();
            }
            else if (target is TextField { enabledInHierarchy: true } field)
            {
                if (key == "Backspace") field.Type("\b");
                else if (key is "Enter" or "NumpadEnter") { if (field.multiline && !e.ctrlKey && !e.commandKey) field.Type("\n"); else field.Commit(); }
            }
            else if (key is "Enter" or "NumpadEnter" or "Space" && target is Button or Toggle) Run(() => target.Activate(0));
        }

        static void Pointer()
        {
            var mouse = Mouse.current;
            if (mouse == null) return;
            var screen = mouse.position.ReadValue();
            Panel panel = null; VisualElement hit = null; Vector2 at = default;
            for (int i = order.Count - 1; i >= 0 && hit == null; i--)
            {
                panel = order[i];
                at = new Vector2(screen.x / panel.Scale, (Screen.height - screen.y) / panel.Scale);
                hit = Hit(panel.visualTree, at);
            }
            if (hit != hovered)
            {
                var entered = new List<VisualElement>();
                for (var e = hit; e != null && !(hovered != null && (e == hovered || e.Contains(hovered))); e = e.hierarchyParent) entered.Insert(0, e);
                hovered = hit;
                foreach (var e in entered) if (e.hierarchyParent != null && e.enabledInHierarchy) EventBase.Dispatch(e, new PointerEnterEvent());
            }
            if (hit == null) { if (mouse.leftButton.wasReleasedThisFrame) pressed = null; return; }
            if (mouse.leftButton.wasPressedThisFrame)
            {
                if (hit.enabledInHierarchy) EventBase.Dispatch(hit, new PointerDownEvent());
                var focus = Up(hit, v => v.CanFocus);
                if (focus != null) focus.Focus(); else panel.focus.SetFocus(null);
                pressed = Up(hit, v => v.Clickable);
            }
            if (mouse.leftButton.wasReleasedThisFrame)
            {
                var control = Up(hit, v => v.Clickable);
                if (control != null && control == pressed && control.enabledInHierarchy)
                {
                    var bound = control.worldBound;
                    Run(() => control.Activate((at.x - bound.x) / bound.width));
                }
                pressed = null;
            }
            float scroll = mouse.scroll.ReadValue().y;
            if (scroll == 0) return;
            var wheel = new WheelEvent { deltaY = -scroll };
            EventBase.Dispatch(hit, wheel);
            if (!wheel.prevented && Up(hit, v => v is ScrollView) is ScrollView view) view.verticalScroller.value += wheel.deltaY * 18f;
        }

        static VisualElement Up(VisualElement e, Func<VisualElement, bool> match)
        {
            for (; e != null; e = e.hierarchyParent) if (match(e)) return e;
            return null;
        }

        static VisualElement Hit(VisualElement e, Vector2 at)
        {
            if (!e.Displayed || !e.visible) return null;
            for (int i = e.children.Count - 1; i >= 0; i--) if (Hit(e.children[i], at) is { } hit) return hit;
            return e.hierarchyParent != null && e.pickingMode == PickingMode.Position && e.worldBound.Contains(at) ? e : null;
        }
    }
}
