using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using RoR2;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace SlayerMod.Tests;

public class MediaTests : HostTest, IDisposable
{
    static readonly string Root = Directory.CreateTempSubdirectory("slayer-media-").FullName;
    static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    static int _dirs;
    bool _recorded;

    static string Dir(string sub = "") => Directory.CreateDirectory(Path.Combine(Root, sub == "" ? (++_dirs).ToString() : sub)).FullName;

    static void Until(Func<bool> done)
    {
        for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(2)) Assert.True(clock.Elapsed.TotalSeconds < 5, "timed out");
    }

    /// <summary>Until the mix thread has played every voice out.</summary>
    static void Quiet() => Until(() => SlayerAudio.ActiveVoices == 0);

    /// <summary>An output sample as the mixer makes it from a clip sample at a gain.</summary>
    static short Level(float sample, float gain = 1f) => (short)(sample / 32768f * gain * 32767f);

    static short[] Flat(short value) => Enumerable.Repeat(value, 40).ToArray();

    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    /// <summary>The game quits, closing the wave-out device; loading clips opens it again, recording to the file (or none).</summary>
    static void Reopen(string clips, string wave)
    {
        Application.Quit();
        Assert.False(SlayerAudio.DeviceOpen);
        Thread.Sleep(30);   // the old mix thread sees it and ends
        setenv("SLAYER_WAVE_OUT", wave ?? "", 1);
        SlayerAudio.LoadAll(clips);
        Assert.True(SlayerAudio.DeviceOpen);
    }

    /// <summary>Mono clips written as .pcm and loaded; what the device plays from then on is recorded to the file returned.</summary>
    string Record(params (string name, int rate, short[] samples)[] clips)
    {
        var dir = Dir();
        foreach (var (name, rate, samples) in clips)
            File.WriteAllBytes(Path.Combine(dir, name + ".pcm"), [.. BitConverter.GetBytes(rate), 1, 0, 0, 0, .. MemoryMarshal.AsBytes(samples.AsSpan())]);
        Reopen(dir, Path.Combine(dir, "wave.raw"));
        _recorded = true;
        Until(() => clips.All(c => Math.Abs(SlayerAudio.Length(c.name) - (float)c.samples.Length / c.rate) < 1e-6f));
        return Path.Combine(dir, "wave.raw");
    }

    /// <summary>The first sounds recorded: runs of non-silent stereo frames, left and right interleaved.</summary>
    static List<short[]> Runs(string wave, int count)
    {
        var runs = new List<short[]>();
        Until(() =>
        {
            using var file = new FileStream(wave, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var bytes = new byte[file.Length / 4 * 4];
            file.ReadExactly(bytes);
            var s = MemoryMarshal.Cast<byte, short>(bytes).ToArray();
            runs.Clear();
            for (int i = 0, start; i < s.Length; i += 2)
            {
                if (s[i] == 0 && s[i + 1] == 0) continue;
                for (start = i; i < s.Length && (s[i] != 0 || s[i + 1] != 0); i += 2) { }
                if (i < s.Length) runs.Add(s[start..i]);   // ended ones only
            }
            return runs.Count >= count;
        });
        return runs.Take(count).ToList();
    }

    static Transform Camera0()
    {
        Camera.main.transform.SetPositionAndRotation(new Vector3(0f, 3f, -8f), Quaternion.identity);
        return Camera.main.transform;
    }

    static string Logged(Action action)
    {
        var log = new StringWriter();
        var console = System.Console.Out;
        System.Console.SetOut(log);
        try { action(); }
        finally { System.Console.SetOut(console); }
        return log.ToString();
    }

    public void Dispose()
    {
        // The shipped clips back, and the device open without a recording.
        if (!_recorded) return;
        Reopen(Path.Combine(Data, "audio"), null);
        Until(() => Math.Abs(SlayerAudio.Length("xvsly041") - 1103f / 22050f) < 1e-6f);
    }

    [Fact]
    public void SoundMixesAClipAtTheGameVolumesResampledOntoTheWaveOutDevice()
    {
        var wave = Record(("h6ramp", 22050, Enumerable.Range(1, 10).Select(i => (short)(1000 * i)).ToArray()));
        // The load merges: the shipped clips stay. An unknown name has no length.
        Assert.Equal(1103f / 22050f, SlayerAudio.Length("xh101"), 6);
        Assert.Equal(0f, SlayerAudio.Length("h6none"));
        var console = RoR2.Console.instance;
        void Volumes(string to) { console.FindConVar("volume_master").SetString(to); console.FindConVar("volume_sfx").SetString(to); }
        Volumes("50");
        try { SlayerAudio.Play("h6ramp", Camera0().position); Quiet(); }
        finally { Volumes("100"); }
        // 22.05 kHz at 44.1: two frames for each clip frame, the second halfway to the next; the last frame ends it.
        // Half of master times half of sfx: a quarter, both sides alike at the camera.
        var run = Runs(wave, 1)[0];
        Assert.Equal(18 * 2, run.Length);
        for (int k = 0; k < 36; k++) Assert.Equal(Level(1000 + 500 * (k / 2), 0.25f), run[k]);
        Application.Quit();
        SlayerAudio.Play("h6ramp", Camera0().position);
        Assert.Equal(0, SlayerAudio.ActiveVoices);
    }

    [Fact]
    public void PlayPicksAVariantFadesWithDistanceAndPansBySide()
    {
        var wave = Record(("h6x", 44100, Flat(6000)), ("h6xa", 44100, Flat(7000)), ("h6va", 44100, Flat(1000)), ("h6vb", 44100, Flat(2000)),
            ("h6v_a", 44100, Flat(3000)), ("h6w_a", 44100, Flat(4000)), ("h6w_b", 44100, Flat(5000)));
        var cam = Camera0();
        Quiet();
        void Play(string name, Vector3 offset) { SlayerAudio.Play(name, cam.position + offset); Quiet(); }
        Play("h6x", Vector3.zero);
        for (int i = 0; i < 32; i++) Play(i < 16 ? "h6v" : "h6w", Vector3.zero);
        Play("h6x", Vector3.forward * 57f);
        Play("h6x", Vector3.right * 10f);
        Play("h6x", -Vector3.right * 10f);
        // Silent from 102 on, and unknown names: nothing is queued.
        SlayerAudio.Play("h6x", cam.position + Vector3.forward * 102f);
        SlayerAudio.Play("h6y", cam.position);
        Assert.Equal(0, SlayerAudio.ActiveVoices);

        var runs = Runs(wave, 36).Select(r => (r[0], r[1])).ToList();
        // The exact name before its lettered variant; the lettered ones each in turn, never the _a beside them;
        // without letters, _a and _b.
        Assert.Equal((Level(6000), Level(6000)), runs[0]);
        Assert.Equal(new[] { Level(1000), Level(2000) }, runs.Skip(1).Take(16).Select(r => r.Item1).Distinct().OrderBy(v => v));
        Assert.Equal(new[] { Level(4000), Level(5000) }, runs.Skip(17).Take(16).Select(r => r.Item1).Distinct().OrderBy(v => v));
        // Half at 57 (full to 12, none from 102); to the right the left side halves, and the other way round.
        Assert.Equal((Level(6000, 0.5f), Level(6000, 0.5f)), runs[33]);
        Assert.Equal((Level(6000, 0.5f), Level(6000)), runs[34]);
        Assert.Equal((Level(6000), Level(6000, 0.5f)), runs[35]);
    }

    /// <summary>fx/h6_mesh: the shipped wing emitter drawn with mesh/h6tri; fx/h6_held: its particles living 1.2 s; fx/h6_cut: cut short.</summary>
    static string EffectDir()
    {
        var dir = Dir();
        var fx = Dir(_dirs + "/fx");
        var wing = File.ReadAllBytes(Path.Combine(Data, "vfx", "fx", "sly_233_attack01.bin"));
        // After the emitter count comes the mesh name, empty in the shipped file.
        File.WriteAllBytes(Path.Combine(fx, "h6_mesh.bin"), [.. wing[..4], 5, .. "h6tri"u8, .. wing[5..]]);
        // The shortest and longest lifetime follow the one burst.
        File.WriteAllBytes(Path.Combine(fx, "h6_held.bin"), [.. wing[..87], .. BitConverter.GetBytes(1.2f), .. BitConverter.GetBytes(1.2f), .. wing[95..]]);
        File.WriteAllBytes(Path.Combine(fx, "h6_cut.bin"), wing[..600]);
        // Three vertices, their positions, normals and uvs, no colours, three indices.
        float[] vertices = [0, 0, 0, 2, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1];
        File.WriteAllBytes(Path.Combine(Dir(_dirs + "/mesh"), "h6tri.bin"),
            [3, 0, 0, 0, .. MemoryMarshal.AsBytes(vertices.AsSpan()), 0, .. MemoryMarshal.AsBytes(new[] { 3, 0, 1, 2 }.AsSpan())]);
        return dir;
    }

    [Fact]
    public void EffectsBuildFromPackedFilesAndGoOnceNothingIsAlive()
    {
        SlayerVfx.LoadEffects(EffectDir());
        var fx = SlayerVfx.Play("h6_mesh", new Vector3(1f, 0f, 2f), Quaternion.identity, 2f);
        Assert.Equal((new Vector3(1f, 0f, 2f), 2f), (fx.transform.position, fx.transform.localScale.x));
        // The file's numbers: 0.5 s of emitting, particles living 0.3 s, a 3 by 4 sheet, custom data; drawn with
        // the mesh from mesh/, the texture from tex/ and the effect shader from the bundle.
        var ps = Assert.Single(fx.GetComponentsInChildren<ParticleSystem>());
        Assert.Equal((0.5f, false, 0.3f), (ps.main.duration, ps.main.loop, ps.main.startLifetime.constantMax));
        Assert.Equal((3, 4, true), (ps.textureSheetAnimation.numTilesX, ps.textureSheetAnimation.numTilesY, ps.customData.enabled));
        var r = ps.GetComponent<ParticleSystemRenderer>();
        Assert.Equal((ParticleSystemRenderMode.Mesh, new Vector3(2f, 1f, 0f)), (r.renderMode, r.mesh.bounds.size));
        var m = r.sharedMaterial;
        Assert.Equal(("Assets/Shaders/StriveFX.shader", "sly_233_attack01", 12), (m.shader.name, m.mainTexture.name, m.mainTexture.width));
        // Grow compounds on the systems drawing the picture named.
        fx.Grow(2f, "sly_233_attack01");
        fx.Grow(1.5f, "smoke01");
        Assert.Equal(6f, ps.main.startSizeX.constantMax);
        // Alive while emitting and while the last particles live, then gone.
        Game.Wait(0.75f);
        Assert.True(fx);
        Game.Wait(0.1f);
        Assert.False(fx);
        // With its only system dropped nothing is alive: gone at the next frame.
        var dropped = SlayerVfx.Play("h6_mesh", Vector3.zero, Quaternion.identity);
        dropped.Drop("sly_233_attack01");
        Game.Tick();
        Assert.False(dropped);

        // Systems nested one in another: a dropped system takes its children with it, and Keep moves the
        // named ones out of a system it drops.
        var chain = Chain("h6a", "h6b");
        chain.Drop("h6a");
        Assert.Empty(chain.GetComponentsInChildren<ParticleSystem>(true));
        chain = Chain("h6a", "h6b", "h6c", "h6b");
        chain.Keep("h6b");
        Assert.Equal(["m_h6b", "m_h6b"], chain.GetComponentsInChildren<ParticleSystemRenderer>(true).Select(r => r.sharedMaterial.name));
    }

    static VfxInstance Chain(params string[] pictures)
    {
        var root = new GameObject("h6chain").transform;
        var at = root;
        foreach (var picture in pictures)
        {
            var system = new GameObject(picture).AddComponent<ParticleSystem>();
            system.transform.SetParent(at, false);
            system.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material((Shader)null) { name = "m_" + picture };
            at = system.transform;
        }
        return root.gameObject.AddComponent<VfxInstance>();
    }

    [Fact]
    public void AnEffectFileThatFailsIsSkippedAlone()
    {
        Assert.Contains("vfx: skipping h6_cut: ", Logged(() => SlayerVfx.LoadEffects(EffectDir())));
        Assert.Null(SlayerVfx.Play("h6_cut", Vector3.zero, Quaternion.identity));
        Assert.NotNull(SlayerVfx.Play("h6_held", Vector3.zero, Quaternion.identity));
    }

    [Fact]
    public void WithoutTheEffectShaderEffectsAreOffWithALoggedError()
    {
        var holder = new GameObject("h6Prefabs");
        holder.SetActive(false);
        var empty = Dir();
        Assert.Contains("vfx: StriveFX shader failed to load, effects are disabled", Logged(() => SlayerVfx.Load(empty, holder.transform)));
        try
        {
            File.Copy(Path.Combine(Data, "vfx", "fx", "sly_stone_burst.bin"), Path.Combine(Dir(_dirs + "/fx"), "h6_off.bin"));
            SlayerVfx.LoadEffects(empty);
            Assert.Null(SlayerVfx.Play("h6_off", Vector3.zero, Quaternion.identity));
            Assert.Null(SlayerVfx.NewJet(holder.transform, Vector4.one));
            SlayerVfx.PlayAreaRing(new Vector3(0f, 0f, 13f), Vector3.up, 2f);
            Assert.DoesNotContain(Object.FindObjectsOfType<VfxInstance>(), v => v.transform.position == new Vector3(0f, 0f, 13f));
        }
        // The shipped effects back.
        finally { SlayerVfx.Load(Path.Combine(Data, "vfx"), holder.transform); }
        Assert.NotNull(SlayerVfx.NewJet(holder.transform, Vector4.one));
    }

    [Fact]
    public void TheSkyCoverAndTheMistPlayAndLeave()
    {
        var cam = Camera0();
        // The sky cover: a sphere 400 across, kept on the camera, gone after its seconds.
        SlayerVfx.PlaySky(1.6f);
        var sky = Object.FindObjectsOfType<SkyFade>().Last();
        Assert.Equal(400f, sky.transform.localScale.x);
        cam.position = new Vector3(5f, 5f, 5f);
        Game.Tick();
        Assert.Equal(cam.position, sky.transform.position);
        // The mist: the smoke effect cloned, one burst of puffs all out within 0.1 + 1.4 s.
        SlayerVfx.PlayMist(new Vector3(0f, 1f, 7f), 2f);
        var mist = Object.FindObjectsOfType<VfxInstance>().Single(v => v.transform.position == new Vector3(0f, 1f, 7f));
        Game.Wait(1.45f);
        Assert.True(mist && sky);
        Game.Wait(0.2f);
        Assert.False(mist || sky);
    }

    [Fact]
    public void ASequenceHoldsEachStepForItsFramesAndClearsWhatTheStepHeld()
    {
        SlayerVfx.LoadEffects(EffectDir());
        var at = new GameObject("at").transform;
        var start = Time.time;
        SlayerVfx.PlaySequence(at, Vector3.one * 2f, new[] { ("h6_held", 12), ("sly_233_attack01", 6), ("sly_stone_burst", 0) }, Vector3.up);
        var first = at.gameObject.GetComponentInChildren<VfxInstance>();
        Assert.Equal((Vector3.one * 2f, Vector3.up), (first.transform.localScale, first.transform.localPosition));
        var shown = new Dictionary<string, float>();
        float cleared = 0f;
        while (Time.time - start < 0.5f)
        {
            Game.Tick();
            foreach (var fx in at.gameObject.GetComponentsInChildren<VfxInstance>()) shown.TryAdd(fx.name, Time.time - start);
            if (!first && cleared == 0f) cleared = Time.time - start;
        }
        // 12 frames at 60 a second, then 6 (to within a frame); the held 1.2 s particles are cleared as the next step starts.
        float second = shown["vfx_sly_233_attack01(Clone)"], third = shown["vfx_sly_stone_burst(Clone)"];
        Assert.InRange(second, 0.199f, 0.218f);
        Assert.InRange(third - second, 0.099f, 0.118f);
        Assert.Equal(second, cleared);
        Assert.Null(at.Find("vfxSequence"));
        Object.Destroy(at.gameObject);
    }

    [Fact]
    public void SprintingIntoBatFormFormsASwarmOnTheModelThatFliesOffWhenDismissed()
    {
        Game.Spawn();
        Game.Wait(2f);
        Game.Move(Vector3.forward);
        Game.Held.Add("sprint");
        Game.Wait(0.5f);
        // Formed: 32 bats at full size circling 1.35 up, within the stretched circle and the bob.
        var swarm = Assert.Single(Game.Slayer.modelLocator.modelTransform.gameObject.GetComponentsInChildren<BatSwarm>());
        var bats = Enumerable.Range(0, swarm.transform.childCount).Select(swarm.transform.GetChild).ToArray();
        Assert.Equal(32, bats.Length);
        Assert.All(bats, bat =>
        {
            Assert.InRange(bat.localPosition.y, 0.9f, 1.8f);
            Assert.InRange(new Vector3(bat.localPosition.x, 0f, bat.localPosition.z / 1.25f).magnitude, 0f, 0.7001f);
            Assert.InRange(bat.localScale.x, 0.75f, 1.15f);
        });
        // Out of bat form: off the model, every bat flying away from the middle, gone 0.7 s later.
        Game.Held.Remove("sprint");
        Game.Move(Vector3.zero);
        Game.Wait(0.1f);
        Assert.Null(swarm.transform.parent);
        var middle = swarm.transform.TransformPoint(Vector3.up * 1.35f);
        var before = bats.Select(b => (b.position - middle).magnitude).ToArray();
        Game.Tick();
        Assert.All(bats.Zip(before), b => Assert.True((b.First.position - middle).magnitude > b.Second));
        Game.Wait(0.6f);
        Assert.False(swarm);
        // A burst from a point scatters at once.
        BatSwarm.BurstAt(new Vector3(4f, 0f, 4f), 6);
        var burst = Object.FindObjectsOfType<BatSwarm>().Single();
        Assert.Equal((6, (Transform)null), (burst.transform.childCount, burst.transform.parent));
        Game.Wait(0.7f);
        Assert.False(burst);
    }

    [Theory]
    [InlineData("wings", typeof(EnergyWings))]
    [InlineData("boost", typeof(HandBoost))]
    public void AGlideLookFollowsTheHeadingAndWindsDownOnRelease(string effect, Type look)
    {
        // balance.json as a player set it.
        var root = typeof(BalanceFile).GetField("_root", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var shipped = root.GetValue(Balance.File);
        var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Data, "balance.json")));
        json["secondary_options"][1]["in_air"]["glide_effect"] = effect;
        root.SetValue(Balance.File, JSON.Parse(json.ToJsonString()));
        try
        {
            Game.Spawn();
            Game.Wait(2f);
            var glide = GlideLook.Spawn(Game.Slayer.modelLocator.modelTransform);
            Assert.IsType(look, glide);
            Assert.Single(Object.FindObjectsOfType<BatSwarm>(), s => s.transform.childCount == 12);
            // Walking along +x turns it to that heading: the wings, or each hand's jet.
            Game.Move(Vector3.right);
            Game.Wait(0.5f);
            var turned = glide is EnergyWings ? new[] { glide.transform } : glide.GetComponentsInChildren<ParticleSystem>().Select(p => p.transform.parent).ToArray();
            Assert.Equal(glide is EnergyWings ? 1 : 2, turned.Length);
            Assert.All(turned, t => Assert.True((Vector3.right - t.forward).magnitude < 0.01f, t.forward.ToString()));
            // Released, it winds down, then goes: the wings fold in 0.2 s, the jets' particles finish within 0.4 s.
            glide.Release();
            Game.Wait(0.1f);
            Assert.True(glide);
            Game.Wait(0.4f);
            Assert.False(glide);
        }
        finally { root.SetValue(Balance.File, shipped); }
    }

    [Fact]
    public void AHaikuVoicesThreeLinesInTurnDrawsEachAsAColumnWithItsSubtitleAndFadesOut()
    {
        // Every row's voice for line l a quarter second at 1000·l, the sign-off at 4000.
        var wave = Record(Enumerable.Range(1, 3).SelectMany(l => new[] { 1, 2 }.Select(n => ("xh" + (l * 100 + n), 8, new[] { (short)(1000 * l), (short)(1000 * l) })))
            .Append(("xvsly041", 8, new short[] { 4000, 4000 })).ToArray());
        var start = Time.unscaledTime;
        SlayerHaiku.Show(0.3f);
        var subtitles = new List<(float at, string text)>();
        var columns = new HashSet<double>();
        float fading = 0f;
        while (Time.unscaledTime - start < 7f)
        {
            Game.Tick();
            if (SlayerAudio.ActiveVoices > 0) Quiet();   // one voice at a time, each heard on its own
            var now = Time.unscaledTime - start;
            var label = GUI.Drawn.LastOrDefault(d => d.Text != null);
            if (label != null && (subtitles.Count == 0 || subtitles[^1].text != label.Text)) subtitles.Add((now, label.Text));
            foreach (var ink in GUI.Drawn.Where(d => d.Texture && d.Color.g > 0.2f)) columns.Add(Math.Round(ink.Position.x + ink.Position.width / 2f, 1));
            if (label != null && Math.Abs(now - 6.15f) < 0.01f) fading = label.Color.a;
        }
        // Lines at 0.3 s, then each once the one before is voiced (0.25 s) and a 0.25 s gap; the sign-off at 1.8 s;
        // all faded out by 1.8 + 2.5 + 1.5 + 0.7 s.
        Assert.Equal(3, subtitles.Count);
        Assert.All(subtitles.Zip(new[] { 0.3f, 0.8f, 1.3f }), s => Assert.Equal(s.Second, s.First.at, 0.02f));
        var rows = File.ReadAllLines(Path.Combine(Data, "haiku.txt")).Select(l => l.Split('\t')).ToArray();
        for (int l = 0; l < 3; l++) Assert.Contains(subtitles[l].text, rows.Select(r => r[4 + l]));
        Assert.Equal(new[] { 1478.4, 1354.2, 1230 }, columns.OrderByDescending(x => x));
        Assert.Equal(0.5f, fading, 0.03f);
        Assert.False(SlayerHaiku.Showing);
        Assert.Empty(GUI.Drawn);
        var voices = Runs(wave, 4).Select(r => r[0] / (float)Level(1000, 0.9f * SlayerPassive.Loudness)).ToArray();
        Assert.All(voices.Zip(new[] { 1f, 2f, 3f, 4f }), v => Assert.Equal(v.Second, v.First, 0.01f));
    }

    [Fact]
    public void AServerMessagePlaysTheImpactOnTheClientAndDustStartsOnTheVictim()
    {
        var wave = Record(("h6thud", 44100, Flat(8000)));
        Camera0().position = new Vector3(3f, 3f, -4f);
        Quiet();
        SlayerNet.Broadcast("sly_stone_burst", "h6thud", new Vector3(3f, 0f, 4f), Vector3.right, 1.5f, 0.5f, 2.5f);
        Assert.Contains(Lines, l => l.Contains("net     message 21347 (61 bytes) to 1 handler(s)"));
        // Each field where it belongs: the effect at the point, facing the normal, at its scale; the sound at its volume; the crack at its scale.
        var fx = Object.FindObjectsOfType<VfxInstance>().Single(v => v.transform.position == new Vector3(3f, 0f, 4f));
        Assert.Equal(("vfx_sly_stone_burst(Clone)", 1.5f), (fx.name, fx.transform.localScale.x));
        Assert.True((Vector3.right - fx.transform.forward).magnitude < 1e-4f);
        // The crack: the game's slam without its particles, shake and effect parts, turned to the normal, gone after 4 s.
        var crack = Object.FindObjectsOfType<MeshRenderer>().Single(d => d.name == "Decal" && d.transform.parent.position == fx.transform.position).transform.parent;
        Assert.Equal((2.5f, 0), (crack.localScale.x, crack.gameObject.GetComponentsInChildren<ParticleSystem>(true).Length));
        Assert.True(!crack.GetComponent<EffectComponent>() && !crack.GetComponent<ShakeEmitter>() && (Vector3.right - crack.up).magnitude < 1e-4f);
        var run = Runs(wave, 1)[0];
        Assert.Equal((Level(8000, 0.5f), Level(8000, 0.5f)), (run[0], run[1]));
        // Dust: the victim gets a trail of dust that follows it.
        var victim = Game.Enemy("small", 0f, 5f);
        SlayerNet.Dust(victim.gameObject);
        Assert.Contains(Lines, l => l.Contains("net     message 21348 (1 bytes) to 1 handler(s)"));
        Game.Tick();
        Assert.NotNull(victim.GetComponent<FlightDust>());
        Assert.NotNull(Object.FindObjectsOfType<Transform>().Single(t => t.name == "SlayerFlightDust").gameObject.GetComponentInChildren<VfxInstance>());
        Game.Wait(4f);
        Assert.False(crack);
    }

    [Fact]
    public void OnlyTheServerSendsAndOnlyToReadyConnections()
    {
        void Send() => SlayerNet.Broadcast("sly_stone_burst", "xh101", Vector3.zero, Vector3.up, 1f);
        NetworkServer.connections[0].isReady = false;
        try { Send(); }
        finally { NetworkServer.connections[0].isReady = true; }
        NetworkServer.active = false;
        try { Send(); }
        finally { NetworkServer.active = true; }
        Assert.DoesNotContain(Lines, l => l.Contains(" net "));
        Send();
        Assert.Contains(Lines, l => l.Contains(" net "));
    }
}
