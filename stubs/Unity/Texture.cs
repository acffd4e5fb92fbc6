// Stand-in for UnityEngine textures and sprites: pixels held in memory (PNG decoded by StbImageSharp, DXT compression), raw data round-trips.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public partial class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public partial class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public partial class Texture2D : Texture
    {
        TextureFormat fmt;
        int mips;
        byte[] data;
        bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? FullChain(width, height) : 1, linear) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            if (width <= 0 || height <= 0) throw new UnityException($"Failed to create texture because of invalid parameters: {width}x{height}.");
            this.width = width; this.height = height; fmt = textureFormat;
            mips = mipCount <= 0 ? FullChain(width, height) : Math.Min(mipCount, FullChain(width, height));
            data = new byte[TotalSize(fmt, width, height, mips)];
        }

        public TextureFormat format => fmt;
        public int mipmapCount => mips;

        static Texture2D black;
        public static Texture2D blackTexture => black ? black : black = Solid("BlackTexture", new Color32(0, 0, 0, 255));
        static Texture2D Solid(string name, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            var px = new Color32[16];
            Array.Fill(px, c);
            t.SetPixels32(px);
            return t;
        }

        internal static int FullChain(int w, int h) { int n = 1; while (w > 1 || h > 1) { w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); n++; } return n; }
        static bool Block(TextureFormat f) => f == TextureFormat.DXT1 || f == TextureFormat.DXT5;
        static int Bpp(TextureFormat f) => f == TextureFormat.RGBA32 ? 4 : throw new UnityException($"Unsupported texture format {f}.");
        static int LevelSize(TextureFormat f, int w, int h) => Block(f) ? ((w + 3) / 4) * ((h + 3) / 4) * (f == TextureFormat.DXT1 ? 8 : 16) : w * h * Bpp(f);
        static int TotalSize(TextureFormat f, int w, int h, int mips)
        {
            int s = 0;
            for (int i = 0; i < mips; i++) { s += LevelSize(f, w, h); w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); }
            return s;
        }

        void CheckReadable() { if (!readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }

        public byte[] GetRawTextureData() { CheckReadable(); return (byte[])data.Clone(); }
        public void LoadRawTextureData(byte[] raw)
        {
            CheckReadable();
            int need = TotalSize(fmt, width, height, mips);
            if (raw == null || raw.Length < need) throw new UnityException($"LoadRawTextureData: not enough data provided (will result in overread): {raw?.Length ?? 0} < {need}.");
            data = new byte[need];
            Array.Copy(raw, data, need);
        }

        // Level 0 as RGBA, rows from the bottom up.
        public Color32[] GetPixels32()
        {
            CheckReadable();
            int n = width * height;
            var px = new Color32[n];
            if (Block(fmt)) { Dxt.Decode(data, fmt == TextureFormat.DXT5, width, height, px); return px; }
            for (int i = 0; i < n; i++) px[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
            return px;
        }

        internal void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != width * height) throw new UnityException("SetPixels32: array size does not match the texture.");
            if (Block(fmt)) fmt = TextureFormat.RGBA32;
            data = new byte[TotalSize(fmt, width, height, mips)];
            for (int i = 0; i < colors.Length; i++)
            {
                var c = colors[i];
                data[i * 4] = c.r; data[i * 4 + 1] = c.g; data[i * 4 + 2] = c.b; data[i * 4 + 3] = c.a;
            }
            BuildMips();
        }

        // Box-filtered mip levels after level 0 (uncompressed formats).
        void BuildMips()
        {
            if (Block(fmt) || mips <= 1) return;
            int bpp = Bpp(fmt), w = width, h = height, src = 0;
            for (int level = 1; level < mips; level++)
            {
                int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2), dst = src + w * h * bpp;
                for (int y = 0; y < nh; y++)
                    for (int x = 0; x < nw; x++)
                        for (int c = 0; c < bpp; c++)
                        {
                            int sum = 0, cnt = 0;
                            for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 2; dx++)
                                {
                                    int sx = Math.Min(w - 1, x * 2 + dx), sy = Math.Min(h - 1, y * 2 + dy);
                                    sum += data[src + (sy * w + sx) * bpp + c]; cnt++;
                                }
                            data[dst + (y * nw + x) * bpp + c] = (byte)((sum + cnt / 2) / cnt);
                        }
                src = dst; w = nw; h = nh;
            }
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (updateMipmaps) BuildMips();
            if (makeNoLongerReadable) readable = false;
        }

        // Compresses to DXT1 (opaque) or DXT5 (with alpha), every mip level.
        public void Compress(bool highQuality)
        {
            CheckReadable();
            if (Block(fmt)) return;
            var level0 = GetPixels32();
            bool alpha = Array.Exists(level0, p => p.a < 255);
            var target = alpha ? TextureFormat.DXT5 : TextureFormat.DXT1;
            var outData = new byte[TotalSize(target, width, height, mips)];
            int w = width, h = height, src = 0, dst = 0, bpp = Bpp(fmt);
            for (int level = 0; level < mips; level++)
            {
                var px = new Color32[w * h];
                for (int i = 0; i < px.Length; i++) { int o = src + i * bpp; px[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]); }
                Dxt.Encode(px, w, h, alpha, outData, dst);
                src += w * h * bpp; dst += LevelSize(target, w, h);
                w = Math.Max(1, w / 2); h = Math.Max(1, h / 2);
            }
            data = outData; fmt = target;
        }

        internal bool Decode(byte[] bytes)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            width = img.Width; height = img.Height;
            fmt = TextureFormat.RGBA32;
            if (mips > 1) mips = FullChain(img.Width, img.Height);
            readable = true;
            var px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;   // PNG rows run top-down; textures bottom-up
                    px[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            SetPixels32(px);
            return true;
        }
    }

    public static partial class ImageConversion
    {
        // Decodes a PNG (or other image StbImageSharp reads) into the texture, which takes the image's size; false on bad data.
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Decode(data);
    }

    // Block compression: endpoints from the block's extremes, each pixel the nearest palette entry.
    internal static partial class Dxt
    {
        static ushort To565(Color32 c) => (ushort)(((c.r >> 3) << 11) | ((c.g >> 2) << 5) | (c.b >> 3));
        static Color32 From565(ushort v)
        {
            int r = (v >> 11) & 31, g = (v >> 5) & 63, b = v & 31;
            return new Color32((byte)(r * 255 / 31), (byte)(g * 255 / 63), (byte)(b * 255 / 31), 255);
        }
        static Color32 Mix(Color32 a, Color32 b, int wa, int wb, int d) => new Color32((byte)((a.r * wa + b.r * wb) / d), (byte)((a.g * wa + b.g * wb) / d), (byte)((a.b * wa + b.b * wb) / d), 255);

        internal static void Encode(Color32[] px, int w, int h, bool alpha, byte[] o, int at)
        {
            var block = new Color32[16];
            for (int by = 0; by < h; by += 4)
                for (int bx = 0; bx < w; bx += 4)
                {
                    for (int i = 0; i < 16; i++) block[i] = px[Math.Min(h - 1, by + i / 4) * w + Math.Min(w - 1, bx + i % 4)];
                    if (alpha) { EncodeAlpha(block, o, at); at += 8; }
                    EncodeColor(block, o, at); at += 8;
                }
        }

        static void EncodeColor(Color32[] block, byte[] o, int at)
        {
            Color32 mn = new Color32(255, 255, 255, 255), mx = new Color32(0, 0, 0, 255);
            foreach (var c in block)
            {
                mn = new Color32(Math.Min(mn.r, c.r), Math.Min(mn.g, c.g), Math.Min(mn.b, c.b), 255);
                mx = new Color32(Math.Max(mx.r, c.r), Math.Max(mx.g, c.g), Math.Max(mx.b, c.b), 255);
            }
            ushort c0 = To565(mx), c1 = To565(mn);
            if (c0 < c1) (c0, c1) = (c1, c0);
            var pal = Palette(c0, c1);
            uint idx = 0;
            for (int i = 0; i < 16; i++)
            {
                int best = 0, bestD = int.MaxValue;
                for (int k = 0; k < 4; k++)
                {
                    int dr = pal[k].r - block[i].r, dg = pal[k].g - block[i].g, db = pal[k].b - block[i].b, d = dr * dr + dg * dg + db * db;
                    if (d < bestD) { bestD = d; best = k; }
                }
                idx |= (uint)best << (i * 2);
            }
            o[at] = (byte)c0; o[at + 1] = (byte)(c0 >> 8); o[at + 2] = (byte)c1; o[at + 3] = (byte)(c1 >> 8);
            for (int i = 0; i < 4; i++) o[at + 4 + i] = (byte)(idx >> (i * 8));
        }

        static Color32[] Palette(ushort c0, ushort c1)
        {
            Color32 a = From565(c0), b = From565(c1);
            return c0 > c1 ? new[] { a, b, Mix(a, b, 2, 1, 3), Mix(a, b, 1, 2, 3) } : new[] { a, b, Mix(a, b, 1, 1, 2), new Color32(0, 0, 0, 0) };
        }

        static byte[] AlphaPalette(byte a0, byte a1)
        {
            var p = new byte[8]; p[0] = a0; p[1] = a1;
            if (a0 > a1) for (int i = 1; i < 7; i++) p[i + 1] = (byte)(((7 - i) * a0 + i * a1) / 7);
            else { for (int i = 1; i < 5; i++) p[i + 1] = (byte)(((5 - i) * a0 + i * a1) / 5); p[6] = 0; p[7] = 255; }
            return p;
        }

        static void EncodeAlpha(Color32[] block, byte[] o, int at)
        {
            byte mn = 255, mx = 0;
            foreach (var c in block) { mn = Math.Min(mn, c.a); mx = Math.Max(mx, c.a); }
            var pal = AlphaPalette(mx, mn);
            ulong bits = 0;
            for (int i = 0; i < 16; i++)
            {
                int best = 0, bestD = int.MaxValue;
                for (int k = 0; k < 8; k++) { int d = Math.Abs(pal[k] - block[i].a); if (d < bestD) { bestD = d; best = k; } }
                bits |= (ulong)best << (i * 3);
            }
            o[at] = mx; o[at + 1] = mn;
            for (int i = 0; i < 6; i++) o[at + 2 + i] = (byte)(bits >> (i * 8));
        }

        internal static void Decode(byte[] d, bool alpha, int w, int h, Color32[] px)
        {
            int at = 0;
            for (int by = 0; by < h; by += 4)
                for (int bx = 0; bx < w; bx += 4)
                {
                    byte[] ap = null; ulong abits = 0;
                    if (alpha)
                    {
                        ap = AlphaPalette(d[at], d[at + 1]);
                        for (int i = 0; i < 6; i++) abits |= (ulong)d[at + 2 + i] << (i * 8);
                        at += 8;
                    }
                    ushort c0 = (ushort)(d[at] | d[at + 1] << 8), c1 = (ushort)(d[at + 2] | d[at + 3] << 8);
                    var pal = alpha ? Palette(Math.Max(c0, c1), Math.Min(c0, c1)) : Palette(c0, c1);
                    uint idx = (uint)(d[at + 4] | d[at + 5] << 8 | d[at + 6] << 16 | d[at + 7] << 24);
                    at += 8;
                    for (int i = 0; i < 16; i++)
                    {
                        int x = bx + i % 4, y = by + i / 4;
                        if (x >= w || y >= h) continue;
                        var c = pal[(idx >> (i * 2)) & 3];
                        if (alpha) c.a = ap[(abits >> (i * 3)) & 7];
                        px[y * w + x] = c;
                    }
                }
        }
    }

    public sealed partial class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            // The pivot is given as a fraction of the rect and kept in pixels.
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name };
        }
    }
}
