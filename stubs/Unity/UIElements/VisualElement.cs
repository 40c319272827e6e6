// Stand-in for Unity's UnityEngine.UIElements element tree (VisualElement, Focusable, panels, focus, scheduler, queries), written from the scripts' calls and Unity's public docs.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }
        public virtual void Focus()
        {
            var element = (VisualElement)this;
            if (element.CanFocus) ((Panel)element.panel).focus.SetFocus(element);
        }
    }

    public partial class VisualElement : Focusable
    {
        public enum MeasureMode { Undefined, Exactly }

        internal VisualElement hierarchyParent, logicalOwner;
        internal readonly List<VisualElement> children = new();
        internal Panel ownerPanel;
        internal bool fills;
        internal Rect rect = new Rect(0, 0, float.NaN, float.NaN);
        internal Rect lastGenerated;
        readonly InlineStyle inline = new();
        readonly HashSet<string> classes = new();
        internal readonly List<StyleSheet> sheets = new();
        Scheduler scheduler;

        public VisualElement() { }
        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool visible { get; set; } = true;
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (hierarchyParent == null || hierarchyParent.enabledInHierarchy);
        public IStyle style => inline;
        public IResolvedStyle resolvedStyle => new Resolved(this);
        public VisualElement parent => hierarchyParent?.logicalOwner ?? hierarchyParent;
        public virtual VisualElement contentContainer => this;
        public IPanel panel
        {
            get { var e = this; while (e.hierarchyParent != null) e = e.hierarchyParent; return e.ownerPanel; }
        }
        public FocusController focusController => ((Panel)panel)?.focus;
        /// <summary>
        /// Execute queues its action to run at the next tick of the frame loop, provided the
        /// element is then on a panel.
        /// </summary>
        public IVisualElementScheduler schedule => scheduler ??= new Scheduler(this);
        public IExperimentalFeatures experimental => new Experimental(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        /// <summary>
        /// Only padding is subtracted and x and y stay 0. Unity also removes border widths and
        /// offsets the rect by the left and top border and padding.
        /// </summary>
        public Rect contentRect => new Rect(0, 0, rect.width - Len(inline.paddingLeft, rect.width, 0) - Len(inline.paddingRight, rect.width, 0),
            rect.height - Len(inline.paddingTop, rect.height, 0) - Len(inline.paddingBottom, rect.height, 0));
        public Rect worldBound
        {
            get
            {
                float x = 0, y = 0;
                for (var e = this; e != null; e = e.hierarchyParent)
                {
                    x += e.rect.x; y += e.rect.y;
                    if (e.inline.translate.set) { x += e.inline.translate.value.x.Resolve(e.rect.width); y += e.inline.translate.value.y.Resolve(e.rect.height); }
                }
                return new Rect(x, y, rect.width, rect.height);
            }
        }

        public void Add(VisualElement child)
        {
            var target = contentContainer;
            child.RemoveFromHierarchy();
            child.hierarchyParent = target;
            target.children.Add(child);
        }

        public void RemoveFromHierarchy()
        {
            if (hierarchyParent == null) return;
            var p = panel as Panel;
            hierarchyParent.children.Remove(this);
            hierarchyParent = null;
            p?.Detached(this);
        }

        public void Clear()
        {
            var target = contentContainer;
            foreach (var child in target.children.ToArray()) child.RemoveFromHierarchy();
        }

        public bool Contains(VisualElement child)
        {
            for (var e = child?.hierarchyParent; e != null; e = e.hierarchyParent) if (e == this) return true;
            return false;
        }

        public void SetEnabled(bool value) => enabledSelf = value;
        public void AddToClassList(string className) => classes.Add(className);
        public void EnableInClassList(string className, bool enable) { if (enable) classes.Add(className); else classes.Remove(className); }
        public bool ClassListContains(string cls) => classes.Contains(cls);

        internal bool Displayed => !inline.display.set || inline.display.value != DisplayStyle.None;
        internal bool CanFocus
        {
            get
            {
                if (!focusable || !enabledInHierarchy || panel == null) return false;
                for (var e = this; e != null; e = e.hierarchyParent) if (!e.Displayed || !e.visible) return false;
                return true;
            }
        }
        internal IEnumerable<VisualElement> Tree()
        {
            yield return this;
            foreach (var child in children.ToArray()) foreach (var e in child.Tree()) yield return e;
        }

        // Layout: a small column flexbox without stylesheets, run once per frame (as Unity lays out once a frame, so resolvedStyle is the last frame's).
        // Width: style width (px or % of the parent), else the parent's content width (absolute: left+right, else the content's width).
        // Height: style height, else its text's lines or its in-flow children stacked in a column, else (an empty container, or one with only
        // absolute children, like the game's full-screen layers whose stylesheet is not shipped) the parent's content height without taking room.
        // flexGrow shares the room left in a parent; absolute children sit at left/top/right/bottom of the parent. Text: a monospace estimate.
        static float Len(StyleLength l, float of, float otherwise) => l.set ? l.value.Resolve(of) : otherwise;
        bool Absolute => inline.position.set && inline.position.value == Position.Absolute;
        internal float FontSize => inline.fontSize.set ? inline.fontSize.value.value : hierarchyParent?.FontSize ?? 12f;

        internal void Arrange(Rect r)
        {
            rect = r;
            float pl = Len(inline.paddingLeft, r.width, 0), pt = Len(inline.paddingTop, r.height, 0);
            float cw = r.width - pl - Len(inline.paddingRight, r.width, 0), ch = r.height - pt - Len(inline.paddingBottom, r.height, 0);
            var flow = new List<(VisualElement e, float w, float h, float mt, float mb, float ml)>();
            float used = 0, grow = 0;
            foreach (var c in children)
            {
                if (!c.Displayed) { c.rect = new Rect(0, 0, 0, 0); continue; }
                var s = c.inline;
                if (c.fills && !c.Absolute) { c.Arrange(new Rect(pl, pt, cw, ch)); continue; }
                if (c.Absolute)
                {
                    float w = Len(s.width, cw, s.left.set && s.right.set ? cw - Len(s.left, cw, 0) - Len(s.right, cw, 0) : c.PreferredWidth());
                    float h = Len(s.height, ch, s.top.set && s.bottom.set ? ch - Len(s.top, ch, 0) - Len(s.bottom, ch, 0) : c.ContentHeight(w));
                    if (float.IsNaN(h)) h = ch;
                    float x = s.left.set ? Len(s.left, cw, 0) : s.right.set ? r.width - Len(s.right, cw, 0) - w : pl;
                    float y = s.top.set ? Len(s.top, ch, 0) : s.bottom.set ? r.height - Len(s.bottom, ch, 0) - h : pt;
                    c.Arrange(new Rect(x, y, w, h));
                    continue;
                }
                float ml = Len(s.marginLeft, cw, 0), mt = Len(s.marginTop, ch, 0), mb = Len(s.marginBottom, ch, 0);
                float cwid = Len(s.width, cw, cw - ml - Len(s.marginRight, cw, 0));
                float chei = s.height.set ? Len(s.height, ch, 0) : c.ContentHeight(cwid);
                if (float.IsNaN(chei)) { c.Arrange(new Rect(pl + ml, pt + mt, cwid, Math.Max(0, ch - mt - mb))); continue; }
                chei = Math.Max(chei, Len(s.minHeight, ch, 0));
                flow.Add((c, cwid, chei, mt, mb, ml));
                used += chei + mt + mb;
                if (!s.height.set && s.flexGrow.set) grow += s.flexGrow.value;
            }
            float extra = grow > 0 && ch - used > 0 ? ch - used : 0, top = pt - ScrollOffset;
            foreach (var f in flow)
            {
                float h = f.h + (extra > 0 && !f.e.inline.height.set && f.e.inline.flexGrow.set ? extra * f.e.inline.flexGrow.value / grow : 0);
                top += f.mt;
                f.e.Arrange(new Rect(pl + f.ml, top, f.w, h));
                top += h + f.mb;
            }
        }

        internal virtual float ScrollOffset => 0;

        internal float ContentHeight(float width)
        {
            float pad = Len(inline.paddingTop, 0, 0) + Len(inline.paddingBottom, 0, 0), inner = width - Len(inline.paddingLeft, width, 0) - Len(inline.paddingRight, width, 0);
            if (Shown != null) return TextElement.Measure(this, Shown, inner, true).y + pad;
            float sum = 0; bool any = false;
            foreach (var c in children)
            {
                if (!c.Displayed || c.Absolute) continue;
                any = true;
                float w = Len(c.inline.width, inner, inner - Len(c.inline.marginLeft, inner, 0) - Len(c.inline.marginRight, inner, 0));
                float h = c.inline.height.set ? Len(c.inline.height, 0, 0) : c.ContentHeight(w);
                sum += (float.IsNaN(h) ? 0 : Math.Max(h, Len(c.inline.minHeight, 0, 0))) + Len(c.inline.marginTop, 0, 0) + Len(c.inline.marginBottom, 0, 0);
            }
            return any ? sum + pad : float.NaN;
        }

        internal float PreferredWidth()
        {
            float pad = Len(inline.paddingLeft, 0, 0) + Len(inline.paddingRight, 0, 0), w = 0;
            if (Shown != null) return TextElement.Measure(this, Shown, float.NaN, false).x + pad;
            foreach (var c in children)
                if (c.Displayed) w = Math.Max(w, Len(c.inline.width, 0, c.PreferredWidth()) + Len(c.inline.marginLeft, 0, 0) + Len(c.inline.marginRight, 0, 0));
            return w + pad;
        }

        sealed class Resolved : IResolvedStyle
        {
            readonly VisualElement e;
            public Resolved(VisualElement e) { this.e = e; }
            public DisplayStyle display => e.Displayed ? DisplayStyle.Flex : DisplayStyle.None;
            public float width => e.rect.width;
            public float height => e.rect.height;
        }

        sealed class Experimental : IExperimentalFeatures, ITransitionAnimations
        {
            readonly VisualElement e;
            public Experimental(VisualElement e) { this.e = e; }
            public ITransitionAnimations animation => this;
            public void Start(float from, float to, int durationMs, Action<VisualElement, float> onValueChanged) =>
                UIToolkit.Animations.Add((e, from, to, UIToolkit.Now, Math.Max(1, durationMs), onValueChanged));
        }

        sealed class Scheduler : IVisualElementScheduler
        {
            readonly VisualElement e;
            public Scheduler(VisualElement e) { this.e = e; }
            public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
            {
                var item = new ScheduledItem { element = e, action = timerUpdateEvent, due = UIToolkit.Now };
                UIToolkit.Scheduled.Add(item);
                return item;
            }
        }
    }

    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal VisualElement element;
        internal Action action;
        internal double due;
        internal bool paused;
        public void ExecuteLater(long delayMs)
        {
            paused = false; due = UIToolkit.Now + delayMs;
            if (!UIToolkit.Scheduled.Contains(this)) UIToolkit.Scheduled.Add(this);
        }
        public void Pause() => paused = true;
    }

    /// <summary>
    /// Only display, width and height are exposed, while Unity's IResolvedStyle also gives margins,
    /// padding, colours, positions and more.
    /// </summary>
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        float width { get; }
        float height { get; }
    }

    public interface IVisualElementScheduler { IVisualElementScheduledItem Execute(Action timerUpdateEvent); }
    /// <summary>
    /// Only ExecuteLater and Pause exist, while Unity's scheduled items also offer Resume, Every,
    /// Until, StartingIn and ForDuration.
    /// </summary>
    public interface IVisualElementScheduledItem { void ExecuteLater(long delayMs); void Pause(); }
    public interface IExperimentalFeatures { ITransitionAnimations animation { get; } }
    /// <summary>
    /// Start returns nothing here, whereas Unity's returns the ValueAnimation, which can then be
    /// tuned or stopped.
    /// </summary>
    public interface ITransitionAnimations { void Start(float from, float to, int durationMs, Action<VisualElement, float> onValueChanged); }

    public interface IPanel { VisualElement visualTree { get; } }

    sealed class Panel : IPanel
    {
        internal readonly PanelSettings settings;
        internal readonly FocusController focus = new();
        internal readonly List<UIDocument> documents = new();
        internal string shown = "";
        public VisualElement visualTree { get; } = new VisualElement();
        internal Panel(PanelSettings settings) { this.settings = settings; visualTree.ownerPanel = this; }
        internal float Scale => settings == null || settings.scale <= 0 ? 1 : settings.scale;

        internal void Detached(VisualElement subtree)
        {
            if (focus.focusedElement is VisualElement f && (f == subtree || subtree.Contains(f))) focus.focused = null;
        }
    }

    public class FocusController
    {
        internal Focusable focused;
        internal FocusController() { }
        public Focusable focusedElement => focused;
        internal void SetFocus(VisualElement element)
        {
            if (focused == element) return;
            var old = focused as VisualElement;
            focused = element;
            // Only FocusOutEvent and FocusInEvent are sent, while Unity also sends BlurEvent and
            // FocusEvent on a focus change.
            if (old != null && old.panel != null) EventBase.Dispatch(old, new FocusOutEvent());
            if (element != null && focused == element) EventBase.Dispatch(element, new FocusInEvent());
        }
    }

    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement element;
        internal VisualElementStyleSheetSet(VisualElement element) { this.element = element; }
        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null) throw new ArgumentNullException(nameof(styleSheet));
            // The sheet is only recorded, and none of its rules reach style or layout. Unity
            // applies its selectors, so class names added here affect queries only.
            if (!element.sheets.Contains(styleSheet)) element.sheets.Add(styleSheet);
        }
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name, className;
        internal UQueryBuilder(VisualElement root, string name, string className) { this.root = root; this.name = name; this.className = className; }
        public List<T> ToList()
        {
            var list = new List<T>();
            foreach (var e in root.Tree())
                if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className))) list.Add(t);
            return list;
        }
        public void ForEach(Action<T> funcCall) { foreach (var e in ToList()) funcCall(e); }
    }

    public static class UQueryExtensions
    {
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className);
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            var list = e.Query<T>(name, className).ToList();
            return list.Count > 0 ? list[0] : null;
        }
    }
}
