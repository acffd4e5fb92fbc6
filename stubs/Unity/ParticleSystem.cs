// Stand-in for UnityEngine.ParticleSystem: settings behind module handles, play state and lifetime from time alone (no particle simulation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, Mesh = 4 }
    public enum ParticleSystemRenderSpace { View = 0, Local = 2 }
    public enum ParticleSystemVertexStream { Position = 0, Color = 3, UV = 4, Custom1XYZW = 28 }
    public enum ParticleSystemCustomData { Custom1 = 0 }
    public enum ParticleSystemCustomDataMode { Disabled = 0, Vector = 1 }
    public enum ParticleSystemAnimationMode { Grid = 0 }
    public enum ParticleSystemAnimationType { WholeSheet = 0 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        // Settings the module handles point at; Instantiate deep-copies them with the component.
        internal sealed partial class Settings
        {
            public float duration = 5f, simulationSpeed = 1f;
            public bool loop = true, playOnAwake = true, startSize3D, startRotation3D;
            public MinMaxCurve startDelay = 0f, startLifetime = 5f, startSpeed = 5f;
            public MinMaxCurve startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
            public MinMaxCurve startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemEmitterVelocityMode emitterVelocityMode = ParticleSystemEmitterVelocityMode.Rigidbody;
            public int maxParticles = 1000;

            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public Burst[] bursts = Array.Empty<Burst>();

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, radiusThickness = 1f;
            public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one, boxThickness;

            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve velocityX = 0f, velocityY = 0f, velocityZ = 0f, radial = 0f, speedModifier = 1f;

            public bool limitEnabled;
            public MinMaxCurve limit = 1f;
            public float dampen;

            public bool forceEnabled;
            public ParticleSystemSimulationSpace forceSpace;
            public MinMaxCurve forceX = 0f, forceY = 0f, forceZ = 0f;

            public bool colorEnabled;
            public MinMaxGradient colorOverLifetime = Color.white;

            public bool sizeEnabled, sizeSeparateAxes;
            public MinMaxCurve sizeX = 1f, sizeY = 1f, sizeZ = 1f;

            public bool rotationEnabled, rotationSeparateAxes;
            public MinMaxCurve rotationX = 0f, rotationY = 0f, rotationZ = 0f;

            public bool sheetEnabled;
            public ParticleSystemAnimationMode sheetMode;
            public ParticleSystemAnimationType sheetAnimation;
            public int numTilesX = 1, numTilesY = 1, cycleCount = 1;
            public MinMaxCurve startFrame = 0f, frameOverTime = 0f;

            public bool customEnabled;
            public ParticleSystemCustomDataMode[] customModes = new ParticleSystemCustomDataMode[2];
            public int[] customCounts = new int[2];
            public MinMaxCurve[] customVectors = new MinMaxCurve[8];
        }

        internal Settings s = new Settings();
        [NonSerialized] bool playing, wasActive;
        [NonSerialized] float playStart, particlesUntil = float.NegativeInfinity;

        internal override void Activate()
        {
            base.Activate();
            if (wasActive) return;
            wasActive = true;
            if (s.playOnAwake) PlaySelf();
        }
        internal override void Deactivate()
        {
            if (!wasActive) return;
            wasActive = false;
            StopSelf(ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        IEnumerable<ParticleSystem> Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        float EmitEnd => playStart + s.startDelay.Largest + s.duration;

        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Targets(withChildren)) p.PlaySelf(); }
        void PlaySelf()
        {
            if (playing && (s.loop || Time.time < EmitEnd)) return;
            playing = true;
            playStart = Time.time;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (var p in Targets(withChildren)) p.StopSelf(stopBehavior); }
        void StopSelf(ParticleSystemStopBehavior behavior)
        {
            if (playing)
            {
                float emittedUntil = s.loop ? Time.time : Math.Min(Time.time, EmitEnd);
                if (emittedUntil >= playStart + s.startDelay.Smallest) particlesUntil = Math.Max(particlesUntil, emittedUntil + s.startLifetime.Largest);
            }
            playing = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) particlesUntil = float.NegativeInfinity;
        }

        // Emitted particles live up to the longest start lifetime from now.
        public void Emit(int count)
        {
            if (count > 0) particlesUntil = Math.Max(particlesUntil, Time.time + s.startLifetime.Largest);
        }

        // Live particles, or more to come: true while emitting (looping, or within delay + duration) or while the last particles' longest lifetime lasts.
        public bool IsAlive(bool withChildren)
        {
            foreach (var p in Targets(withChildren)) if (p.AliveSelf()) return true;
            return false;
        }
        bool AliveSelf()
        {
            if (Time.time < particlesUntil) return true;
            if (!playing) return false;
            return s.loop || Time.time < EmitEnd + s.startLifetime.Largest;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(s);
        public ShapeModule shape => new ShapeModule(s);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(s);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(s);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(s);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(s);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(s);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(s);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(s);
        public CustomDataModule customData => new CustomDataModule(s);

        public partial struct MainModule
        {
            readonly Settings s;
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) { this.p = p; s = p.s; }
            // As the engine does, a playing system keeps its duration.
            public float duration { get => s.duration; set { if (!p.playing) s.duration = value; } }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            // startSize is the x size; without startSize3D it is the only one used.
            public MinMaxCurve startSize { get => s.startSizeX; set => s.startSizeX = value; }
            public float startSizeMultiplier { get => s.startSizeX.Multiplier; set => s.startSizeX.Multiplier = value; }
            public MinMaxCurve startSizeX { get => s.startSizeX; set => s.startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.startSizeY; set => s.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.startSizeZ; set => s.startSizeZ = value; }
            public bool startRotation3D { get => s.startRotation3D; set => s.startRotation3D = value; }
            // startRotation is the z rotation, the one flat particles use.
            public MinMaxCurve startRotation { get => s.startRotationZ; set => s.startRotationZ = value; }
            public MinMaxCurve startRotationX { get => s.startRotationX; set => s.startRotationX = value; }
            public MinMaxCurve startRotationY { get => s.startRotationY; set => s.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => s.startRotationZ; set => s.startRotationZ = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => s.emitterVelocityMode; set => s.emitterVelocityMode = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        }

        public partial struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => s.bursts = (Burst[])(bursts ?? Array.Empty<Burst>()).Clone();
        }

        public partial struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
            public Vector3 boxThickness { get => s.boxThickness; set => s.boxThickness = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            readonly Settings s;
            internal VelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
            public MinMaxCurve radial { get => s.radial; set => s.radial = value; }
            public MinMaxCurve speedModifier { get => s.speedModifier; set => s.speedModifier = value; }
        }

        public partial struct LimitVelocityOverLifetimeModule
        {
            readonly Settings s;
            internal LimitVelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.limitEnabled; set => s.limitEnabled = value; }
            public MinMaxCurve limit { get => s.limit; set => s.limit = value; }
            public float dampen { get => s.dampen; set => s.dampen = value; }
        }

        public partial struct ForceOverLifetimeModule
        {
            readonly Settings s;
            internal ForceOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.forceEnabled; set => s.forceEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.forceSpace; set => s.forceSpace = value; }
            public MinMaxCurve x { get => s.forceX; set => s.forceX = value; }
            public MinMaxCurve y { get => s.forceY; set => s.forceY = value; }
            public MinMaxCurve z { get => s.forceZ; set => s.forceZ = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly Settings s;
            internal SizeOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public bool separateAxes { get => s.sizeSeparateAxes; set => s.sizeSeparateAxes = value; }
            // size is the x curve; without separateAxes it is the only one used.
            public MinMaxCurve size { get => s.sizeX; set => s.sizeX = value; }
            public MinMaxCurve x { get => s.sizeX; set => s.sizeX = value; }
            public MinMaxCurve y { get => s.sizeY; set => s.sizeY = value; }
            public MinMaxCurve z { get => s.sizeZ; set => s.sizeZ = value; }
        }

        public partial struct RotationOverLifetimeModule
        {
            readonly Settings s;
            internal RotationOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.rotationEnabled; set => s.rotationEnabled = value; }
            public bool separateAxes { get => s.rotationSeparateAxes; set => s.rotationSeparateAxes = value; }
            public MinMaxCurve x { get => s.rotationX; set => s.rotationX = value; }
            public MinMaxCurve y { get => s.rotationY; set => s.rotationY = value; }
            public MinMaxCurve z { get => s.rotationZ; set => s.rotationZ = value; }
        }

        public partial struct TextureSheetAnimationModule
        {
            readonly Settings s;
            internal TextureSheetAnimationModule(Settings s) { this.s = s; }
            public bool enabled { get => s.sheetEnabled; set => s.sheetEnabled = value; }
            public ParticleSystemAnimationMode mode { get => s.sheetMode; set => s.sheetMode = value; }
            public ParticleSystemAnimationType animation { get => s.sheetAnimation; set => s.sheetAnimation = value; }
            public int numTilesX { get => s.numTilesX; set => s.numTilesX = value; }
            public int numTilesY { get => s.numTilesY; set => s.numTilesY = value; }
            public int cycleCount { get => s.cycleCount; set => s.cycleCount = value; }
            public MinMaxCurve startFrame { get => s.startFrame; set => s.startFrame = value; }
            public MinMaxCurve frameOverTime { get => s.frameOverTime; set => s.frameOverTime = value; }
        }

        public partial struct CustomDataModule
        {
            readonly Settings s;
            internal CustomDataModule(Settings s) { this.s = s; }
            public bool enabled { get => s.customEnabled; set => s.customEnabled = value; }
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => s.customModes[(int)stream] = mode;
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => s.customCounts[(int)stream] = count;
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => s.customVectors[(int)stream * 4 + component] = curve;
        }

        public partial struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float _time, MinMaxCurve _count) { time = _time; count = _count; }
        }

        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMax;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            static float KeyMax(AnimationCurve c, bool max)
            {
                if (c == null || c.length == 0) return 0f;
                float v = c[0].value;
                foreach (var k in c.keys) v = max ? Math.Max(v, k.value) : Math.Min(v, k.value);
                return v;
            }
            // The largest and smallest values the curve can give (a curve's by its keys).
            internal float Largest => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => Math.Max(constantMin, constantMax),
                ParticleSystemCurveMode.Curve => curveMultiplier * KeyMax(curveMax, true),
                _ => constantMax,
            };
            internal float Smallest => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => Math.Min(constantMin, constantMax),
                ParticleSystemCurveMode.Curve => curveMultiplier * KeyMax(curveMax, false),
                _ => constantMax,
            };
            // The curve's overall scale: the constant, the larger of two constants, or the curve multiplier. Setting it rescales.
            internal float Multiplier
            {
                get => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;
                set
                {
                    if (mode == ParticleSystemCurveMode.TwoConstants)
                    {
                        if (constantMax != 0f) constantMin *= value / constantMax;
                        constantMax = value;
                    }
                    else if (mode == ParticleSystemCurveMode.Constant) constantMax = value;
                    else curveMultiplier = value;
                }
            }
        }

        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public Gradient gradient => gradientMax;
        }
    }

    public sealed partial class ParticleSystemRenderer : Renderer
    {
        List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };

        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Mesh mesh { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Vector3 pivot { get; set; }
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> list) => streams = new List<ParticleSystemVertexStream>(list);
    }
}
