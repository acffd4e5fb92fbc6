// Stand-in for Unity rendering types: shaders, materials, property blocks, meshes, renderers and cameras as plain storage.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum ColorSpace { Gamma = 0, Linear = 1 }
    public enum SkinQuality { Auto = 0, Bone4 = 4 }
    public enum PrimitiveType { Sphere = 0 }

    public static partial class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; } = ColorSpace.Gamma;
    }

    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();

        internal Shader(string name) { this.name = name; }
        public bool isSupported => true;
        // Every shader name is found: the stand-in player has them all, one shader object per name.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!known.TryGetValue(name, out var s) || !s) known[name] = s = new Shader(name);
            return s;
        }
    }

    // Named values shared by materials and property blocks.
    [Serializable]
    internal sealed partial class PropertyTable
    {
        public Dictionary<string, object> values = new Dictionary<string, object>();
        public T Get<T>(string name, T fallback) => values.TryGetValue(name, out var v) && v is T t ? t : fallback;
        public void CopyFrom(PropertyTable o) => values = new Dictionary<string, object>(o.values);
    }

    public partial class Material : Object
    {
        internal PropertyTable props = new PropertyTable();
        internal HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            props.CopyFrom(source.props);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public Color color { set => SetColor("_Color", value); }
        public Texture mainTexture { get => props.Get<Texture>("_MainTex", null); set => SetTexture("_MainTex", value); }

        // A property exists once this material (or the material it was copied from) holds a value for it.
        public bool HasProperty(string name) => props.values.ContainsKey(name);
        public void SetFloat(string name, float value) => props.values[name] = value;
        public void SetColor(string name, Color value) => props.values[name] = (Vector4)value;
        public void SetVector(string name, Vector4 value) => props.values[name] = value;
        public Vector4 GetVector(string name) => props.Get(name, Vector4.zero);
        public void SetTexture(string name, Texture value) => props.values[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal PropertyTable props = new PropertyTable();
        public void SetFloat(string name, float value) => props.values[name] = value;
        public void SetVector(string name, Vector4 value) => props.values[name] = value;
    }

    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    // Storage; after UploadMeshData(true) the CPU copy is gone and changes log an error.
    public sealed partial class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
        Vector4[] tans = Array.Empty<Vector4>();
        // UV channels 0 and 1, kept as four components; Vector2 UVs fill x and y.
        Vector4[][] uvs = { Array.Empty<Vector4>(), Array.Empty<Vector4>() };
        Color[] cols = Array.Empty<Color>();
        BoneWeight[] weights = Array.Empty<BoneWeight>();
        Matrix4x4[] binds = Array.Empty<Matrix4x4>();
        int[] tris = Array.Empty<int>();
        bool readable = true;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        bool Writable()
        {
            if (!readable) Debug.LogError($"Not allowed to change mesh '{name}' (isReadable is false)");
            return readable;
        }
        static T[] Copy<T>(T[] a) => (T[])(a ?? Array.Empty<T>()).Clone();

        public Vector3[] vertices { set { if (Writable()) verts = Copy(value); } }
        public Vector3[] normals { set { if (Writable()) norms = Copy(value); } }
        public Vector4[] tangents { set { if (Writable()) tans = Copy(value); } }
        public Vector2[] uv { set { if (Writable()) uvs[0] = Array.ConvertAll(value ?? Array.Empty<Vector2>(), v => (Vector4)v); } }
        public Color32[] colors32 { set { if (Writable()) cols = Array.ConvertAll(value ?? Array.Empty<Color32>(), c => (Color)c); } }
        public BoneWeight[] boneWeights { set { if (Writable()) weights = Copy(value); } }
        public Matrix4x4[] bindposes { set => binds = Copy(value); }
        public int[] triangles { set => SetTriangles(value, 0); }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetColors(List<Color> c) { if (Writable()) cols = c.ToArray(); }
        public void SetUVs(int channel, List<Vector2> list) => SetUVs(channel, list.ConvertAll(v => (Vector4)v));
        public void SetUVs(int channel, List<Vector4> list)
        {
            if (channel < 0 || channel > 1) throw new ArgumentOutOfRangeException(nameof(channel), "The stand-in keeps UV channels 0 and 1.");
            if (Writable()) uvs[channel] = list.ToArray();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        // One submesh. Indices must be whole triangles, inside the vertex array and, for 16-bit meshes, below 65536; otherwise it logs an error and keeps the old ones.
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (!Writable()) return;
            if (submesh != 0) throw new ArgumentOutOfRangeException(nameof(submesh), "The stand-in keeps one submesh.");
            triangles ??= Array.Empty<int>();
            if (triangles.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            foreach (var i in triangles)
            {
                if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
                if (indexFormat == IndexFormat.UInt16 && i > ushort.MaxValue) { Debug.LogError("Failed setting triangles. 16-bit indices can't address more than 65535 vertices."); return; }
            }
            tris = (int[])triangles.Clone();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 mn = verts[0], mx = verts[0];
            foreach (var v in verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            var b = new Bounds(); b.SetMinMax(mn, mx); bounds = b;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }
    }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        internal PropertyTable block = new PropertyTable();

        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) block.values.Clear(); else block.CopyFrom(properties.props); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.props.CopyFrom(block);
    }

    public sealed partial class MeshRenderer : Renderer { }

    public sealed partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public Bounds localBounds { get; set; }
    }

    public sealed partial class Camera : Behaviour
    {
        static Camera mainCamera;
        // The host sets the main camera; a destroyed one reads as null.
        public static Camera main { get => mainCamera ? mainCamera : null; set => mainCamera = value; }
        public float farClipPlane { get; } = 1000f;
    }

    public static partial class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public sealed partial class GameObject
    {
        // A sphere of radius 0.5 with a mesh, a renderer and a sphere collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = SphereMesh();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<SphereCollider>();
            return go;
        }

        static Mesh sphere;
        static Mesh SphereMesh()
        {
            if (sphere) return sphere;
            const int rings = 12, segments = 24;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s <= segments; s++)
                {
                    float th = Mathf.PI * r / rings, ph = 2f * Mathf.PI * s / segments;
                    verts.Add(new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.5f);
                    uvs.Add(new Vector2(s / (float)segments, 1f - r / (float)rings));
                }
            var tris = new List<int>();
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    int a = r * (segments + 1) + s, b = a + segments + 1;
                    tris.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                }
            sphere = new Mesh { name = "Sphere" };
            sphere.SetVertices(verts);
            sphere.SetUVs(0, uvs);
            sphere.SetTriangles(tris, 0);
            sphere.RecalculateNormals();
            sphere.RecalculateBounds();
            return sphere;
        }
    }

    // The stand-in bundle is a text file listing asset paths, one a line.
    public sealed partial class AssetBundle : Object
    {
        // A bundle file loads once per run; a second load of a loaded bundle is refused.
        static readonly HashSet<string> open = new HashSet<string>();
        readonly HashSet<string> assets = new HashSet<string>();
        readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            var full = Path.GetFullPath(path);
            if (!open.Add(full)) { Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
            var b = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path)) if (line.Trim().Length > 0) b.assets.Add(line.Trim());
            return b;
        }

        // Only shaders can be had from a stand-in bundle; each listed path gives one shader of that name.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assets.Contains(name) || !typeof(T).IsAssignableFrom(typeof(Shader))) return null;
            if (!loaded.TryGetValue(name, out var o) || !o) loaded[name] = o = new Shader(name);
            return (T)o;
        }
    }
}

