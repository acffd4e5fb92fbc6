// Stand-in for UnityEngine IMGUI: GUI calls record what was drawn this frame, so a host can print it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { Repaint = 7 }
    public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4 }
    public enum FontStyle { Normal = 0, Bold = 1 }

    public partial class Event
    {
        public EventType type { get; internal set; }
        public static Event current { get; internal set; }
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; wordWrap = other.wordWrap; fontSize = other.fontSize; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static partial class GUI
    {
        // For the host: one record per Label/DrawTextureWithTexCoords call since this frame's OnGUI began.
        public sealed partial class DrawRecord
        {
            public string Kind;
            public string Text;
            public Texture Texture;
            public Rect Position;
            public Rect TexCoords;
            public Color Color;
            public override string ToString() => Text != null ? $"{Kind} \"{Text}\" at {Position} colour {Color}" : $"{Kind} {Texture?.name} {TexCoords} at {Position} colour {Color}";
        }

        public static readonly List<DrawRecord> Drawn = new List<DrawRecord>();
        public static Color color { get; set; } = Color.white;
        static GUISkin defaultSkin;

        public static GUISkin skin => defaultSkin ??= ScriptableObject.CreateInstance<GUISkin>();

        /// <summary>
        /// The style argument is ignored here, unlike Unity, which lays out and draws the text with
        /// it. Only the position, text and current GUI.color are recorded.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
            => Drawn.Add(new DrawRecord { Kind = "Label", Text = text, Position = position, Color = color });
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
            => Drawn.Add(new DrawRecord { Kind = "DrawTextureWithTexCoords", Texture = image, Position = position, TexCoords = texCoords, Color = color });

        internal static void BeginFrame() => Drawn.Clear();
    }
}
