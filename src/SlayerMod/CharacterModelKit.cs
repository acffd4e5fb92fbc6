using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

namespace SlayerMod {
    /// <summary>
    /// Textures, materials and the skinned part meshes of a baked character, each section drawn once as itself and once as an outline.
    /// </summary>
    public class CharacterModelKit {
        private const float OutlineWidth = 0.0055f;
        /// <summary>Emission strength of skin materials.</summary>
        private const float SelfIllumination = 0.3f;
        public static Material Template;
        private readonly string _dataDir;
        private readonly CharacterData _data;
        private readonly string _materialPrefix;
        private readonly Func<string, string> _paletteTexture; // material name -> albedo texture, or null to leave it alone
        private readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();
        /// <summary>
        /// Static and keyed by part name, section and outline flag, so every kit and every build
        /// shares these meshes.
        /// </summary>
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();

        public CharacterModelKit(string dataDir, CharacterData data, string materialPrefix, Func<string, string> paletteTexture) {
            _dataDir = dataDir;
            _data = data;
            _materialPrefix = materialPrefix;
            _paletteTexture = paletteTexture;
        }

        public Texture2D LoadTexture(string name, bool linear = false, bool compress = true) {
            var t = TextureCache.Load(Path.Combine(_dataDir, "textures", name + ".png"), linear, compress);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            return t;
        }

        /// <summary>An uncompressed texture as a centred sprite.</summary>
        public Sprite LoadSprite(string name) {
            var texture = LoadTexture(name, linear: false, compress: false);
            // The pivot is centred, at 100 pixels per unit.
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>A material on the template with the given texture and colour: extra maps cleared, emission, normals,
        /// specular and fresnel turned down.</summary>
        private Material NewMaterial(string name, Texture texture, Color color) {
            var m = new Material(Template) { name = name, color = color };
            m.SetTexture("_MainTex", texture);
            // Every property is guarded by HasProperty, so a template lacking one is left as it
            // is.
            foreach (var n in new[] { "_NormalTex", "_EmTex", "_FresnelMask", "_SpecularExponentMap" })
                if (m.HasProperty(n)) m.SetTexture(n, null);
            Set(m, "_EmPower", 0f);
            Set(m, "_EmColor", Color.black);
            Set(m, "_NormalStrength", 0f);
            Set(m, "_SpecularStrength", 0.05f);
            Set(m, "_SpecularExponent", 4f);
            Set(m, "_FresnelBoost", 0f);
            Set(m, "_RampInfo", 0f);
            return m;
        }

        private static void Set(Material m, string prop, float v) { if (m.HasProperty(prop)) { m.SetFloat(prop, v); } }
        private static void Set(Material m, string prop, Color v) { if (m.HasProperty(prop)) { m.SetColor(prop, v); } }

        /// <summary>One texture as a shared material, self-lit and white so the texture is the whole story.</summary>
        public Material Skin(string texture) {
            if (!_materials.TryGetValue(texture, out var m)) {
                var t = LoadTexture(texture);
                // The name has the form prefix_texture, which SkinFor parses to swap the palette.
                _materials[texture] = m = NewMaterial(_materialPrefix + "_" + texture, t, Color.white);
                if (m.HasProperty("_EmTex")) { m.SetTexture("_EmTex", t); }
                Set(m, "_EmColor", Color.white);
                Set(m, "_EmPower", SelfIllumination);
            }
            return m;
        }

        /// <summary>The same skin material with another palette suffix, or null if the material isn't one of ours.</summary>
        public Material SkinFor(Material current, string palette) {
            var prefix = _materialPrefix + "_";
            if (!current || !current.name.StartsWith(prefix)) return null;
            var textureName = current.name.Substring(prefix.Length);
            // Keeps the texture name up to its last underscore. matSlayer_albedo_01 with palette
            // 04 gives albedo_04. Without an underscore, only the palette is left.
            return Skin(textureName.Substring(0, textureName.LastIndexOf('_') + 1) + palette);
        }

        private Material Outline() {
            // A single black outline material, shared by every outline renderer of this kit.
            if (!_materials.TryGetValue("outline", out var m)) _materials["outline"] = m = NewMaterial(_materialPrefix + "Outline", Texture2D.blackTexture, Color.black);
            return m;
        }

        /// <summary>The decal texture as a cutout material with culling off, so both sides are drawn.</summary>
        private Material Decal() {
            if (!_materials.TryGetValue("decal", out var m)) {
                m = NewMaterial(_materialPrefix + "Decal", LoadTexture("decal"), Color.white);
                m.EnableKeyword("CUTOUT");
                Set(m, "_EnableCutout", 1f);
                Set(m, "_Cull", 0f);
                _materials["decal"] = m;
            }
            return m;
        }

        /// <summary>One material section of a part as its own cached mesh. Outline copies push out along the normal and keep
        /// the stored winding; the plain copy has its winding flipped.</summary>
        private static Mesh SectionMesh(PartData part, int section, bool outline) {
            var key = string.Format("{0}#{1}#{2}", part.Name, section, outline);
            if (Meshes.TryGetValue(key, out var cached)) return cached;
            // 32-bit indices let a section address more than 65535 vertices.
            var mesh = new Mesh { name = key, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            var vertices = part.Positions;
            if (outline) {
                vertices = new Vector3[vertices.Length];
                // Pushes the shell OutlineWidth along each normal: (0,1,0) with normal (1,0,0)
                // becomes (0.0055,1,0).
                for (var i = 0; i < vertices.Length; i++) vertices[i] = part.Positions[i] + part.Normals[i] * OutlineWidth;
            }
            mesh.vertices = vertices;
            mesh.normals = part.Normals;
            mesh.tangents = part.Tangents;
            mesh.uv = part.Uv0;
            mesh.boneWeights = part.Weights;
            mesh.bindposes = part.BindPoses;
            var tris = part.Sections[section].indices;
            if (!outline) {
                // Cloned, because the outline copy of the same section uses the stored order as it
                // is.
                tris = (int[])tris.Clone();
                // Swapping the last two indices reverses each triangle's winding. A trailing
                // incomplete triangle is left untouched.
                for (var i = 0; i + 2 < tris.Length; i += 3) (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
            }
            mesh.SetTriangles(tris, 0);
            // A fixed box, 6 units wide and centred 1 unit up, whatever the vertices are.
            mesh.bounds = new Bounds(Vector3.up, Vector3.one * 6f);
            // False keeps the CPU-side copy readable after upload.
            mesh.UploadMeshData(false);
            Meshes[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Builds one flat rig for all parts, then a skin renderer plus an outline renderer per
        /// palette section and a single renderer per decal section, each appended to rendererInfos.
        /// </summary>
        public GameObject Build(string name, Transform parent, List<CharacterModel.RendererInfo> rendererInfos, string palette) {
            var model = new GameObject(name);
            model.transform.SetParent(parent, false);
            var rigRoot = new GameObject("Rig").transform;
            rigRoot.SetParent(model.transform, false);
            foreach (var part in _data.Parts.Values) {
                // Every bone sits directly under the rig root, named "<part>.<bone>".
                var bones = new Transform[part.BoneNames.Length];
                for (var i = 0; i < bones.Length; i++) {
                    var bone = new GameObject(part.Name + "." + part.BoneNames[i]).transform;
                    bone.SetParent(rigRoot, false);
                    // Bones start at the rest pose that BindPoses were computed from, so the mesh
                    // appears undeformed.
                    bone.localPosition = part.BindT[i];
                    bone.localRotation = part.BindR[i];
                    bones[i] = bone;
                }
                for (var i = 0; i < part.Sections.Count; i++) {
                    var materialName = part.Sections[i].material;
                    // Any material name containing "decal" is a decal and never reaches the
                    // palette callback.
                    var decal = materialName.Contains("decal");
                    var albedo = decal ? null : _paletteTexture(materialName);
                    if (!decal && albedo == null) continue;
                    AddRenderer(model, rigRoot, part, i, false, bones, decal ? Decal() : Skin(albedo + palette), rendererInfos);
                    // Decals get no outline.
                    if (!decal) AddRenderer(model, rigRoot, part, i, true, bones, Outline(), rendererInfos);
                }
            }
            return model;
        }

        private static void AddRenderer(GameObject model, Transform rigRoot, PartData part, int section, bool outline, Transform[] bones, Material material, List<CharacterModel.RendererInfo> infos) {
            var meshObject = new GameObject($"{part.Name}#{section}{(outline ? "o" : "")}");
            meshObject.transform.SetParent(model.transform, false);
            var renderer = meshObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = SectionMesh(part, section, outline);
            renderer.bones = bones;
            renderer.rootBone = rigRoot;
            // Matches the four weights read per vertex.
            renderer.quality = SkinQuality.Bone4;
            renderer.localBounds = new Bounds(Vector3.up, Vector3.one * 6f); // the rig moves during clips, don't let bounds cull it
            renderer.sharedMaterial = material;
            // Outline shells cast no shadow, so only the plain copy does.
            renderer.shadowCastingMode = outline ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            infos.Add(new CharacterModel.RendererInfo {
                renderer = renderer, defaultMaterial = material, defaultShadowCastingMode = renderer.shadowCastingMode,
                ignoreOverlays = outline, ignoresMaterialOverrides = outline, hideOnDeath = false,
            });
        }

        /// <summary>The bone object of a part, e.g. FindBone(m, "torso.chest").</summary>
        public static Transform FindBone(GameObject model, string partAndBone) => model.transform.Find("Rig/" + partAndBone);
    }
}
