// Stand-in for Unity UI and TextMesh Pro: rect transforms, layout storage, and text measured with a fixed advance per character.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace UnityEngine
{
    // Anchors and offsets relative to the parent's rect; a rect transform without a rect-transform parent measures sizeDelta.
    public sealed partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// Fixed at the centre here, with no setter; Unity lets the pivot be set.
        /// </summary>
        public Vector2 pivot { get; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public partial class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class LayoutElement : EventSystems.UIBehaviour
    {
        public int layoutPriority { get; set; } = 1;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257 }
    public enum TextOverflowModes { Overflow = 0, Linked = 6 }

    public partial class TMP_Asset : ScriptableObject { }
    public partial class TMP_FontAsset : TMP_Asset { }
    public partial class TMP_SpriteAsset : TMP_Asset { }
    public partial class TMP_StyleSheet : ScriptableObject { }

    // Measuring: every character advances 0.5 × fontSize and a line is 1.2 × fontSize tall; words wrap at the width left between the margins.
    public abstract partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        internal const float Advance = 0.5f, LineHeight = 1.2f;

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TMP_StyleSheet styleSheet { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public Vector4 margin { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TMP_Text linkedTextComponent { get; set; }

        static readonly Regex Tags = new Regex("<[^<>]*>");

        /// <summary>
        /// lineSpacing, paragraphSpacing and the font play no part in this measure, though TMP's
        /// preferred height grows with line and paragraph spacing.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            // Every span between angle brackets is dropped here, whereas TMP removes only tags it
            // recognises and shows the rest as text.
            if (richText) text = Tags.Replace(text, "");
            float adv = Advance * fontSize;
            float room = width - margin.x - margin.z;
            int perLine = enableWordWrapping && room > 0f ? Math.Max(1, (int)Math.Floor(room / adv + 1e-4f)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (var paragraph in text.Split('\n'))
            {
                int used = 0;
                lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    int len = word.Length;
                    int need = used == 0 ? len : used + 1 + len;
                    if (need <= perLine) { used = need; }
                    else
                    {
                        if (used > 0) { widest = Math.Max(widest, used); lines++; }
                        // A word longer than a line breaks across lines.
                        while (len > perLine) { widest = Math.Max(widest, perLine); lines++; len -= perLine; }
                        used = len;
                    }
                }
                widest = Math.Max(widest, used);
            }
            return new Vector2(widest * adv + margin.x + margin.z, lines * LineHeight * fontSize + margin.y + margin.w);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
