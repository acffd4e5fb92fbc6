/*
 * Builds particle effects from files on disk and a shader bundle, and plays them as clones at a
 * given place, scale and parent. Load must run first: it stores the base directory and the holder
 * transform in static fields that GetTexture, ReadTexture and the template builders read later. It
 * then loads the shaders, and LoadEffects turns each packed file under fx into a hidden prefab
 * whose emitters come from BuildEmitter, NewMaterial, GetTexture and GetMesh. Those loaders share
 * texture and mesh caches keyed by name. Procedural templates (stars, motes, speed lines, ring,
 * ground crack) are built in code, and the Play methods clone either kind. If the main shader is
 * missing, Load stops before any prefab or glow template exists, so the effects built on them are
 * skipped or return null.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace SlayerMod
{
    public static class SlayerVfx
	{
        /// <summary>
        /// Each emitter record stores this many samples for each over-lifetime curve, and
        /// BuildEmitter reads exactly this many, so changing it changes the record layout the
        /// reader expects.
        /// </summary>
        const int CurveSamples = 16;
        /// <summary>
        /// A Unity Gradient holds at most eight colour and eight alpha keys, so the 16 colour
        /// samples are reduced to this many keys.
        /// </summary>
        const int GradientKeys = 8;

        /// <summary>
        /// Values written to the shader's _Mode. NewMaterial gives OutlineMode front-face culling
        /// (1) whatever the record's two-sided flag says.
        /// </summary>
        const int OutlineMode = 4;
        /// <summary>
        /// NewMaterial forces this mode for any texture listed in DissolveTextures, replacing the
        /// mode read from the file.
        /// </summary>
        const int DissolveMode = 5;

        /// <summary>
        /// GetTexture resolves this name to a per-directory character albedo file rather than to
        /// the tex folder, and caches it under a key prefixed with the directory.
        /// </summary>
        const string CharacterTexture = "@albedo";

        /// <summary>
        /// Materials whose main texture name is in this set get DissolveMode. The override happens
        /// after the mode is read, so the stream stays aligned.
        /// </summary>
        static readonly HashSet<string> DissolveTextures = new HashSet<string>
        {
            "at_giza01",
        };

        /// <summary>
        /// Effect prefabs keyed by the fx file name without its extension. A later LoadEffects call
        /// that finds the same name replaces the entry.
        /// </summary>
        static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Meshes keyed by name alone, so a name already loaded from one directory is reused when
        /// another directory asks for it.
        /// </summary>
        static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Textures keyed by name, or by directory plus name for the character texture.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// The vertex stream order each renderer here is given. Custom1 follows the UV, so the
        /// four-channel custom data set on every system reaches the shader in the texture
        /// coordinate after the UV.
        /// </summary>
        static readonly List<ParticleSystemVertexStream> Streams = new List<ParticleSystemVertexStream>
        {
            ParticleSystemVertexStream.Position,
            ParticleSystemVertexStream.Color,
            ParticleSystemVertexStream.UV,
            ParticleSystemVertexStream.Custom1XYZW,
        };

        /// <summary>
        /// Seconds before a ground-crack clone is destroyed.
        /// </summary>
        const float CrackLife = 4f;
        /// <summary>
        /// Seconds before the PlayCrossed holder, with every copy and sequence under it, is
        /// destroyed.
        /// </summary>
        const float CrossedLife = 1.5f;
        /// <summary>
        /// Used as both the ring system's duration and its single particle's lifetime, so the ring
        /// ends when its one burst particle dies.
        /// </summary>
        const float RingLife = 0.45f;

        /// <summary>
        /// Order matters: _dir and _holder are set before anything that reads them, and the sky and
        /// bat materials are created before the main shader check, so they exist even when that
        /// check fails.
        /// </summary>
        public static void Load(string dir, Transform holder)
        {
            _dir = dir;
            _holder = holder;

            // The bundle is named slayer_shaders inside dir. When it does not load, every ternary
            // below leaves its shader null and the null checks skip the materials.
            var bundle = AssetBundle.LoadFromFile(Path.Combine(dir, "slayer_shaders"));
            _shader = bundle ? bundle.LoadAsset<Shader>("Assets/Shaders/StriveFX.shader") : null;
            var batShader = bundle ? bundle.LoadAsset<Shader>("Assets/Shaders/SlayerBat.shader") : null;
            if (batShader)
            {
                // Public, so other code reads this material directly. It stays null when the bat
                // shader is absent.
                BatMaterial = new Material(batShader) { name = "matSlayerBat" };
            }
            var skyShader = bundle ? bundle.LoadAsset<Shader>("Assets/Shaders/SlayerSky.shader") : null;
            if (skyShader)
            {
                var sky = new Material(skyShader) { name = "matSlayerSky" };
                // The sky texture is read from ginga.png in the parent of dir, not from dir
                // itself.
                sky.mainTexture = LoadGalaxy();
                _sky = sky;
            }
            // Without StriveFX, no emitter material or glow template can be made, so everything
            // after this point is skipped.
            if (!_shader)
            {
                SlayerPlugin.Log.LogError("vfx: StriveFX shader failed to load, effects are disabled");
                return;
            }

            LoadEffects(dir);

            // The templates are built only after the shader check, because NewGlow creates its
            // material from _shader.
            _stars = BuildStars();
            _speedLines = BuildSpeedLines();
            _motes = BuildMotes();
        }

        static Texture2D LoadGalaxy()
        {
            // The 2×2 size is a placeholder: LoadImage replaces it with the image's own size.
            // Mipmaps are requested so trilinear filtering has levels to blend across the large
            // sky sphere.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = "texSlayerGalaxy",
            };
            ImageConversion.LoadImage(t, File.ReadAllBytes(Path.Combine(_dir, "..", "ginga.png")));
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            return t;
        }

        public static void LoadEffects(string dir)
        {
            if (!_shader)
            {
                return;
            }
            var emitters = 0;
            foreach (var path in Directory.GetFiles(Path.Combine(dir, "fx"), "*.bin"))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                // Each prefab root is parented under _holder without keeping its world pose. Play
                // later calls SetActive(true) on every clone it makes.
                var holder = new GameObject("vfx_" + name);
                holder.transform.SetParent(_holder, false);
                try
                {
                    // The file is an int32 emitter count followed by that many records back to
                    // back. BuildEmitter must consume each record exactly, or every later record
                    // is read out of step.
                    using var r = new BinaryReader(File.OpenRead(path));
                    var count = r.ReadInt32();
                    for (var e = 0; e < count; e++)
                    {
                        BuildEmitter(r, holder.transform, e, dir);
                    }
                    emitters += count;
                    // The VfxInstance is added after all emitters exist under the root.
                    holder.AddComponent<VfxInstance>();
                    Prefabs[name] = holder;
                }
                catch (System.Exception ex)
                {
                    // A failed record discards the whole effect, including emitters already built,
                    // and leaves the emitter total unchanged. Textures and meshes cached before
                    // the failure stay cached.
                    SlayerPlugin.Log.LogError($"vfx: skipping {name}: {ex.Message}");
                    Object.Destroy(holder);
                }
            }
            // Prefabs.Count counts effects from every directory loaded so far, while emitters
            // counts only this call.
            SlayerPlugin.Log.LogInfo($"vfx: {dir}: {Prefabs.Count} effects in all, {emitters} emitters, {Textures.Count} textures, {Meshes.Count} meshes, shader supported: {_shader.isSupported}");
        }

        /// <summary>Played and forgotten. Returns null when the effect is unknown.</summary>
        public static VfxInstance Play(string name, Transform at, float scale = 1f, bool attach = false)
        {
            if (at == null)
            {
                return null;
            }
            // Uses the world position and rotation of at. With attach set, the clone becomes a
            // child of at, and its scale is then relative to at.
            return Play(name, at.position, at.rotation, scale, attach ? at : null);
        }

        public static VfxInstance Play(string name, Vector3 position, Quaternion rotation, float scale = 1f, Transform parent = null)
        {
            // An unknown name returns null with nothing logged, so callers must check the result.
            if (!Prefabs.TryGetValue(name, out var prefab))
            {
                return null;
            }
            // Position and rotation are world values even with a parent. The local scale is set
            // after parenting, so it multiplies the parent's scale.
            var go = Object.Instantiate(prefab, position, rotation, parent);
            go.transform.localScale = Vector3.one * scale;
            go.SetActive(true);
            return go.GetComponent<VfxInstance>();
        }

        /// <summary>
        /// Makes a child object under at and hands the steps (effect name and frame pairs) to
        /// VfxSequence.Begin, which drives the playback. The offset defaults to zero.
        /// </summary>
        public static VfxSequence PlaySequence(Transform at, Vector3 scale, (string name, int frame)[] steps, Vector3 offset = new Vector3())
        {
            if (at == null)
            {
                return null;
            }
            var go = new GameObject("vfxSequence");
            go.transform.SetParent(at, false);
            var seq = go.AddComponent<VfxSequence>();
            seq.Begin(at, scale, steps, offset);
            return seq;
        }

        /// <summary>
        /// Fans copies of one sequence around axis over half a turn: copy i is rotated i × 180 /
        /// copies degrees, so three copies sit at 0°, 60° and 120°. The holder sits at pivot, and
        /// each copy is shifted by −centre × scale so the scaled centre lands on the pivot. For
        /// example, centre (0,1,0) with scale (2,2,2) gives an offset of (0,−2,0). With copies at
        /// zero the loop does not run, and only the empty holder is made.
        /// </summary>
        public static void PlayCrossed(Transform at, Vector3 pivot, Vector3 centre, Vector3 scale, Vector3 axis, int copies, (string name, int frame)[] steps)
        {
            if (at == null)
            {
                return;
            }
            var holder = new GameObject("vfxCrossed").transform;
            holder.SetParent(at, false);
            holder.localPosition = pivot;
            for (var i = 0; i < copies; i++)
            {
                var copy = new GameObject("copy").transform;
                copy.SetParent(holder, false);
                copy.localRotation = Quaternion.AngleAxis(i * 180f / copies, axis);
                PlaySequence(copy, scale, steps, -Vector3.Scale(centre, scale));
            }
            // Destroying the holder removes every copy and the sequence objects parented under
            // them.
            Object.Destroy(holder.gameObject, CrossedLife);
        }

        /// <summary>
        /// Stacks one WingEffect clone at each depth in WingLayers along at's local forward axis:
        /// nine layers from −0.12 to 0.12, each 0.03 apart. Each layer is turned 90° about Y and
        /// dimmed to WingLayerLevel, so the stack builds up brightness where the layers overlap.
        /// </summary>
        public static void PlayWings(Transform at, float scale)
        {
            if (at == null)
            {
                return;
            }
            foreach (var depth in WingLayers)
            {
                // Play parents the clone to at. The local position and rotation below then replace
                // the world pose it was spawned with.
                var wing = Play(WingEffect, at.position, at.rotation, scale, at);
                if (!wing)
                {
                    continue;
                }
                wing.transform.localPosition = WingPlace + Vector3.forward * depth;
                wing.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                wing.Dim(WingLayerLevel);
                wing.Keep(new[] { WingEffect });
                wing.Follow();
            }
        }

        /// <summary>
        /// Not cached and made without mipmaps: every call reads the file again and returns a new
        /// texture from dir/tex/name.png. It needs Load to have set _dir.
        /// </summary>
        public static Texture2D ReadTexture(string name)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(t, File.ReadAllBytes(Path.Combine(_dir, "tex", name + ".png")));
            return t;
        }

        /// <summary>
        /// Copies the material of the first renderer in the effect whose main texture is named
        /// texture. GetTexture names each texture after the name it was requested by, so this
        /// matches the names used in the fx files. The copy resets tiling to 1, stops UV scrolling
        /// and turns culling off, so a plain mesh can use it. The prefab's shared material is left
        /// untouched. Returns null when the effect or the texture is not found.
        /// </summary>
        public static Material EmitterMaterial(string effect, string texture)
        {
            if (!Prefabs.TryGetValue(effect, out var root))
            {
                return null;
            }
            foreach (var r in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var m = r.sharedMaterial;
                if (!m || !m.mainTexture || m.mainTexture.name != texture)
                {
                    continue;
                }
                var copy = new Material(m) { name = m.name + "_mesh" };
                copy.SetVector("_Tile", new Vector4(1f, 1f));
                copy.SetVector("_UVSpeed", Vector4.zero);
                copy.SetFloat("_Cull", 0f);
                return copy;
            }
            return null;
        }

        /// <summary>
        /// Makes a looping, additive, stretched particle jet under parent, with the tint passed to
        /// the shader. Returns null without the main shader.
        /// </summary>
        public static ParticleSystem NewJet(Transform parent, Vector4 tint)
        {
            if (!_shader)
            {
                return null;
            }

            var go = new GameObject("vfx_jet");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A new system starts playing. It is stopped and cleared so its modules are set on a
            // stopped system, and Play at the end restarts it with the new settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            // Two-constant curves make each particle pick a random value in the range, for example
            // a lifetime between 0.22 and 0.32 seconds.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.22f, 0.32f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(12f, 18f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.8f);
            // The start rotation is in radians, so particles are tilted up to about ±17°.
            main.startRotation = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = 200;

            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(70f);

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 9f;
            shape.radius = 0.08f;
            // Turning the cone 180° about X points its emission along the parent's local −Z
            // instead of +Z.
            shape.rotation = new Vector3(180f, 0f, 0f);

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // The start size is multiplied by a curve that eases from 0.6 to 2.6 over the
            // lifetime, so a particle that starts at 0.5 ends at 1.3.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 0.6f, 1f, 2.6f));

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // White turns violet over the lifetime. Alpha rises from 0 to full by 12% of the life,
            // holds 0.8 at 60%, and is gone at the end.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(0.8f, 0.45f, 1f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.12f),
                    new GradientAlphaKey(0.8f, 0.6f),
                    new GradientAlphaKey(0f, 1f),
                });
            color.color = gradient;

            var sheet = ps.textureSheetAnimation;
            sheet.enabled = true;
            // A 4 × 2 sheet gives eight frames, played once from the first to the last over each
            // particle's life.
            sheet.numTilesX = 4;
            sheet.numTilesY = 2;
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0f, 1f, 1f));

            var data = ps.customData;
            data.enabled = true;
            // Custom1 carries four constants to the shader through the Custom1XYZW stream. Channel
            // 1 is 1.5 here, where the glow templates use 1, and NewSmoke sets the same channel
            // from its strength argument.
            data.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Vector);
            data.SetVectorComponentCount(ParticleSystemCustomData.Custom1, 4);
            data.SetVector(ParticleSystemCustomData.Custom1, 0, new ParticleSystem.MinMaxCurve(0f));
            data.SetVector(ParticleSystemCustomData.Custom1, 1, new ParticleSystem.MinMaxCurve(1.5f));
            data.SetVector(ParticleSystemCustomData.Custom1, 2, new ParticleSystem.MinMaxCurve(1f));
            data.SetVector(ParticleSystemCustomData.Custom1, 3, new ParticleSystem.MinMaxCurve(0f));

            var material = new Material(_shader) { name = "matSlayerVfx_jet" };
            material.SetFloat("_Mode", 0f);
            material.SetTexture("_MainTex", GetTexture(JetTexture, _dir));
            material.SetVector("_Tint", tint);
            material.SetVector("_Tile", new Vector4(1f, 1f));
            material.SetFloat("_Brightness", 1f);
            material.SetFloat("_DotPower", 1f);
            material.SetFloat("_Cull", 0f);
            // SrcAlpha with One is additive blending, so the jet only brightens what lies behind
            // it.
            material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", (float)BlendMode.One);

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = material;
            r.SetActiveVertexStreams(Streams);
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.lengthScale = 2.2f;
            r.velocityScale = 0.04f;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;

            ps.Play();
            return ps;
        }

        /// <summary>
        /// Needs both the sky material and a main camera. _Centre is set on the shared material, so
        /// every sky sphere still alive takes the new value.
        /// </summary>
        public static void PlaySky(float seconds, float strength = 1f)
        {
            if (!_sky || !Camera.main)
            {
                return;
            }
            var cam = Camera.main.transform;
            // Example: a camera looking along +Z with right = +X gives (0.4, 1, 0.7), length about
            // 1.285, which normalises to about (0.31, 0.78, 0.54): above the view and a little
            // ahead and to the right.
            _sky.SetVector("_Centre", (cam.forward * 0.7f + cam.right * 0.4f + Vector3.up).normalized);
            CoverView(seconds, strength);
        }

		public static void PlayUniverseHit(Vector3 position, Quaternion facing, UniverseHitLook look)
        {
            // Both sparks play even when there is no camera. The counter-hit spark is scaled to
            // 0.6 of the main spark size.
            Play("cmn_universehit", position, facing, look.SparkSize);
            Play("cmn_counterhit_large", position, facing, look.SparkSize * CounterSparkRatio);
            var camera = Camera.main;
            if (!camera)
            {
                return;
            }
            if (_motes && look.Motes > 0)
            {
                // The motes spawn at the camera position and are not parented, and they simulate
                // in world space, so they stay where they were spawned while the camera moves on.
                var motes = Object.Instantiate(_motes, camera.transform.position, Quaternion.identity);
                var ps = motes.GetComponent<ParticleSystem>();
                // Stopped before the duration changes, for the same reason given in PlayStars.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.duration = look.MoteSeconds;
                // Lifetime runs from 60% to 100% of MoteSeconds. For example, 2 seconds gives
                // particles that live 1.2 to 2 seconds.
                main.startLifetime = new ParticleSystem.MinMaxCurve(look.MoteSeconds * 0.6f, look.MoteSeconds);
                main.startSize = new ParticleSystem.MinMaxCurve(MoteMinSize * look.MoteSize, MoteMaxSize * look.MoteSize);
                // The cap equals the burst count, so the single burst fills the system exactly and
                // no particle is dropped.
                main.maxParticles = look.Motes;
                ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, look.Motes) });
                var shape = ps.shape;
                shape.radius = look.MoteSpread;
                motes.SetActive(true);
                ps.Play();
                // The extra half second lets the longest-lived mote finish before the clone is
                // removed.
                Object.Destroy(motes, look.MoteSeconds + 0.5f);
            }
            // No darkness when the sky material is missing or DarkSeconds is zero or less, though
            // the sparks and motes above have already played.
            if (!_sky || look.DarkSeconds <= 0f)
            {
                return;
            }
            var fade = CoverView(look.DarkSeconds, look.DarkStrength);
            fade.DarkOnly = true;
            fade.FadeIn = 0.08f;
            // The fade-out is 40% of the dark time, so 1 second of darkness fades out over 0.4
            // seconds. The fade-in is fixed at 0.08 seconds.
            fade.FadeOut = look.DarkSeconds * 0.4f;
        }

        /// <summary>
        /// Puts a sphere SkyDiameter units across around the view, gives it the sky material, and
        /// returns its SkyFade so callers can adjust the fade. Nothing here destroys the sphere;
        /// SkyFade receives the duration and strength.
        /// </summary>
        static SkyFade CoverView(float seconds, float strength)
        {
            var sky = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sky.name = "vfx_sky";
            // DestroyImmediate removes the collider at once, so physics never sees a 400-unit
            // solid sphere around the camera, even for one step.
            Object.DestroyImmediate(sky.GetComponent<Collider>());
            sky.transform.localScale = Vector3.one * SkyDiameter;
            var r = sky.GetComponent<MeshRenderer>();
            r.sharedMaterial = _sky;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            sky.AddComponent<FollowCamera>();
            var fade = sky.AddComponent<SkyFade>();
            fade.Seconds = seconds;
            fade.Strength = strength;
            return fade;
        }

        /// <summary>
        /// Clones the star template at the camera, runs it for the given number of seconds, and
        /// scales its emission rate by strength. For example, strength 0.5 gives 160 stars per
        /// second. Returns without effect when there is no camera or no star template.
        /// </summary>
        public static void PlayStars(float seconds, float strength = 1f)
        {
            var cam = Camera.main;
            if (!cam || !_stars)
            {
                return;
            }
            var starGo = Object.Instantiate(_stars, cam.transform.position, Quaternion.identity);
            var ps = starGo.GetComponent<ParticleSystem>();
            // The copy plays on awake, and a playing system keeps its duration, so it is stopped
            // first, as in NewJet.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = seconds;
            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(StarRate * strength);
            starGo.AddComponent<FollowCamera>();
            starGo.SetActive(true);
            ps.Play();
        }

        /// <summary>
        /// A flat four-pointed star: one centre vertex plus eight rim vertices 45° apart,
        /// alternating between radius 0.5 (the tips) and StarWaist (the notches).
        /// </summary>
        static Mesh BuildStarMesh()
        {
            var verts = new List<Vector3> { Vector3.zero };
            for (var i = 0; i < 8; i++)
            {
                var angle = i * Mathf.PI / 4f;
                var radius = i % 2 == 0 ? 0.5f : StarWaist;
                verts.Add(new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius);
            }
            var tris = new List<int>();
            for (var i = 0; i < 8; i++)
            {
                // A triangle fan from the centre. The modulo closes the last triangle: at i = 7 it
                // yields (0, 8, 1).
                tris.AddRange(new[] { 0, i + 1, (i + 1) % 8 + 1 });
            }
            var mesh = new Mesh { name = "star" };
            mesh.SetVertices(verts);
            // Shifting x and y by 0.5 maps the tips, which lie within ±0.5, into UVs from 0 to 1.
            mesh.SetUVs(0, verts.ConvertAll(v => new Vector2(v.x + .5f, v.y + .5f)));
            mesh.SetTriangles(tris, 0);
            return mesh;
        }

        /// <summary>
        /// Shared base for the procedural glow templates. It makes a stopped system under _holder
        /// with white colour and alpha rising from 0 to peak at peakAt and back to 0 at the end.
        /// The material uses shader mode 2 with the core and edge colours and the shape vector,
        /// blended additively. Callers then set the timing, emission and shape. Colour values above
        /// 1 are HDR levels passed straight to the shader.
        /// </summary>
        static ParticleSystem NewGlow(string name, Vector4 core, Vector4 edge, Vector4 shape,
            float peak, float peakAt)
        {
            var go = new GameObject("vfx_" + name);
            go.transform.SetParent(_holder, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(peak, peakAt),
                    new GradientAlphaKey(0f, 1f),
                });
            color.color = gradient;

            var data = ps.customData;
            data.enabled = true;
            data.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Vector);
            data.SetVectorComponentCount(ParticleSystemCustomData.Custom1, 4);
            data.SetVector(ParticleSystemCustomData.Custom1, 0, new ParticleSystem.MinMaxCurve(0f));
            data.SetVector(ParticleSystemCustomData.Custom1, 1, new ParticleSystem.MinMaxCurve(1f));
            data.SetVector(ParticleSystemCustomData.Custom1, 2, new ParticleSystem.MinMaxCurve(1f));
            data.SetVector(ParticleSystemCustomData.Custom1, 3, new ParticleSystem.MinMaxCurve(0f));

            var material = new Material(_shader) { name = "matSlayerVfx_" + name };
            material.SetFloat("_Mode", 2f);
            material.SetVector("_Tint", Vector4.one);
            material.SetVector("_Color1", core);
            material.SetVector("_Color2", edge);
            material.SetVector("_Shape", shape);
            material.SetFloat("_Cull", 0f);
            material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", (float)BlendMode.One);

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = material;
            r.SetActiveVertexStreams(Streams);
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;

            go.AddComponent<VfxInstance>();
            return ps;
        }

        static GameObject BuildStars()
        {
            // Bright core and violet edge. Alpha peaks at 30% of each star's life.
            var ps = NewGlow("stars", new Vector4(7f, 6f, 9f, 1f), new Vector4(1.2f, 0.7f, 2.2f, 1f),
                new Vector4(1.6f, 3f, 0f, 0f), 1f, 0.3f);
            var main = ps.main;
            main.playOnAwake = true;
            main.loop = false;
            main.startSpeed = 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.4f);
            // At 320 stars per second and lifetimes up to 2.2 seconds, at most about 704 are
            // alive, under the 900 cap. A strength above about 1.28 in PlayStars can reach the
            // cap.
            main.maxParticles = 900;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(StarRate);

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = StarRadius;
            // With thickness 0.55, stars spawn between 13.5 and 30 units from the centre (30 × (1
            // − 0.55) up to 30), which keeps them away from the camera.
            shape.radiusThickness = 0.55f;

            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Mesh;
            r.mesh = BuildStarMesh();
            // View alignment turns each flat star mesh toward the camera.
            r.alignment = ParticleSystemRenderSpace.View;
            return ps.gameObject;
        }

        /// <summary>
        /// Template for a single burst of MoteCount motes around the camera, each coloured at
        /// random between a red and a violet.
        /// </summary>
        static GameObject BuildMotes()
        {
            var ps = NewGlow("motes", new Vector4(3f, 3f, 3f, 1f), new Vector4(1f, 1f, 1f, 1f),
                new Vector4(1.4f, 2.5f, 0f, 0f), 1f, 0.15f);

            var main = ps.main;
            main.playOnAwake = true;
            main.loop = false;
            main.duration = MoteLife;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2.5f);
            // 0.96 is 60% of MoteLife, the same ratio PlayUniverseHit applies when it sets its own
            // lifetime.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.96f, MoteLife);
            main.startSize = new ParticleSystem.MinMaxCurve(MoteMinSize, MoteMaxSize);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.16f, 0.22f), new Color(0.62f, 0.25f, 1f));
            main.maxParticles = MoteCount;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            // Rate zero with one burst at time 0 means every mote is born at once.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, MoteCount) });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = MoteRadius;
            // Thickness 0.85 of radius 9 puts motes between 1.35 and 9 units from the centre.
            shape.radiusThickness = 0.85f;

            ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.Billboard;
            return ps.gameObject;
        }

        /// <summary>
        /// The clone is a child of at with world rotation identity. It loops and does not play on
        /// awake, so Play is needed here, and it runs until the caller removes it.
        /// </summary>
        public static VfxInstance PlaySpeedLines(Transform at)
        {
            if (!at || !_speedLines)
            {
                return null;
            }
            var go = Object.Instantiate(_speedLines, at.position, Quaternion.identity, at);
            go.SetActive(true);
            go.GetComponent<ParticleSystem>().Play();
            return go.GetComponent<VfxInstance>();
        }

        /// <summary>
        /// Template for upward streaks around a body: the cone has angle 0, so it emits straight
        /// out of its base disc.
        /// </summary>
        static GameObject BuildSpeedLines()
        {
            var ps = NewGlow("speedlines", new Vector4(2.5f, 2.5f, 2.6f, 1f), new Vector4(0.8f, 0.8f, 0.9f, 1f),
                new Vector4(1.2f, 1.5f, 0f, 0f), 0.75f, 0.25f);

            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Speeds of 40 to 60 with lifetimes of 0.2 to 0.3 seconds carry each streak 8 to 18
            // units.
            main.startSpeed = new ParticleSystem.MinMaxCurve(40f, 60f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            main.maxParticles = 200;

            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(SpeedLineRate);

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 0f;
            shape.radius = SpeedLineRadius;
            // With radius 1.6 and thickness 0.35, streaks start between 1.04 and 1.6 units from
            // the axis, leaving a clear core.
            shape.radiusThickness = 0.35f;
            shape.position = new Vector3(0f, -3f, 0f);
            // The base sits 3 units below the origin, and turning −90° about X maps the cone's +Z
            // emission onto +Y, so the streaks rise.
            shape.rotation = new Vector3(-90f, 0f, 0f);

            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.07f;
            r.lengthScale = 1f;
            return ps.gameObject;
        }

        /// <summary>
        /// The game's own ground slam, with its particle children, sound and camera shake
        /// stripped so that only the crack itself is left.
        /// </summary>
        public static void PlayGroundCrack(Vector3 position, Vector3 normal, float scale)
        {
            // On the first call, the game's ground-slam prefab is loaded synchronously with
            // WaitForCompletion, copied under _holder and stripped. Later calls reuse that copy.
            if (!_crack)
            {
                var load = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/BeetleGuard/BeetleGuardGroundSlam.prefab");
                // Every ground crack afterwards is a clone of this stripped copy, not of the
                // addressable asset.
                _crack = Object.Instantiate(load.WaitForCompletion(), _holder);
                foreach (var ps in _crack.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // A child system already went with its parent.
                    if (!ps) continue;
                    Object.DestroyImmediate(ps.gameObject);
                }
                Object.DestroyImmediate(_crack.GetComponent<EffectManagerHelper>());
                Object.DestroyImmediate(_crack.GetComponent<EffectComponent>());
                Object.DestroyImmediate(_crack.GetComponent<DestroyOnParticleEnd>());
                // AlignToNormal is removed so the rotation given at Instantiate below stays as
                // set.
                Object.DestroyImmediate(_crack.GetComponent<AlignToNormal>());
                foreach (var shake in _crack.GetComponents<ShakeEmitter>())
                {
                    Object.DestroyImmediate(shake);
                }
            }

            // FromToRotation turns the prefab's up axis onto the surface normal.
            var go = Object.Instantiate(_crack, position, Quaternion.FromToRotation(Vector3.up, normal));
            go.transform.localScale = Vector3.one * scale;
            Object.Destroy(go, CrackLife);
        }

        /// <summary>
        /// Clones SmokeEffect and keeps only its first child. The clone's system is stopped, and
        /// its emission is emptied so nothing emits until the caller sets its own rate or bursts.
        /// It has a fixed colour with alpha easing from alpha to 0 and a size growing from 0.6 to
        /// 1.5 over the life. Returns null, with instance null, when the source effect is not
        /// loaded.
        /// </summary>
        static ParticleSystem NewSmoke(Vector3 position, Quaternion rotation, Transform parent,
            Color color, float alpha, float strength, out VfxInstance instance)
        {
            instance = null;
            if (!Prefabs.TryGetValue(SmokeEffect, out var source))
            {
                return null;
            }
            var go = Object.Instantiate(source, position, rotation, parent);
            // Children are removed from the last down to index 1, so the indices not yet visited
            // stay valid while objects go.
            for (var i = go.transform.childCount - 1; i >= 1; i--)
            {
                Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            }
            instance = go.GetComponent<VfxInstance>();
            // Rescan runs after the removal, on the reduced hierarchy.
            instance.Rescan();

            // The first particle system left in the clone. Stopping it lets duration and the other
            // main settings be changed by the callers.
            var ps = go.GetComponentInChildren<ParticleSystem>(true);
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.startDelay = new ParticleSystem.MinMaxCurve(0f);
            main.maxParticles = 1000;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSize3D = false;

            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            // Clearing bursts and rate leaves the system silent, so each caller's own emission is
            // the only one.
            emission.SetBursts(System.Array.Empty<ParticleSystem.Burst>());

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = false;
            var force = ps.forceOverLifetime;
            force.enabled = false;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.separateAxes = false;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.5f));

            var gradient = new Gradient();
            // Alpha is at the given value at birth, 85% of it at half life, and 0 at the end. The
            // colour itself stays constant.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(color, 0f),
                    new GradientColorKey(color, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(alpha, 0f),
                    new GradientAlphaKey(alpha * 0.85f, 0.5f),
                    new GradientAlphaKey(0f, 1f),
                });
            var c = ps.colorOverLifetime;
            // Only the gradient is set: BuildEmitter enables colour-over-lifetime and custom data
            // in vector mode on every emitter it builds, so the smoke's modules are already on.
            c.color = gradient;

            // Channel 1 of Custom1 is set to a constant from strength, replacing the curve the
            // file gave that channel.
            ps.customData.SetVector(ParticleSystemCustomData.Custom1, 1,
                new ParticleSystem.MinMaxCurve(strength));
            return ps;
        }

        /// <summary>
        /// Dust emitted by distance travelled: perMetre particles for each unit that at moves, from
        /// a ring of the given radius around centre. The clone is a child of at, so it travels with
        /// it until the caller removes it. Returns null when at is null or the smoke effect is not
        /// loaded.
        /// </summary>
        public static VfxInstance PlayDustTunnel(Transform at, Vector3 centre, float perMetre, float radius)
        {
            if (at == null)
            {
                return null;
            }
            var ps = NewSmoke(at.position, at.rotation, at, TunnelDust, 0.9f, 2f, out var instance);
            if (!ps)
            {
                return null;
            }
            var main = ps.main;
            main.loop = true;
            // Transform mode measures movement from the transform itself, which is what
            // rate-over-distance counts.
            main.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Transform;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 9f);
            main.startSize = new ParticleSystem.MinMaxCurve(2.2f, 4f);

            var emission = ps.emission;
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(perMetre);

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            // Thickness 0 spawns on the circle's edge only, giving a hollow ring.
            shape.radiusThickness = 0f;
            shape.position = centre;
            shape.scale = Vector3.one;

            var damp = ps.limitVelocityOverLifetime;
            damp.enabled = true;
            // A limit of 0 with a small dampen slows every particle steadily toward rest, so the
            // dust drifts and settles.
            damp.limit = new ParticleSystem.MinMaxCurve(0f);
            damp.dampen = 0.06f;

            ps.Play(true);
            // The system sits under at, so this activates the topmost object of at's hierarchy,
            // not only the clone.
            ps.gameObject.transform.root.gameObject.SetActive(true);
            instance.gameObject.SetActive(true);
            return instance;
        }

        /// <summary>
        /// A one-shot puff of mist with no parent. Lifetime, speed, size and spawn radius all scale
        /// linearly with scale.
        /// </summary>
        public static void PlayMist(Vector3 position, float scale = 1f)
        {
            var ps = NewSmoke(position, Quaternion.identity, null, MistColor, 0.95f, 2.5f, out var instance);
            if (!ps)
            {
                return;
            }
            var main = ps.main;
            main.loop = false;
            main.duration = 0.1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f * scale, 0.7f * scale);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f * scale, 1.6f * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(scale, 2f * scale);

            var emission = ps.emission;
            // The puff count grows with the square of scale: scale 1.5 gives 16 × 2.25 = 36 puffs,
            // and scale 0.5 gives 4.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, MistPuffs * scale * scale) });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.7f * scale;
            shape.position = Vector3.zero;
            // The spawn sphere is stretched 1.3 on Y and squeezed to 0.8 on X and Z, so the cloud
            // stands taller than it is wide.
            shape.scale = new Vector3(0.8f, 1.3f, 0.8f);

            ps.Play(true);
            instance.gameObject.SetActive(true);
        }

		/// <summary>
		/// Needs the main shader. The ring template is built on first use. Its mesh has an outer
		/// radius of 1 and the system scales with the hierarchy, so the object's scale equals the
		/// radius in world units.
		/// </summary>
		public static void PlayAreaRing(Vector3 position, Vector3 normal, float radius)
        {
            if (!_shader)
            {
                return;
            }
            if (!_ring)
            {
                _ring = BuildRing();
            }
            var go = Object.Instantiate(_ring, position, Quaternion.FromToRotation(Vector3.up, normal));
            go.transform.localScale = Vector3.one * radius;
            go.SetActive(true);
        }

        /// <summary>
        /// A single burst particle that lives RingLife seconds and is drawn with the ring mesh in
        /// local alignment, so it lies flat in the transform's plane and follows its rotation. It
        /// is additive, in outline mode, with culling off.
        /// </summary>
        static GameObject BuildRing()
        {
            var go = new GameObject("vfx_ring");
            go.transform.SetParent(_holder, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.playOnAwake = true;
            main.loop = false;
            main.duration = RingLife;
            main.startLifetime = new ParticleSystem.MinMaxCurve(RingLife);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startSize = new ParticleSystem.MinMaxCurve(1f);
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });

            var shape = ps.shape;
            shape.enabled = false;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // The ring grows quickly from a quarter size, with a starting slope of 3, reaches full
            // size at half life, and holds there.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.25f, 3f, 3f),
                new Keyframe(0.5f, 1f),
                new Keyframe(1f, 1f)));

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Alpha holds at 1 until half life, then fades to 0 at the end, while the size stays
            // full.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 0.5f),
                    new GradientAlphaKey(0f, 1f),
                });
            color.color = gradient;

            var data = ps.customData;
            data.enabled = true;
            data.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Vector);
            data.SetVectorComponentCount(ParticleSystemCustomData.Custom1, 4);
            data.SetVector(ParticleSystemCustomData.Custom1, 0, new ParticleSystem.MinMaxCurve(0f));
            data.SetVector(ParticleSystemCustomData.Custom1, 1, new ParticleSystem.MinMaxCurve(1f));
            data.SetVector(ParticleSystemCustomData.Custom1, 2, new ParticleSystem.MinMaxCurve(1f));
            data.SetVector(ParticleSystemCustomData.Custom1, 3, new ParticleSystem.MinMaxCurve(0f));

            var material = new Material(_shader) { name = "matSlayerVfx_ring" };
            material.SetFloat("_Mode", OutlineMode);
            material.SetVector("_Tint", new Vector4(1.6f, 0.25f, 5f, 1f));
            // Culling is set to 0 here, while NewMaterial gives outline-mode materials front
            // culling.
            material.SetFloat("_Cull", 0f);
            material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", (float)BlendMode.One);

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = material;
            r.SetActiveVertexStreams(Streams);
            r.renderMode = ParticleSystemRenderMode.Mesh;
            r.mesh = BuildRingMesh();
            r.alignment = ParticleSystemRenderSpace.Local;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;

            go.AddComponent<VfxInstance>();
            return go;
        }

		/// <summary>
		/// A thin annulus in the XZ plane with a short raised lip. Each of 73 columns holds three
		/// vertices: inner radius 0.94, outer radius 1, and outer raised by 0.05. The last column
		/// repeats angle 2π, so the strip closes without wrapping indices. The arrays hold 219
		/// vertices and 72 × 12 = 864 indices.
		/// </summary>
		static Mesh BuildRingMesh()
        {
            const int Steps = 72;
            const float InnerRadius = 0.94f;
            var verts = new Vector3[(Steps + 1) * 3];
            var indices = new int[Steps * 2 * 2 * 3];
            for (var i = 0; i <= Steps; i++)
            {
                var angle = i * Mathf.PI * 2f / Steps;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                verts[i * 3] = outward * InnerRadius;
                verts[i * 3 + 1] = outward;
                verts[i * 3 + 2] = outward + Vector3.up * 0.05f;
                if (i == Steps)
                {
                    // The last column has no segment after it, so it adds vertices only.
                    break;
                }
                // Each segment adds two quads (the flat band and the lip), which is four triangles
                // or 12 indices, so segment i writes from i × 12.
                var t = i * 12;
                for (var layer = 0; layer < 2; layer++)
                {
                    // Layer 0 joins the inner vertex to the outer one, and layer 1 joins the outer
                    // vertex to the raised one, so the outer vertex is shared by both quads.
                    var near = i * 3 + layer;
                    var far = (i + 1) * 3 + layer;
                    indices[t++] = near; indices[t++] = far; indices[t++] = near + 1;
                    indices[t++] = far; indices[t++] = far + 1; indices[t++] = near + 1;
                }
            }
            var mesh = new Mesh { name = "meshSlayerRing" };
            mesh.vertices = verts;
            mesh.triangles = indices;
            // The outer vertices belong to both the flat band and the lip, so their recalculated
            // normals blend the two faces.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Burst size and particle cap of the mote template. PlayUniverseHit replaces both with
        /// look.Motes on each clone.
        /// </summary>
        const int MoteCount = 260;

        /// <summary>
        /// One emitter out of a packed effect file. Only the file's own flat layout and the
        /// reader below know what's in one.
        /// </summary>
        static void BuildEmitter(BinaryReader r, Transform root, int index, string dir)
        {
            // The reads below follow the record's layout field by field, and NewMaterial reads the
            // material block in the middle. Reordering any read misaligns this emitter and every
            // later one. An empty mesh name makes a flat particle instead of a mesh.
            var meshName = r.ReadString();
            var texture = r.ReadString();
            var additive = r.ReadBoolean();
            var twoSided = r.ReadBoolean();
            var multiplier = ReadColor(r);

            var columns = r.ReadInt32();
            var rows = r.ReadInt32();
            var duration = r.ReadSingle();
            var startDelay = r.ReadSingle();
            // 0 means loop forever. n above 0 plays once for n × duration, so duration 0.5 with
            // looping 3 gives a single 1.5-second run. Looping 0 keeps the duration, because
            // Max(1, 0) is 1.
            var looping = r.ReadInt32();
            var localSpace = r.ReadBoolean();
            var renderMode = r.ReadString();
            var rate = r.ReadSingle();

            var bursts = new ParticleSystem.Burst[r.ReadInt32()];
            for (var i = 0; i < bursts.Length; i++)
            {
                // Each burst stores its count before its time, while Burst takes the time first.
                var count = r.ReadInt32();
                bursts[i] = new ParticleSystem.Burst(r.ReadSingle(), count);
            }

            var lifeMin = r.ReadSingle();
            var lifeMax = r.ReadSingle();
            var sizeMin = ReadVec(r);
            var sizeMax = ReadVec(r);
            var posMin = ReadVec(r);
            var posMax = ReadVec(r);
            // A second vector read right after is added to each position bound, so the spawn range
            // is the sum of the two.
            posMin += ReadVec(r);
            posMax += ReadVec(r);
            var velMin = ReadVec(r);
            var velMax = ReadVec(r);
            var speed = r.ReadSingle();
            var radius = r.ReadSingle();
            var width = r.ReadSingle();
            var height = r.ReadSingle();
            var drag = r.ReadSingle();
            var forceMin = ReadVec(r);
            var forceMax = ReadVec(r);
            var rotation0 = ReadVec(r);
            var rotation1 = ReadVec(r);
            var spin0 = ReadVec(r);
            var spin1 = ReadVec(r);
            var flatRotation0 = r.ReadSingle();
            var flatRotation1 = r.ReadSingle();
            var flatSpin0 = r.ReadSingle();
            var flatSpin1 = r.ReadSingle();
            var pivotX = r.ReadSingle();
            var pivotY = r.ReadSingle();

            // Reads the material block between the pivot and the flipbook flag.
            var material = NewMaterial(r, texture, additive, twoSided, dir);
            var flipbook = r.ReadBoolean();
            var color = new Color[CurveSamples];
            var size = new Vector3[CurveSamples];
            var frames = new float[CurveSamples];
            var speeds = new float[CurveSamples];
            var data = new Vector4[CurveSamples];
            // Samples are interleaved: each of the 16 holds a colour, a size vector, a frame, a
            // speed factor and four custom values, in that order.
            for (var i = 0; i < CurveSamples; i++)
            {
                color[i] = ReadColor(r);
                size[i] = ReadVec(r);
                frames[i] = r.ReadSingle();
                speeds[i] = r.ReadSingle();
                data[i] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }

            var mesh = meshName.Length > 0;
            var holder = new GameObject("emitter" + index);
            holder.transform.SetParent(root, false);
            var ps = holder.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var tau = Mathf.PI * 2f;

            var main = ps.main;
            main.playOnAwake = true;
            // The duration has a floor of 0.05 seconds, and lifetimes below have a floor of 0.01,
            // so zero values from the file still give a running system.
            main.duration = Mathf.Max(0.05f, duration * Mathf.Max(1, looping));
            main.loop = looping == 0;
            main.startDelay = new ParticleSystem.MinMaxCurve(startDelay);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(
                Mathf.Max(0.01f, lifeMin), Mathf.Max(0.01f, lifeMax));
            main.simulationSpace = localSpace ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = 200;
            main.startSize3D = true;
            if (mesh)
            {
                main.startSizeX = new ParticleSystem.MinMaxCurve(sizeMin.x, sizeMax.x);
                main.startSizeY = new ParticleSystem.MinMaxCurve(sizeMin.y, sizeMax.y);
                main.startSizeZ = new ParticleSystem.MinMaxCurve(sizeMin.z, sizeMax.z);
                main.startRotation3D = true;
                // Rotations are stored in turns and multiplied by 2π here, so 0.25 becomes π/2
                // radians.
                main.startRotationX = new ParticleSystem.MinMaxCurve(rotation0.x * tau, rotation1.x * tau);
                main.startRotationY = new ParticleSystem.MinMaxCurve(rotation0.y * tau, rotation1.y * tau);
                main.startRotationZ = new ParticleSystem.MinMaxCurve(rotation0.z * tau, rotation1.z * tau);
            }
            else
            {
                // Flat particles take their width from the record's Z and their height from its X,
                // with depth 1. The size-over-life curves below use the same swap.
                main.startSizeX = new ParticleSystem.MinMaxCurve(sizeMin.z, sizeMax.z);
                main.startSizeY = new ParticleSystem.MinMaxCurve(sizeMin.x, sizeMax.x);
                main.startSizeZ = new ParticleSystem.MinMaxCurve(1f);
                main.startRotation = new ParticleSystem.MinMaxCurve(
                    flatRotation0 * tau, flatRotation1 * tau);
            }

            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(rate);
            emission.SetBursts(bursts);

            var shape = ps.shape;
            shape.enabled = true;
            // A positive radius makes a sphere centred on posMin, and posMax is ignored. Otherwise
            // a box spans posMin to posMax, widened by twice width on X and Z and by height on Y.
            // For example, posMin (−1,0,0), posMax (1,0,0), width 0.5 and height 2 give centre 0
            // and scale (3, 2, 1).
            if (radius > 0f)
            {
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = radius;
                shape.position = posMin;
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.boxThickness = Vector3.zero;
                shape.position = (posMin + posMax) * 0.5f;
                shape.scale = Abs(posMax - posMin) + new Vector3(width * 2f, height, width * 2f);
            }

            // True when any speed sample differs from 1. Only then does a speed-modifier curve get
            // set.
            var speedVaries = false;
            foreach (var v in speeds)
            {
                speedVaries |= !Mathf.Approximately(v, 1f);
            }

            // The velocity module stays off unless some velocity or radial speed is non-zero.
            if (velMin != Vector3.zero || velMax != Vector3.zero || speed != 0f)
            {
                var v = ps.velocityOverLifetime;
                v.enabled = true;
                v.space = ParticleSystemSimulationSpace.Local;
                v.x = new ParticleSystem.MinMaxCurve(velMin.x, velMax.x);
                v.y = new ParticleSystem.MinMaxCurve(velMin.y, velMax.y);
                v.z = new ParticleSystem.MinMaxCurve(velMin.z, velMax.z);
                if (speed != 0f)
                {
                    v.radial = new ParticleSystem.MinMaxCurve(speed);
                }
                if (speedVaries)
                {
                    v.speedModifier = new ParticleSystem.MinMaxCurve(1f, Curve(speeds));
                }
            }
            if (drag > 0f)
            {
                var d = ps.limitVelocityOverLifetime;
                d.enabled = true;
                d.limit = new ParticleSystem.MinMaxCurve(0f);
                // The drag per second becomes a fraction per fixed step: drag 5 with a 0.02-second
                // step gives dampen 0.1. Drag of 50 or more clamps to 1.
                d.dampen = Mathf.Clamp01(drag * Time.fixedDeltaTime);
            }
            if (forceMin != Vector3.zero || forceMax != Vector3.zero)
            {
                var f = ps.forceOverLifetime;
                f.enabled = true;
                f.space = ParticleSystemSimulationSpace.Local;
                f.x = new ParticleSystem.MinMaxCurve(forceMin.x, forceMax.x);
                f.y = new ParticleSystem.MinMaxCurve(forceMin.y, forceMax.y);
                f.z = new ParticleSystem.MinMaxCurve(forceMin.z, forceMax.z);
            }
            // Mesh particles spin per axis, and flat particles spin only about Z. In both cases
            // the rates are stored in turns.
            if (mesh)
            {
                if (spin0 != Vector3.zero || spin1 != Vector3.zero)
                {
                    var o = ps.rotationOverLifetime;
                    o.enabled = true;
                    o.separateAxes = true;
                    o.x = new ParticleSystem.MinMaxCurve(spin0.x * tau, spin1.x * tau);
                    o.y = new ParticleSystem.MinMaxCurve(spin0.y * tau, spin1.y * tau);
                    o.z = new ParticleSystem.MinMaxCurve(spin0.z * tau, spin1.z * tau);
                }
            }
            else if (flatSpin0 != 0f || flatSpin1 != 0f)
            {
                var o = ps.rotationOverLifetime;
                o.enabled = true;
                o.z = new ParticleSystem.MinMaxCurve(flatSpin0 * tau, flatSpin1 * tau);
            }

            // The brightest channel of any sample times the multiplier, with a floor of 1, becomes
            // the material tint. The gradient keys are divided by it so they fit a gradient's 0–1
            // range, and the tint restores the level. For example, a peak red of 0.8 × 4 = 3.2
            // gives tint 3.2 and keys scaled by 1/3.2.
            var maxColor = 0f;
            for (var i = 0; i < CurveSamples; i++)
            {
                var c = color[i];
                maxColor = Mathf.Max(maxColor, c.r * multiplier.r, c.g * multiplier.g, c.b * multiplier.b);
            }
            var peak = Mathf.Max(maxColor, 1f);
            material.SetVector("_Tint", new Vector4(peak, peak, peak, 1f));

            var keys = new GradientColorKey[GradientKeys];
            var alphas = new GradientAlphaKey[GradientKeys];
            for (var i = 0; i < GradientKeys; i++)
            {
                var t = i / (float)(GradientKeys - 1);
                // t × 15 maps eight evenly spaced keys onto the 16 samples. Key 3 sits at t = 3/7
                // and takes sample 6.
                var c = color[Mathf.RoundToInt(t * (CurveSamples - 1))];
                keys[i] = new GradientColorKey(
                    ToGradientSpace(new Color(c.r * multiplier.r / peak, c.g * multiplier.g / peak, c.b * multiplier.b / peak)), t);
                // Alpha is clamped to 0–1 and not divided by the peak.
                alphas[i] = new GradientAlphaKey(Mathf.Clamp01(c.a), t);
            }
            var colorGradient = new Gradient();
            colorGradient.SetKeys(keys, alphas);

            var colorOverLife = ps.colorOverLifetime;
            colorOverLife.enabled = true;
            colorOverLife.color = colorGradient;

            var s = ps.sizeOverLifetime;
            s.enabled = true;
            s.separateAxes = true;
            // Mesh particles map the size axes straight across. Flat particles take X from the
            // record's Z and Y from its X, and Z stays constant at 1, matching the start-size
            // swap.
            s.x = new ParticleSystem.MinMaxCurve(1f, Curve(size, mesh ? 0 : 2));
            s.y = new ParticleSystem.MinMaxCurve(1f, Curve(size, mesh ? 1 : 0));
            s.z = new ParticleSystem.MinMaxCurve(1f, mesh ? Curve(size, 2) : AnimationCurve.Constant(0f, 1f, 1f));

            // A single tile needs no sheet animation.
            if (columns * rows > 1)
            {
                var sheet = ps.textureSheetAnimation;
                sheet.enabled = true;
                sheet.mode = ParticleSystemAnimationMode.Grid;
                sheet.numTilesX = columns;
                sheet.numTilesY = rows;
                sheet.animation = ParticleSystemAnimationType.WholeSheet;

                float tiles = columns * rows;
                var full = frames[CurveSamples - 1] - frames[0];
                // With flipbook on and a frame range longer than the sheet, the sheet plays in
                // whole cycles from a random start. For example, 16 tiles and frames 0 to 48 give
                // 3 cycles. Otherwise one cycle follows the samples: flipbook frame 8 of 16 tiles
                // maps to 0.5, and non-flipbook sheets run linearly.
                if (flipbook && full > tiles)
                {
                    sheet.cycleCount = Mathf.RoundToInt(full / tiles);
                    sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 1f);
                    sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
                }
                else
                {
                    sheet.cycleCount = 1;
                    var curve = new AnimationCurve();
                    for (var i = 0; i < CurveSamples; i++)
                    {
                        curve.AddKey(i / (float)(CurveSamples - 1),
                            flipbook ? Mathf.Clamp01(frames[i] / tiles) : i / (float)(CurveSamples - 1));
                    }
                    sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, curve);
                }
            }

            var customData = ps.customData;
            customData.enabled = true;
            customData.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Vector);
            customData.SetVectorComponentCount(ParticleSystemCustomData.Custom1, 4);
            // Each of the four channels gets a curve built from its column of the 16 custom
            // samples.
            for (var channel = 0; channel < 4; channel++)
            {
                customData.SetVector(ParticleSystemCustomData.Custom1, channel,
                    new ParticleSystem.MinMaxCurve(1f, Curve(data, channel)));
            }

            var render = holder.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = material;
            render.SetActiveVertexStreams(Streams);
            render.minParticleSize = 0f;
            // A maximum of 100 keeps large or close particles from being clamped to a screen-size
            // limit.
            render.maxParticleSize = 100f;
            render.shadowCastingMode = ShadowCastingMode.Off;
            render.receiveShadows = false;
            if (mesh)
            {
                render.renderMode = ParticleSystemRenderMode.Mesh;
                render.mesh = GetMesh(meshName, dir);
                render.alignment = ParticleSystemRenderSpace.Local;
            }
            else
            {
				// Only the value PSA_Velocity gives stretched particles. Any other render mode
				// string gives billboards.
				render.renderMode = renderMode == "PSA_Velocity"
                    ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
                render.pivot = new Vector3(pivotX, pivotY, 0f);
            }
        }

        /// <summary>
        /// Reads the material block in stream order: mode, flow and mask texture names, scalar
        /// settings, four skipped floats, the shape, three skipped colours, then four colours. The
        /// culling and blending come from the mode and the record's flags.
        /// </summary>
        static Material NewMaterial(BinaryReader r, string texture, bool additive, bool twoSided, string dir)
        {
            var material = new Material(_shader) { name = "matSlayerVfx_" + texture };
            var mode = r.ReadInt32();
            if (DissolveTextures.Contains(texture))
            {
                mode = DissolveMode;
            }
            material.SetFloat("_Mode", mode);

            var flow = r.ReadString();
            var mask = r.ReadString();
            // An empty name leaves the slot unset. Flow and mask also set a 0 or 1 flag that the
            // shader reads.
            if (texture.Length > 0)
            {
                material.SetTexture("_MainTex", GetTexture(texture, dir));
            }
            material.SetFloat("_HasFlow", flow.Length > 0 ? 1f : 0f);
            if (flow.Length > 0)
            {
                material.SetTexture("_FlowTex", GetTexture(flow, dir));
            }
            material.SetFloat("_HasMask", mask.Length > 0 ? 1f : 0f);
            if (mask.Length > 0)
            {
                material.SetTexture("_MaskTex", GetTexture(mask, dir));
            }
            material.SetFloat("_DotPower", r.ReadSingle());
            material.SetVector("_UVSpeed", new Vector4(r.ReadSingle(), r.ReadSingle()));
            material.SetVector("_Tile", new Vector4(r.ReadSingle(), r.ReadSingle()));
            material.SetFloat("_Fade", r.ReadSingle());
            material.SetFloat("_ZOffset", r.ReadSingle());
            material.SetFloat("_Brightness", r.ReadSingle());

            // These four floats are read only to keep the stream aligned with the next field.
            for (var i = 0; i < 4; i++)
            {
                r.ReadSingle();
            }
            material.SetVector("_Shape", new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));

            // Three colours are read and dropped for the same reason.
            for (var i = 0; i < 3; i++)
            {
                ReadColor(r);
            }
            material.SetVector("_Color1", ReadColor(r));
            material.SetVector("_Color2", ReadColor(r));
            material.SetVector("_GroundColor", ReadColor(r));
            material.SetVector("_HeightChannel", ReadColor(r));

            // Cull values follow CullMode: outline mode uses 1 (front), two-sided uses 0 (off),
            // and the rest use 2 (back).
            material.SetFloat("_Cull", mode == OutlineMode ? 1f : (twoSided ? 0f : 2f));
            material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            // Additive records blend with One, and the rest blend with OneMinusSrcAlpha, which is
            // ordinary alpha blending.
            material.SetFloat("_DstBlend", (float)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
            return material;
        }

        static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        /// <summary>
        /// Gradient keys are converted to gamma when the project renders in linear colour space and
        /// are left unchanged otherwise.
        /// </summary>
        static Color ToGradientSpace(Color linear)
        {
            return QualitySettings.activeColorSpace == ColorSpace.Linear ? linear.gamma : linear;
        }

        /// <summary>
        /// Keys are spaced evenly from 0 to 1: with 16 samples they sit at 0, 1/15, 2/15 and so on
        /// up to 1.
        /// </summary>
        static AnimationCurve Curve(float[] samples)
        {
            var curve = new AnimationCurve();
            for (var i = 0; i < samples.Length; i++)
            {
                curve.AddKey(i / (float)(samples.Length - 1), samples[i]);
            }
            return curve;
        }

        static AnimationCurve Curve(Vector3[] samples, int axis)
        {
            var curve = new AnimationCurve();
            for (var i = 0; i < samples.Length; i++)
            {
                curve.AddKey(i / (float)(samples.Length - 1), samples[i][axis]);
            }
            return curve;
        }

        static AnimationCurve Curve(Vector4[] samples, int axis)
        {
            var curve = new AnimationCurve();
            for (var i = 0; i < samples.Length; i++)
            {
                curve.AddKey(i / (float)(samples.Length - 1), samples[i][axis]);
            }
            return curve;
        }

        /// <summary>
        /// The texture is named after the requested name, which is what EmitterMaterial later
        /// matches on. The character texture comes from dir/../textures/albedo_01.png and is cached
        /// under dir plus name, so each directory gets its own. Every other texture comes from
        /// dir/tex/name.png and is shared across directories.
        /// </summary>
        static Texture2D GetTexture(string name, string dir)
        {
            var key = name == CharacterTexture ? dir + name : name;
            if (Textures.TryGetValue(key, out var t))
            {
                return t;
            }
            var path = name == CharacterTexture ? Path.Combine(dir, "..", "textures", "albedo_01.png") : Path.Combine(dir, "tex", name + ".png");
            // Loaded through TextureCache, then set to repeat so tiling and UV scrolling wrap.
            t = TextureCache.Load(path, false, true);
            t.name = name;
            t.wrapMode = TextureWrapMode.Repeat;
            Textures[key] = t;
            return t;
        }

        /// <summary>
        /// Mesh file layout: an int32 vertex count; positions (12 bytes each), normals (12) and UVs
        /// (8); one flag byte, followed by 4-byte colours when the flag is not zero; an int32 index
        /// count; then int32 indices. For example, 100 vertices with no colours put the index count
        /// at byte 3205.
        /// </summary>
        static Mesh GetMesh(string name, string dir)
        {
            if (Meshes.TryGetValue(name, out var cached))
            {
                return cached;
            }
            var bytes = File.ReadAllBytes(Path.Combine(dir, "mesh", name + ".bin"));
            var at = 0;
            var vertexCount = Take<int>(bytes, ref at, 1, 4)[0];
            var mesh = new Mesh
            {
                name = name,
                //More vertices than fit in 16 bits.
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
            };
            mesh.vertices = Take<Vector3>(bytes, ref at, vertexCount, 12);
            mesh.normals = Take<Vector3>(bytes, ref at, vertexCount, 12);
            mesh.uv = Take<Vector2>(bytes, ref at, vertexCount, 8);
            if (bytes[at++] != 0)
            {
                mesh.colors32 = Take<Color32>(bytes, ref at, vertexCount, 4);
            }
            var indexCount = Take<int>(bytes, ref at, 1, 4)[0];
            mesh.SetTriangles(Take<int>(bytes, ref at, indexCount, 4), 0);
            mesh.RecalculateBounds();
            // Passing false keeps the CPU copy, so the mesh data stays readable after upload.
            mesh.UploadMeshData(false);
            Meshes[name] = mesh;
            return mesh;
        }

        /// <summary>
        /// Reinterprets count × size bytes at the cursor as T values in the machine's byte order,
        /// copies them into a new array, and moves the cursor past them. The span constructor
        /// throws when the range runs past the end of the data.
        /// </summary>
        static T[] Take<T>(byte[] bytes, ref int at, int count, int size) where T : struct
        {
            var array = MemoryMarshal.Cast<byte, T>(new System.ReadOnlySpan<byte>(bytes, at, count * size)).ToArray();
            at += count * size;
            return array;
        }

        static Vector3 ReadVec(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        static Color ReadColor(BinaryReader r)
        {
            return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        public static Material BatMaterial;
        private const string SmokeEffect = "sly_stone_burst";
        private const int MistPuffs = 16;
        private const float StarRadius = 30f;
        private const float StarRate = 320f;
        private const float StarWaist = 0.13f;
        private const float SpeedLineRadius = 1.6f;
        private const float SpeedLineRate = 150f;
        static GameObject _stars;
        static GameObject _speedLines;
        static GameObject _motes;
        static Material _sky;
        const float SkyDiameter = 400f;
        const float CounterSparkRatio = 0.6f;
        const float MoteLife = 1.6f;
        const float MoteRadius = 9f;
        const float MoteMinSize = 0.06f;
        const float MoteMaxSize = 0.2f;
        /// <summary>
        /// The local position of the wing stack relative to the transform given to PlayWings,
        /// before each layer's depth offset is added.
        /// </summary>
        static readonly Vector3 WingPlace = new Vector3(0f, 1.2f, -0.15f);
        public const string WingEffect = "sly_233_attack01";
        private const string JetTexture = "burst_anim05";
        static readonly Color MistColor = new Color(0.17f, 0.03f, 0.07f);
        static readonly Color TunnelDust = new Color(0.82f, 0.78f, 0.72f);
        private const float WingLayerLevel = 0.25f;
        /// <summary>
        /// Nine depths 0.03 apart. Each one becomes a separate dimmed wing layer.
        /// </summary>
        static readonly float[] WingLayers = new float[] { -0.12f, -0.09f, -0.06f, -0.03f, 0f, 0.03f, 0.06f, 0.09f, 0.12f };
        public static readonly string[] WingParts = new string[] { "sly_233_attack01", "burst_anim04", "sly_233_burst01" };
        private static GameObject _ring;
        private static GameObject _crack;
        private static Shader _shader;
        private static Transform _holder;
        private static string _dir;
    }
}
