using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace SlayerMod {
    /// <summary>
    /// Three randomly picked haiku lines, voiced one after the other, each drawn as an outlined vertical column of glyphs
    /// from one font sheet with its subtitle along the bottom, closing on a sign-off clip.
    /// </summary>
    public class SlayerHaiku : MonoBehaviour {
        private const int Lines = 3;
        private const float LineGap = 0.25f, FadeIn = 0.25f, Hold = 1.5f, FadeOut = 0.7f;
        private const float VoiceVolume = 0.9f;
        private const string SignOff = "xvsly041"; // 2.5 seconds
        /// <summary>
        /// Fixed in the timing, unlike the voiced lines, whose lengths are asked of SlayerAudio.
        /// </summary>
        private const float SignOffLength = 2.5f;
        /// <summary>Each line in its own vertical column.</summary>
        private const float FirstColumn = 0.77f, ColumnGap = 0.115f, Top = 0.06f;
        /// <summary>Height of the tallest glyph relative to the screen height, and the advance per glyph relative to its height.</summary>
        private const float GlyphHeight = 0.105f, GlyphSpacing = 0.93f;
        /// <summary>The dark halo around every stroke, relative to the screen height.</summary>
        private const float Outline = 0.0035f;
        /// <summary>Subtitle position, box height and font size, relative to the screen height.</summary>
        private const float SubtitleY = 0.89f, SubtitleHeight = 0.05f, SubtitleSize = 0.03f;
        private static readonly Color Ink = new Color(1f, 0.27f, 0.05f), Edge = new Color(0.12f, 0.01f, 0f);
        private static readonly Dictionary<char, Glyph> Glyphs = new Dictionary<char, Glyph>();
        private static Texture2D _page;
        private static readonly List<string[]> Haikus = new List<string[]>();
        /// <summary>
        /// Starts at 1, so an empty font still gives a nonzero divisor in DrawColumn.
        /// </summary>
        private static float _tallest = 1f;
        private static SlayerHaiku _instance;

        /// <summary>Whether a haiku is on screen right now.</summary>
        public static bool Showing => _instance && _instance._showing;

        /// <summary>
        /// Start time of each line, measured from Show, plus one extra slot for the sign-off.
        /// </summary>
        private readonly float[] _lineAt = new float[Lines + 1];
        private readonly string[][] _rows = new string[Lines][];
        private bool _showing, _warm;
        private float _shownAt, _endsAt;
        private int _spoken;
        private GUIStyle _style;

        /// <summary>Without the haiku files nothing is loaded and nothing is shown.</summary>
        public static void Load(string dataDir) {
            var haikuFile = Path.Combine(dataDir, "haiku.txt");
            var font = Path.Combine(dataDir, "haiku_font.txt");
            var page = Path.Combine(dataDir, "haiku_font.png");
            if (!File.Exists(haikuFile) || !File.Exists(font) || !File.Exists(page)) return;
            foreach (var line in File.ReadAllLines(haikuFile)) {
                var f = line.Split('\t');
                // A row has seven tab-separated fields: clip number, three column texts, three
                // subtitles. Rows with any other count are dropped.
                if (f.Length == Lines * 2 + 1) Haikus.Add(f);
            }
            _page = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "texSlayerHaikuFont", wrapMode = TextureWrapMode.Clamp };
            _page.LoadImage(File.ReadAllBytes(page));
            foreach (var line in File.ReadAllLines(font)) {
                var f = line.Split(' ');
                float Field(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
                var x = Field(1); var y = Field(2); var w = Field(3); var h = Field(4);
                Glyphs[(char)int.Parse(f[0], CultureInfo.InvariantCulture)] =
                    new Glyph { Uv = new Rect(x / _page.width, 1f - (y + h) / _page.height, w / _page.width, h / _page.height), Width = w, Height = h };
                _tallest = Mathf.Max(_tallest, h);
            }
            // The host is created at load, so OnGUI can warm up before the first Show.
            Instance();
        }

        private static SlayerHaiku Instance() {
            if (_instance) return _instance;
            var host = new GameObject("SlayerHaiku");
            DontDestroyOnLoad(host);
            return _instance = host.AddComponent<SlayerHaiku>();
        }

        public static void Show(float delay = 0.3f) {
            if (Haikus.Count == 0) return;
            Instance().Begin(delay);
        }
        private void Begin(float delay) {
            // Each line is drawn from its own random row, so one showing can mix lines of
            // different haiku.
            for (var l = 0; l < Lines; l++) _rows[l] = Haikus[UnityEngine.Random.Range(0, Haikus.Count)];
            _showing = true;
            enabled = true;
            _shownAt = Time.unscaledTime;
            _spoken = 0;
            var at = delay;
            // Example: delay 0.3 and 2-second clips give starts 0.3, 2.55 and 4.8, the sign-off at
            // 7.05, and an end at 11.75.
            for (var l = 0; l < Lines; l++) { _lineAt[l] = at; at += SlayerAudio.Length(LineClip(l)) + LineGap; }
            _lineAt[Lines] = at; // sign-off
            _endsAt = at + SignOffLength + Hold + FadeOut;
        }

        /// <summary>Voice clip id of this line's haiku.</summary>
        private string LineClip(int line) => "xh" + ((line + 1) * 100 + int.Parse(_rows[line][0], CultureInfo.InvariantCulture)).ToString();

        private void Update() {
            // _spoken runs from 0 to Lines. The last slot is the sign-off, and nothing plays after
            // it.
            if (!_showing || _spoken > Lines || Time.unscaledTime - _shownAt < _lineAt[_spoken]) return;
            var cam = Camera.main;
            SlayerAudio.Play(_spoken < Lines ? LineClip(_spoken) : SignOff,
                cam ? cam.transform.position : transform.position, VoiceVolume * SlayerPassive.Loudness);
            _spoken++;
        }

        private void OnGUI() {
            if (!_warm) {
                // Draw everything once on the first repaint, so the first haiku doesn't hitch.
                if (Event.current.type == EventType.Repaint) Warm();
                return;
            }
            if (!_showing) return;
            var now = Time.unscaledTime - _shownAt;
            // Disabling stops both Update and OnGUI until the next Show enables them again.
            if (now > _endsAt) { _showing = false; enabled = false; return; }
            // Everything fades out together over the last FadeOut seconds. Before that, fade
            // clamps to 1.
            var fade = Mathf.Clamp01((_endsAt - now) / FadeOut);
            var revealed = -1;
            for (var l = 0; l < Lines; l++) {
                // Each column fades in over FadeIn seconds from its own start. Lines not yet due
                // come out at 0 and are skipped.
                var f = Mathf.Clamp01((now - _lineAt[l]) / FadeIn) * fade;
                if (f <= 0f) continue;
                revealed = l;
                // Columns step leftwards by a share of the screen height. At 1920×1080 they sit at
                // x 1478.4, 1354.2 and 1230.
                DrawColumn(_rows[l][1 + l], Screen.width * FirstColumn - Screen.height * ColumnGap * l, f);
            }
            // Only the newest revealed line shows its subtitle.
            if (revealed >= 0) DrawSubtitle(_rows[revealed][1 + Lines + revealed], fade);
            // GUI.color is global state, so it is reset for any later OnGUI drawing.
            GUI.color = Color.white;
        }

        /// <summary>Touch every style, texture and glyph the haiku needs, so none of it lands between two words.</summary>
        private void Warm() {
            _warm = true;
            // Once warmed, the component stays enabled only while a haiku is already showing.
            enabled = _showing;
            if (Haikus.Count == 0) return;
            var seen = new HashSet<char>();
            foreach (var row in Haikus)
                for (var l = Lines + 1; l < row.Length; l++) seen.UnionWith(row[l]);
            DrawSubtitle(new string(new List<char>(seen).ToArray()), 0f);
            // Every glyph shares the one sheet texture, so drawing a single column is enough to
            // use it.
            DrawColumn(Haikus[0][1], Screen.width * FirstColumn, 0f);
            GUI.color = Color.white;
        }

        /// <summary>One line as a vertical column of glyphs, outlined by eight offset copies in the edge colour.</summary>
        private static void DrawColumn(string line, float x, float alpha) {
            // Scales the tallest glyph to GlyphHeight of the screen. At 1080 pixels with a tallest
            // glyph of 64, per is 113.4 / 64 = 1.771875.
            var per = Screen.height * GlyphHeight / _tallest;
            var step = Screen.height * Outline;
            var y = Screen.height * Top;
            foreach (var c in line) {
                // Characters missing from the font are skipped and take no space in the column.
                if (!Glyphs.TryGetValue(c, out var g)) continue;
                var r = new Rect(x - g.Width * per * 0.5f, y, g.Width * per, g.Height * per);
                GUI.color = new Color(Edge.r, Edge.g, Edge.b, alpha);
                // The eight neighbours, excluding the centre, form the halo, and the ink is drawn
                // on top of it.
                for (var dx = -1; dx <= 1; dx++)
                    for (var dy = -1; dy <= 1; dy++)
                        if (dx != 0 || dy != 0) GUI.DrawTextureWithTexCoords(new Rect(r.x + dx * step, r.y + dy * step, r.width, r.height), _page, g.Uv);
                GUI.color = new Color(Ink.r, Ink.g, Ink.b, alpha);
                GUI.DrawTextureWithTexCoords(r, _page, g.Uv);
                y += g.Height * per * GlyphSpacing;
            }
        }

        /// <summary>The subtitle along the bottom of the screen, with a drop shadow.</summary>
        private void DrawSubtitle(string text, float alpha) {
            // GUI.skin can only be read inside OnGUI, so the style is built here on first use.
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false };
            _style.fontSize = Mathf.RoundToInt(Screen.height * SubtitleSize);
            var area = new Rect(0f, Screen.height * SubtitleY, Screen.width, Screen.height * SubtitleHeight);
            GUI.color = new Color(0f, 0f, 0f, alpha);
            // The shadow is offset by a fixed 1.5 pixels at every resolution.
            GUI.Label(new Rect(area.x + 1.5f, area.y + 1.5f, area.width, area.height), text, _style);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Label(area, text, _style);
        }

        /// <summary>Sheet UVs and pixel size of one glyph.</summary>
        private struct Glyph { public Rect Uv; public float Width; public float Height; }
    }
}
