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
        /// <summary>
        /// Fixed at Gamma in this stub, whereas Unity reports the colour space chosen in the
        /// project's player settings.
        /// </summary>
        public static ColorSpace activeColorSpace { get; } = ColorSpace.Gamma;
    }

    public sealed partial class Shader : Object
    {
        internal Shader(string name) { this.name = name; }
        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        // Every shader name is found.
        public static Shader Find(string name) => new Shader(name);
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

    // Storage, one submesh.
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

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        static T[] Copy<T>(T[] a) => (T[])(a ?? Array.Empty<T>()).Clone();

        public Vector3[] vertices { set => verts = Copy(value); }
        public Vector3[] normals { set => norms = Copy(value); }
        public Vector4[] tangents { set => tans = Copy(value); }
        public Vector2[] uv { set => uvs[0] = Array.ConvertAll(value ?? Array.Empty<Vector2>(), v => (Vector4)v); }
        public Color32[] colors32 { set => cols = Array.ConvertAll(value ?? Array.Empty<Color32>(), c => (Color)c); }
        public BoneWeight[] boneWeights { set => weights = Copy(value); }
        public Matrix4x4[] bindposes { set => binds = Copy(value); }
        public int[] triangles { set => SetTriangles(value, 0); }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetColors(List<Color> c) => cols = c.ToArray();
        public void SetUVs(int channel, List<Vector2> list) => SetUVs(channel, list.ConvertAll(v => (Vector4)v));
        public void SetUVs(int channel, List<Vector4> list) => uvs[channel] = list.ToArray();
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        /// <summary>
        /// The submesh index is ignored here and the mesh keeps one index list, with no check
        /// against the vertex count; Unity keeps a list per submesh and rejects indices that point
        /// past the vertices.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => tris = Copy(triangles);

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 mn = verts[0], mx = verts[0];
            foreach (var v in verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            var b = new Bounds(); b.SetMinMax(mn, mx); bounds = b;
        }

        // Normals only serve drawing, which nothing here does.
        public void RecalculateNormals() { }

        /// <summary>
        /// Does nothing in this stub; Unity sends the mesh data to the graphics card and, when
        /// markNoLongerReadable is true, frees the CPU-side copy so the mesh can no longer be read.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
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
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 in this stub, while Unity reports the current
        /// window or display size.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public sealed partial class GameObject
    {
        // A sphere: a mesh filter (its mesh left empty, nothing here draws it), a renderer and a sphere collider of radius 0.5.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<SphereCollider>();
            return go;
        }
    }

    // The stand-in bundle is a text file listing asset paths, one a line.
    public sealed partial class AssetBundle : Object
    {
        readonly HashSet<string> assets = new HashSet<string>();

        AssetBundle() { }

        // A missing file gives null.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var b = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path)) b.assets.Add(line.Trim());
            return b;
        }

        // Only shaders can be had from a stand-in bundle; a listed path gives a shader of that name.
        public T LoadAsset<T>(string name) where T : Object
            => assets.Contains(name) && typeof(T).IsAssignableFrom(typeof(Shader)) ? (T)(Object)new Shader(name) : null;
    }
}

