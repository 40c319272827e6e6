// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIContent, GUIUtility, Event, Font), written from the scripts' calls and Unity's public docs: the text each frame shows is recorded and written out when it changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum EventType { Repaint = 7 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum FontStyle { Bold = 1 }

    public class Font : Object { }

    public class Event
    {
        public static Event current { get; internal set; } = new() { type = EventType.Repaint };
        public EventType type { get; set; }
    }

    public class GUIContent
    {
        internal readonly string text;
        public GUIContent(string text) => this.text = text;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        internal GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new();

        // No font is rasterised: a glyph is taken as .55 of the font size wide and a line as 1.25 of it high.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            int widest = 0, size = fontSize > 0 ? fontSize : 13;
            foreach (string line in lines) widest = Math.Max(widest, line.Length);
            return new Vector2(MathF.Ceiling(widest * size * .55f), MathF.Ceiling(lines.Length * size * 1.25f));
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new();
        public GUIStyle box { get; set; } = new() { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain string that starts empty, whereas Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        private static readonly List<string> shown = new();
        private static List<string> previous = new();
        private static GUISkin defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Identity();
        public static GUISkin skin => defaultSkin ??= new GUISkin { name = "GameSkin" };

        /// <summary>
        /// Label and Box draw nothing here. They only record non-empty text, with each line break
        /// shown as " / ", so that EndFrame can print it. Unity renders the text in position with
        /// the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Show(text);
        public static void Box(Rect position, string text, GUIStyle style) => Show(text);
        /// <summary>
        /// The texture calls have empty bodies and draw nothing, whereas Unity draws the image into
        /// the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
        /// <summary>
        /// Unity's groups clip their contents and offset them to the group's origin. Here they have
        /// no effect on anything.
        /// </summary>
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }

        private static void Show(string text)
        {
            if (!string.IsNullOrEmpty(text)) shown.Add(text.Replace("\r", "").Replace("\n", " / "));
        }

        private static Matrix4x4 Identity()
        {
            var m = new Matrix4x4();
            m[0] = m[5] = m[10] = m[15] = 1f;
            return m;
        }

        internal static void BeginFrame()
        {
            shown.Clear();
            Event.current = new Event { type = EventType.Repaint };
        }

        internal static void EndFrame()
        {
            if (shown.SequenceEqual(previous)) return;
            if (shown.Count == 0) Engine.Output.WriteLine("[gui]");
            foreach (string line in shown) Engine.Output.WriteLine("[gui] " + line);
            previous = new List<string>(shown);
        }
    }
}

namespace UnityEngine.StandIn
{
    internal static class RenderHooks
    {
        [ModuleInitializer]
        internal static void Register()
        {
            Engine.FrameBegin += GUI.BeginFrame;
            Engine.FrameEnd += GUI.EndFrame;
            Engine.Render += Camera.RenderAll;
        }
    }
}
