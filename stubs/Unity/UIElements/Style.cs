// Stand-in for Unity's UnityEngine.UIElements inline styles (IStyle, the Style* values, Length, Translate, filters), written from the scripts' calls and Unity's public docs.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum Position { Relative, Absolute }
    public enum DisplayStyle { Flex, None }
    /// <summary>
    /// Unity's WhiteSpace also has NoWrap, but this stub has only Normal.
    /// </summary>
    public enum WhiteSpace { Normal }
    public enum FilterFunctionType { Blur }

    public struct Length
    {
        internal bool percent;
        public float value { get; set; }
        internal Length(float value) { this.value = value; percent = false; }
        public static Length Percent(float value) => new Length(value) { percent = true };
        public static implicit operator Length(float value) => new Length(value);
        internal float Resolve(float of) => percent ? value * of / 100f : value;
    }

    public struct StyleLength
    {
        /// <summary>
        /// This flag takes the place of Unity's style keyword: no StyleKeyword converts to this
        /// type, so a length here can only be given a value, never set to Auto, Initial or None.
        /// </summary>
        internal bool set;
        Length length;
        public Length value { get => length; set { length = value; set = true; } }
        internal StyleLength(Length v) { length = v; set = true; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
    }

    public struct StyleFloat
    {
        internal bool set;
        /// <summary>
        /// Unity's StyleFloat, StyleColor, StyleFontDefinition and StyleTranslate expose value as a
        /// public property, but here it is internal, so scripts can assign these styles and cannot
        /// read them back.
        /// </summary>
        internal float value;
        internal StyleFloat(float v) { value = v; set = true; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleColor
    {
        internal bool set;
        internal Color value;
        internal StyleColor(Color v) { value = v; set = true; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        internal bool set;
        T v;
        public T value { get => v; set { v = value; set = true; } }
        internal StyleEnum(T v) { this.v = v; set = true; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        /// <summary>
        /// This comparison with a plain value looks only at the value, so a style that was never
        /// set equals the enum's default member (for display, Flex); in Unity an unset inline style
        /// carries the Null keyword and the same comparison is false.
        /// </summary>
        public static bool operator ==(StyleEnum<T> lhs, T rhs) => EqualityComparer<T>.Default.Equals(lhs.v, rhs);
        public static bool operator !=(StyleEnum<T> lhs, T rhs) => !(lhs == rhs);
        public override bool Equals(object obj) => obj is StyleEnum<T> o && o.set == set && EqualityComparer<T>.Default.Equals(o.v, v);
        public override int GetHashCode() => v.GetHashCode();
    }

    public struct StyleBackground
    {
        internal object image;
        public StyleBackground(Texture2D v) { image = v; }
        public StyleBackground(Sprite v) { image = v; }
    }

    public struct FontDefinition
    {
        internal Font font;
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
    }

    public struct StyleFontDefinition
    {
        internal bool set;
        internal FontDefinition value;
        internal StyleFontDefinition(FontDefinition f) { value = f; set = true; }
        public static implicit operator StyleFontDefinition(FontDefinition f) => new StyleFontDefinition(f);
    }

    public struct StyleList<T>
    {
        internal List<T> value;
        public StyleList(List<T> v) { value = v; }
    }

    public struct Translate
    {
        internal Length x, y;
        internal float z;
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct StyleTranslate
    {
        internal bool set;
        internal Translate value;
        internal StyleTranslate(Translate v) { value = v; set = true; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public struct FilterParameter
    {
        internal float value;
        public FilterParameter(float value) { this.value = value; }
    }

    public struct FilterFunction
    {
        internal FilterFunctionType type;
        internal List<FilterParameter> parameters;
        public FilterFunction(FilterFunctionType type) { this.type = type; parameters = new List<FilterParameter>(); }
        public void AddParameter(FilterParameter p) => (parameters ??= new List<FilterParameter>()).Add(p);
    }

    public interface IStyle
    {
        StyleLength top { get; set; }
        StyleLength left { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength fontSize { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleTranslate translate { get; set; }
        StyleList<FilterFunction> backdropFilter { get; set; }
    }

    sealed class InlineStyle : IStyle
    {
        public StyleLength top { get; set; }
        public StyleLength left { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor unityBackgroundImageTintColor { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleList<FilterFunction> backdropFilter { get; set; }
    }
}
