// Stand-in for Unity's UnityEngine.UIElements controls (text, buttons, fields with value + ChangeEvent, scroll views), written from the scripts' calls and Unity's public docs.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only Vertical is defined here, while Unity's ScrollViewMode also has Horizontal and
    /// VerticalAndHorizontal.
    /// </summary>
    public enum ScrollViewMode { Vertical }

    public partial class VisualElement
    {
        internal virtual string Shown => null;
        internal virtual bool Clickable => false;
        internal virtual void Activate(float fraction) { }
    }

    public class TextElement : VisualElement
    {
        string content = "";
        public virtual string text { get => content; set => content = value ?? ""; }
        public bool enableRichText { get; set; } = true;
        internal override string Shown => text;

        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            var size = Measure(this, textToMeasure, widthMode == MeasureMode.Exactly ? width : float.NaN, widthMode == MeasureMode.Exactly);
            return new Vector2(size.x, heightMode == MeasureMode.Exactly ? height : size.y);
        }

        internal static Vector2 Measure(VisualElement e, string text, float width, bool wrap)
        {
            float advance = e.FontSize * 0.6f, line = e.FontSize * 1.25f, widest = 0;
            bool wraps = wrap && float.IsFinite(width) && width > 0;
            int perLine = wraps ? Math.Max(1, (int)(width / advance)) : int.MaxValue, lines = 0;
            foreach (var part in (text ?? "").Split('\n'))
            {
                lines += wraps ? Math.Max(1, (part.Length + perLine - 1) / perLine) : 1;
                widest = Math.Max(widest, Math.Min(part.Length, perLine) * advance);
            }
            return new Vector2(widest, lines * line);
        }
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button(Action clickEvent) { clicked += clickEvent; focusable = true; }
        internal override string Shown => "[" + text + "]";
        internal override bool Clickable => true;
        internal override void Activate(float fraction) => clicked?.Invoke();
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        internal string label;
        TValueType current;
        internal BaseField(string label) { this.label = label ?? ""; focusable = true; }
        internal virtual TValueType Coerce(TValueType v) => v;
        internal virtual string ValueText => Convert.ToString(current, CultureInfo.InvariantCulture) ?? "";
        internal override string Shown => label.Length > 0 ? label + ": " + ValueText : ValueText;

        public TValueType value
        {
            get => current;
            set
            {
                var next = Coerce(value);
                if (EqualityComparer<TValueType>.Default.Equals(current, next)) return;
                current = next;
                // The event carries only newValue, whereas Unity's ChangeEvent also holds the
                // previous value.
                if (panel != null) EventBase.Dispatch(this, new ChangeEvent<TValueType> { newValue = next });
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => current = Coerce(newValue);
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        internal TextInputBaseField(string label) : base(label) { }
        public bool isDelayed { get; set; }
        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
    }

    public class TextField : TextInputBaseField<string>
    {
        internal string pending;
        public TextField(string label) : base(label) { SetValueWithoutNotify(""); }
        internal override string ValueText => "\"" + (pending ?? value ?? "") + "\"";

        internal void Type(string chars)
        {
            var text = pending ?? value ?? "";
            foreach (var c in chars)
            {
                if (c == '\b') { if (text.Length > 0) text = text.Substring(0, text.Length - 1); continue; }
                if (c == '\n' && !multiline) { Commit(); text = value ?? ""; continue; }
                if (char.IsControl(c) && c != '\n' || maxLength >= 0 && text.Length >= maxLength) continue;
                text += c;
            }
            if (isDelayed) pending = text; else value = text;
        }

        internal void Commit()
        {
            if (pending == null) return;
            var text = pending; pending = null; value = text;
        }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle(string label) : base(label) { }
        internal override string Shown => (value ? "[x] " : "[ ] ") + label;
        internal override bool Clickable => true;
        internal override void Activate(float fraction) => value = !value;
    }

    public class Slider : BaseField<float>
    {
        readonly float low, high;
        public Slider(string label, float start = 0, float end = 10) : base(label) { low = start; high = end; }
        public bool showInputField { get; set; }
        internal override float Coerce(float v) => Math.Clamp(v, Math.Min(low, high), Math.Max(low, high));
        internal override string ValueText => value.ToString("0.##", CultureInfo.InvariantCulture);
        internal override bool Clickable => true;
        internal override void Activate(float fraction) => value = low + (high - low) * Math.Clamp(fraction, 0, 1);
    }

    public class PopupField<T> : BaseField<T>
    {
        internal PopupField(string label) : base(label) { }
        public virtual List<T> choices { get; set; } = new List<T>();
        internal override bool Clickable => true;
        internal override void Activate(float fraction)
        {
            if (choices == null || choices.Count == 0) return;
            value = choices[(choices.IndexOf(value) + 1) % choices.Count];
        }
    }

    public class DropdownField : PopupField<string>
    {
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
        {
            this.choices = choices;
            if (choices != null && defaultIndex >= 0 && defaultIndex < choices.Count) SetValueWithoutNotify(choices[defaultIndex]);
        }
    }

    public class Scroller : VisualElement
    {
        internal ScrollView owner;
        internal Scroller() { }
        float current, high;
        public float highValue
        {
            get
            {
                if (owner == null) return high;
                float h = owner.content.rect.height - owner.contentRect.height;
                return float.IsFinite(h) ? Math.Max(0, h) : 0;
            }
            set => high = value;
        }
        public float value { get => current; set => current = Math.Clamp(value, 0, Math.Max(0, highValue)); }
    }

    public class ScrollView : VisualElement
    {
        internal readonly VisualElement content = new VisualElement();
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        /// <summary>
        /// The mode argument is ignored and only vertical scrolling is set up, unlike Unity, where
        /// the mode decides which scrollers are shown.
        /// </summary>
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            verticalScroller = new Scroller { owner = this };
            content.logicalOwner = this;
            content.hierarchyParent = this;
            children.Add(content);
        }
        public override VisualElement contentContainer => content;
        public Scroller verticalScroller { get; }
        internal override float ScrollOffset => verticalScroller.value;
    }
}
