using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using RoR2;
using SimpleJSON;
using Path = System.IO.Path;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Random = UnityEngine.Random;
using Debug = UnityEngine.Debug;
using RoR2.ContentManagement;

namespace SlayerMod;

// How fresh UNIVERSE hit looks for one attack — kept apart from the others, so a Pilebunker hit can look different from the Attack's.
public class UniverseHitLook
{
    // Each number lives at `universe_buff.NAME` in Balance: how long the screen darkens, how hard, how long the motes hang around, how many, how big and how far they spread.
    public float DarkSeconds => Balance.Number($"universe_buff.{_section}.darken_seconds", 1.6f);
    public float DarkStrength => Balance.Percent($"universe_buff.{_section}.darken_strength_percent", 0.8f);
    public float MoteSeconds => Balance.Number($"universe_buff.{_section}.mote_seconds", 1.6f);
    public int Motes => Balance.Count($"universe_buff.{_section}.mote_count", 260);
    public float MoteSize => Balance.Number($"universe_buff.{_section}.mote_size_multiplier", 1f);
    public float MoteSpread => Balance.Number($"universe_buff.{_section}.mote_spread_metres", 9f);
    public float SparkSize => Balance.Number($"universe_buff.{_section}.spark_size", 0.6f);

    // The hit for the ground Attack.
    public static readonly UniverseHitLook Attack = new("hit_effect");
    // Its own version for the Pilebunker.
    public static readonly UniverseHitLook Pilebunker = new("hit_effect_pilebunker");
    // The Super's own.
    public static readonly UniverseHitLook Super = new("hit_effect_super");

    private readonly string _section;
    private UniverseHitLook(string section) => _section = section;
}

// Darkens the sky for a while, fading in and out, then removes itself.
public class SkyFade : MonoBehaviour
{
    private const float FarthestSky = 900f;
    private const float SkyStartsAt = 0.55f;
    // Can't be literal infinity — the shader would turn that into NaN.
    private const float Never = 1e9f;

    public float Seconds;
    public float Strength = 1f;
    public bool DarkOnly;
    public float FadeIn = 0.6f;
    public float FadeOut = 1.5f;

    private Renderer _renderer;
    private MaterialPropertyBlock _block;
    private float _age;

    private void Awake()
    {
        _renderer = GetComponent<Renderer>();
        _block = new MaterialPropertyBlock();
    }

    private void LateUpdate()
    {
        // Unscaled time, so the fade runs its full length even while the game is paused or slowed.
        _age += Time.unscaledDeltaTime;
        // Checked before drawing, so no frame draws with negative time left.
        if (_age >= Seconds)
        {
            Destroy(gameObject);
            return;
        }

        // Held just inside the camera's own far plane so it covers all that's drawn, however far.
        Camera camera = Camera.main;
        // With a far plane of 1000 the sky spans 495 to 900 metres; with one of 500, it spans
        // 269.5 to 490. Without a main camera it falls back to 900. DarkOnly pushes both distances
        // out to 5.5e8 and 1e9.
        float reach = DarkOnly ? Never : (camera ? Mathf.Min(FarthestSky, camera.farClipPlane * 0.98f) : FarthestSky);
        _block.SetFloat("_SkyFrom", reach * SkyStartsAt);
        _block.SetFloat("_SkyTo", reach);
        // The fade is the lower of the in and out ramps, clamped to 0..1, then scaled by Strength.
        // With Seconds 1.6 and the default ramps, age 0.3 gives 0.5 and age 1.0 gives 0.4.
        _block.SetFloat("_Alpha", Strength * Mathf.Clamp01(Mathf.Min(_age / FadeIn, (Seconds - _age) / FadeOut)));
        _renderer.SetPropertyBlock(_block);
    }
}

// Keeps an effect at the main camera's position.
public class FollowCamera : MonoBehaviour
{
    private void LateUpdate()
    {
        Camera camera = Camera.main;
        if (camera)
        {
            transform.position = camera.transform.position;
        }
    }
}

public class VfxInstance : MonoBehaviour
{
    // How long a system's particles live before it counts as a held one.
    private const float HeldLife = 0.9f;

    private ParticleSystem[] _systems;
    public void Dim(float level)
    {
        var block = new MaterialPropertyBlock();
        foreach (ParticleSystemRenderer r in GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            if (!r.sharedMaterial) continue;
            // One block serves every renderer, because this overwrites it with that renderer's own
            // values first.
            r.GetPropertyBlock(block);
            // Scales the material's tint, not the last tint set, so repeated calls don't compound:
            // level 0.5 always gives half the material's tint.
            block.SetVector("_Tint", r.sharedMaterial.GetVector("_Tint") * level);
            r.SetPropertyBlock(block);
        }
    }

    private void Awake()
    {
        Rescan();
    }

    public void Kill()
    {
        Destroy(gameObject);
    }

    public void Follow()
    {
        foreach (ParticleSystem system in _systems)
        {
            ParticleSystem.MainModule main = system.main;
            // Local space makes particles already emitted move with the instance instead of
            // staying where they were born.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
        }
    }

    public void Drop(params string[] textures)
    {
        foreach (ParticleSystem system in _systems)
        {
            // A child system destroyed with its parent above compares as null.
            if (!system || !Draws(system, textures)) continue;
            // Destroyed at once so the rescan below no longer finds it; a deferred Destroy would
            // leave it listed until the frame ends.
            DestroyImmediate(system.gameObject);
        }
        Rescan();
    }

    public void Scroll(Vector2 speed, params string[] textures)
    {
        var block = new MaterialPropertyBlock();
        foreach (ParticleSystem system in _systems)
        {
            if (!Draws(system, textures)) continue;
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.GetPropertyBlock(block);
            block.SetVector("_UVSpeed", speed);
            renderer.SetPropertyBlock(block);
        }
    }

    // Drops the systems whose colour over lifetime is black throughout.
    public void DropBlack()
    {
        foreach (ParticleSystem system in _systems)
        {
            if (!system) continue;
            ParticleSystem.ColorOverLifetimeModule colour = system.colorOverLifetime;
            if (!colour.enabled) continue;
            if (colour.color.gradient == null ||
                !colour.color.gradient.colorKeys.All(key => key.color.maxColorComponent < 0.02f)) continue;
            DestroyImmediate(system.gameObject);
        }
        Rescan();
    }

    public void Keep(params string[] textures)
    {
        foreach (ParticleSystem system in _systems)
        {
            // The inverse of Drop: with no names given, every system goes.
            if (!system || Draws(system, textures)) continue;
            // Named systems below this one move up out of it first, so they are kept.
            foreach (ParticleSystem kept in system.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (kept == system || !kept.transform.IsChildOf(system.transform) || !Draws(kept, textures)) continue;
                kept.transform.SetParent(system.transform.parent, true);
            }
            DestroyImmediate(system.gameObject);
        }
        Rescan();
    }

    public void Grow(float factor, params string[] textures)
    {
        foreach (ParticleSystem system in _systems)
        {
            if (!Draws(system, textures)) continue;
            ParticleSystem.MainModule main = system.main;
            // Multiplies, so repeated calls compound: 2 then 1.5 gives three times the start size.
            main.startSizeMultiplier *= factor;
        }
    }

    // Which of a pool's pictures a system belongs to: the system's own material, whose name ends with its picture's file name.
    private static bool Draws(ParticleSystem system, string[] textures)
    {
        // Every system needs a renderer with a material here, or this throws.
        string material = system.GetComponent<ParticleSystemRenderer>().sharedMaterial.name;
        foreach (string texture in textures)
        {
            // The underscore keeps a name from matching the tail of a longer one: "glow" matches
            // "fx_glow" but not "fx_afterglow".
            if (material.EndsWith("_" + texture)) return true;
        }
        return false;
    }

    public void Rescan() => _systems = this.GetComponentsInChildren<ParticleSystem>(true);

    // Gone once none of its systems is alive any more.
    private void Update()
    {
        foreach (ParticleSystem system in _systems)
        {
            // Each system is checked on its own, since children are in the list anyway. An
            // instance with no systems is destroyed on its first update.
            if (system.IsAlive(false)) return;
        }
        Destroy(gameObject);
    }

    // Stops emitting but leaves the particles already out standing.
    public void Stop()
    {
        foreach (ParticleSystem system in _systems)
        {
            // Children are left out because each child system is in the list itself.
            system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    // Clears the long-lived systems, the ones a held step leaves standing.
    public void ClearHeld()
    {
        foreach (ParticleSystem system in _systems)
        {
            // A system destroyed since the last rescan compares as null.
            if (!system) continue;
            // Judged by the longest start lifetime: 1.0 seconds counts as held, 0.5 doesn't.
            if (system.main.startLifetime.constantMax < HeldLife) continue;
            system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}

// Plays a list of effects one after another, each held for its number of frames; `_current` is the one shown last, cleared before the next starts and by `End`.
public class VfxSequence : MonoBehaviour
{
    private (string, int)[] _steps;
    private Transform _at;
    private Vector3 _scale;
    // Where each step is placed relative to `_at`.
    private Vector3 _offset;
    private VfxInstance _current;
    private int _next;
    private float _timer;

    public void Begin(Transform at, Vector3 scale, (string, int)[] steps, Vector3 offset)
    {
        _at = at;
        _scale = scale;
        _offset = offset;
        _steps = steps;
        // Run once now so the first step appears in the same frame as Begin.
        Update();
    }

    private void Update()
    {
        // Scaled time, unlike the sky fade, so steps stretch when the game slows and wait while
        // it's paused.
        _timer -= Time.deltaTime;
        if (_timer > 0f) return;
        // Cleared before the end check, so the last step's held particles go too when the list
        // runs out.
        if (_current) _current.ClearHeld();
        if (_next >= _steps.Length)
        {
            Destroy(gameObject);
            return;
        }

        (string name, int frames) = _steps[_next++];
        VfxInstance held = SlayerVfx.Play(name, _at, 1f, true);
        if (held)
        {
            held.transform.localScale = _scale;
            held.transform.localPosition = _offset;
        }
        // A zero-frame step isn't tracked, so nothing clears what it holds, and the next step
        // starts on the next update.
        _current = frames > 0 ? held : null;
        // Sixty frames to a second: 6 frames hold for 0.1 seconds.
        _timer = frames / 60f;
    }

    // Ends the sequence, clearing what the current step still holds.
    public void End()
    {
        if (_current) _current.ClearHeld();
        Destroy(gameObject);
    }
}
