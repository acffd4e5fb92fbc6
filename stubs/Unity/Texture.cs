// Stand-in for UnityEngine textures and sprites: pixels held in memory (PNG decoded by StbImageSharp, kept uncompressed), raw data round-trips.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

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

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? FullChain(width, height) : 1, linear) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            this.width = width; this.height = height; fmt = textureFormat; mips = mipCount;
            // Only level 0 is stored, at four bytes a pixel whatever the format or mip count, so
            // raw data is width × height × 4 bytes; Unity's raw data for a mipmapped texture also
            // holds the smaller levels.
            data = new byte[width * height * 4];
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

        public byte[] GetRawTextureData() => (byte[])data.Clone();
        // Too few bytes for the size is an error: the texture cache rebuilds a truncated file on it.
        public void LoadRawTextureData(byte[] raw) =>
            data = raw.Length >= width * height * 4 ? (byte[])raw.Clone() : throw new ArgumentException("not enough texture data");

        // Level 0 as RGBA, rows from the bottom up.
        public Color32[] GetPixels32()
        {
            int n = width * height;
            var px = new Color32[n];
            for (int i = 0; i < n; i++) px[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
            return px;
        }

        internal void SetPixels32(Color32[] colors)
        {
            data = new byte[colors.Length * 4];
            for (int i = 0; i < colors.Length; i++)
            {
                var c = colors[i];
                data[i * 4] = c.r; data[i * 4 + 1] = c.g; data[i * 4 + 2] = c.b; data[i * 4 + 3] = c.a;
            }
        }

        /// <summary>
        /// Empty here: Unity uploads the pixels, rebuilds mipmaps when asked and, with
        /// makeNoLongerReadable, frees the CPU copy, while this stub keeps the pixels readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Pixels stay uncompressed here, so the texture keeps its format and data.
        public void Compress(bool highQuality) { }

        internal bool Decode(byte[] bytes)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            width = img.Width; height = img.Height;
            fmt = TextureFormat.RGBA32;
            if (mips > 1) mips = FullChain(img.Width, img.Height);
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

    public sealed partial class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// pixelsPerUnit is ignored here; Unity uses it to size the sprite in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            // The pivot is given as a fraction of the rect and kept in pixels.
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name };
        }
    }
}
