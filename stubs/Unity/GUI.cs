// Stand-in for UnityEngine IMGUI: GUI calls record what was drawn this frame, so a host can print it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8 }

    public partial class Event
    {
        public EventType type { get; set; }
        public static Event current { get; set; }
    }

    public static partial class GUI
    {
        // One record per Label/DrawTexture call since the frame's OnGUI began.
        public sealed partial class DrawRecord
        {
            public string Kind;
            public string Text;
            public Texture Texture;
            public Rect Position;
            public Rect TexCoords;
            public Color Color;
            public override string ToString() => Text != null ? $"{Kind} \"{Text}\" at {Position}" : $"{Kind} {Texture?.name} at {Position}";
        }

        public static readonly List<DrawRecord> Drawn = new List<DrawRecord>();
        public static Color color { get; set; } = Color.white;

        internal static void BeginFrame() => Drawn.Clear();
    }
}
