using HarmonyLib;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SlayerMod
{
    // The selection screen's hover panel is a single TMP text element that can only grow
    // downwards, so on screens with few taller abilities its description reaches past the
    // bottom edge. When a description would get taller than what the screen can show, the
    // text moves into a second element and the two are laid at half the height each,
    // side by side, with smaller type only where that still doesn't fit.
    //
    // The panel is re-laid out by the game's own layout system, so instead of fighting it
    // every frame the panel's extra width is added once: the game's layout settings on the
    // panel item stay in force. Joining reverses the same one-shot changes.
    public class HoverColumns : MonoBehaviour
    {
        private const float MaxHeight = 380f;
        private const float Widen = 130f;
        private const float Gap = 28f;

        /// <summary>
        /// Scale factors tried in order until the taller column fits. If none fits, the last one
        /// (0.76 of the base size) stays.
        /// </summary>
        private static readonly float[] Sizes = { 1f, 0.92f, 0.84f, 0.76f };

        private TMP_Text _text;
        private TextMeshProUGUI _second;
        private RectTransform _panel;
        private LayoutElement _layout;
        private float _fontSize;
        private float _panelRight;
        private float _width;
        private string _laidOut;
        private bool _split;

        public static void Hook()
        {
            new Harmony("com.garnenor.slayer.hovercolumns").Patch(
                AccessTools.Method(typeof(CharacterSelectController), "RebuildStrip"),
                postfix: new HarmonyMethod(typeof(HoverColumns), nameof(Attach)));
        }

        /// <summary>
        /// Harmony fills skillStrip by matching the patched method's parameter name, so the two
        /// names must match. RebuildStrip can run again for the same strip, so the check below
        /// prevents a second component.
        /// </summary>
        private static void Attach(RectTransform skillStrip)
        {
            LanguageTextMeshController controller =
                skillStrip.GetComponent<HGButton>()?.hoverLanguageTextMeshController;
            if (controller && controller.GetComponent<TMP_Text>() && !controller.GetComponent<HoverColumns>())
            {
                controller.gameObject.AddComponent<HoverColumns>();
            }
        }

        private void Awake()
        {
            _text = GetComponent<TMP_Text>();
            _panel = transform.parent as RectTransform;
            // The base size and panel edge are read once, before any split, so Join can restore
            // them. Split sets the widened edge from _panelRight each time, so repeated splits
            // don't add up.
            _fontSize = _text.fontSize;
            if (_panel)
            {
                _panelRight = _panel.offsetMax.x;
            }
            _layout = gameObject.AddComponent<LayoutElement>();
            // This outranks the default priority of 1, so while enabled its preferred sizes
            // override the text's own.
            _layout.layoutPriority = 2;
            _layout.enabled = false;
        }

        private void LateUpdate()
        {
            if (!_text || _text.text == _laidOut)
            {
                return;
            }
            _laidOut = _text.text;

            // Joining first restores the base font size, so the height test measures the unshrunk
            // text. While split, the rect may still hold the widened column until the layout
            // rebuilds, so the width is read only while joined.
            if (_split)
            {
                Join();
            }
            else
            {
                _width = _text.rectTransform.rect.width;
            }
            if (string.IsNullOrEmpty(_laidOut) || _text.GetPreferredValues(_laidOut, _width, 0f).y <= MaxHeight)
            {
                return;
            }
            Split();
        }

        private void Split()
        {
            _split = true;
            float column = _width + Widen;
            // Example: a 300-wide text gives a 430 column and halves of 201.
            float half = (column - Gap) / 2f;
            float firstHeight = 0f;
            float secondHeight = 0f;
            foreach (float size in Sizes)
            {
                _text.fontSize = _fontSize * size;
                (firstHeight, secondHeight) = Columns(half);
                if (secondHeight <= MaxHeight)
                {
                    break;
                }
            }

            TextMeshProUGUI second = Second();
            second.fontSize = _text.fontSize;
            // The second element covers the same rect; its left margin puts its text in the right
            // half.
            second.margin = new Vector4(half + Gap, 0f, 0f, 0f);
            second.gameObject.SetActive(true);

            // The layout makes the element secondHeight tall, and this bottom margin leaves the
            // first column firstHeight of it. Text past that flows into the linked element.
            // Columns never returns a second height below the first, so this margin is never
            // negative.
            _text.margin = new Vector4(0f, 0f, half + Gap, secondHeight - firstHeight);
            _text.overflowMode = TextOverflowModes.Linked;
            _text.linkedTextComponent = second;
            _layout.preferredWidth = column;
            _layout.preferredHeight = secondHeight;
            _layout.enabled = true;
            if (_panel)
            {
                _panel.offsetMax = new Vector2(_panelRight + Widen, _panel.offsetMax.y);
            }
        }

        // Splits on the blank lines - the paragraphs separate themselves best.
        // Every column keeps a line and a half of headroom, so small differences in
        // how the engine measures don't clip the last line.
        private (float, float) Columns(float column)
        {
            float Height(string text) => _text.GetPreferredValues(text, column, 0f).y;

            float halfLine = (Height("A\nA") - Height("A")) * 1.5f;
            float total = Height(_laidOut);
            // Trailing newlines are trimmed so they don't produce an empty last paragraph.
            string[] paragraphs = _laidOut.TrimEnd('\n').Split(new[] { "\n\n" }, System.StringSplitOptions.None);

            (float, float) best = (total / 2f + halfLine, total / 2f + halfLine);
            for (int split = 1; split < paragraphs.Length; split++)
            {
                float first = Height(string.Join("\n\n", paragraphs, 0, split)) + halfLine;
                // This is the taller of the two columns, which the loop minimises. Example: total
                // 500, first paragraphs 200, headroom 30 gives first 230, rest 300, result 300.
                float second = Mathf.Max(first, total - first + halfLine);
                if (split == 1 || second < best.Item2)
                {
                    best = (first, second);
                }
            }
            return best;
        }

        private void Join()
        {
            _split = false;
            _text.linkedTextComponent = null;
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.margin = Vector4.zero;
            _text.fontSize = _fontSize;
            _layout.enabled = false;
            if (_second)
            {
                _second.gameObject.SetActive(false);
            }
            if (_panel)
            {
                _panel.offsetMax = new Vector2(_panelRight, _panel.offsetMax.y);
            }
        }

        private TextMeshProUGUI Second()
        {
            if (_second)
            {
                return _second;
            }
            RectTransform rect = new GameObject("SecondColumn", typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // The anchors stretch it over the first text's rect, so both columns share one height.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            _second = rect.gameObject.AddComponent<TextMeshProUGUI>();
            _second.font = _text.font;
            _second.fontSharedMaterial = _text.fontSharedMaterial;
            _second.color = _text.color;
            _second.styleSheet = _text.styleSheet;
            _second.spriteAsset = _text.spriteAsset;
            _second.alignment = _text.alignment;
            _second.lineSpacing = _text.lineSpacing;
            _second.paragraphSpacing = _text.paragraphSpacing;
            _second.richText = true;
            _second.enableWordWrapping = true;
            // It doesn't intercept pointer events meant for the hover panel.
            _second.raycastTarget = false;
            return _second;
        }
    }
}
