using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Path = System.IO.Path;
using SimpleJSON;
using Object = UnityEngine.Object;

// Decoded (and optionally compressed) textures are cached on disk as raw pixel data, so later loads skip decoding the PNG.
namespace SlayerMod;

public static class TextureCache
{
    // The cache file's format version: a file with another version is rebuilt.
    private const int Version = 1;
    /// <summary>
    /// Under BepInEx's cache folder; a missing file only means one rebuild.
    /// </summary>
    private static readonly string Dir = Path.Combine(BepInEx.Paths.CachePath, "Slayer", "textures");

    // A picture from its .png, read from the cache if it holds a current copy, otherwise decoded and cached.
    public static Texture2D Load(string png, bool linear, bool compress)
    {
        string name = Path.GetFileNameWithoutExtension(png);
        var source = new FileInfo(png);

        // The PNG's own folder goes in front because file names repeat across folders.
        string cached = Path.Combine(Dir,
            Path.GetFileName(Path.GetDirectoryName(png)) + "_" + name + "_" + (linear ? "linear" : "srgb") + "_" + (compress ? "dxt" : "raw") + ".bin");
        // Linear and compressed variants get separate files: fx/slash.png, linear and compressed,
        // caches as fx_slash_linear_dxt.bin.
        Texture2D tex = Read(cached, source, name, linear);
        if (tex) return tex;

        tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name };
        // LoadImage replaces the placeholder size with the decoded PNG's.
        tex.LoadImage(File.ReadAllBytes(png));
        // Compressed before the write so the cache holds compressed pixels and later loads skip
        // compression too.
        if (compress) tex.Compress(true);
        Write(cached, source, tex); // The finished pixels, before the upload has freed any of them.
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    // From the cache, or null if there isn't one worth reading — a file whose header doesn't match the PNG's size and time no longer belongs to it, and any failure while reading means the file can't be trusted.
    private static Texture2D Read(string cached, FileInfo source, string name, bool linear)
    {
        if (!File.Exists(cached)) return null;
        Texture2D tex = null;
        try
        {
            using var reader = new BinaryReader(File.OpenRead(cached));
            // Fields must be read in the order Write puts them. Replacing or touching the PNG
            // changes its size or time, so its old cache is ignored.
            if (reader.ReadInt32() != Version || reader.ReadInt64() != source.Length ||
                reader.ReadInt64() != source.LastWriteTimeUtc.Ticks) return null;

            var format = (TextureFormat)reader.ReadInt32();
            int width = reader.ReadInt32();
            int height = reader.ReadInt32();
            int mips = reader.ReadInt32();
            tex = new Texture2D(width, height, format, mips, linear) { name = name };
            // The pixels are length-prefixed: a truncated file yields too few bytes, the load
            // throws, and the catch rebuilds.
            tex.LoadRawTextureData(reader.ReadBytes(reader.ReadInt32()));
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return tex;
        }
        catch (Exception e)
        {
            SlayerPlugin.Log.LogWarning($"texture cache: rebuilding {name}: {e.Message}");
            // A half-built texture is destroyed rather than left behind.
            if (tex) Object.Destroy(tex);
            return null;
        }
    }

    private static void Write(string cached, FileInfo source, Texture2D tex)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Pixels are fetched before the file is created, so a failure here leaves no empty
            // cache file.
            byte[] pixels = tex.GetRawTextureData();
            using (var writer = new BinaryWriter(File.Create(cached)))
            {
                writer.Write(Version);
                writer.Write(source.Length);
                writer.Write(source.LastWriteTimeUtc.Ticks);
                // Format, size and mip count let Read rebuild a texture of the same shape without
                // the PNG.
                writer.Write((int)tex.format);
                writer.Write(tex.width);
                writer.Write(tex.height);
                writer.Write(tex.mipmapCount);
                writer.Write(pixels.Length);
                writer.Write(pixels);
            }
        }
        catch (Exception e)
        {
            // A cache that can't be written is merely slow, so this must not stop the load.
            SlayerPlugin.Log.LogWarning($"texture cache: couldn't save {tex.name}: {e.Message}");
        }
    }
}
