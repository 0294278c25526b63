// Stand-in for the Unity engine's ParticleSystem (plain): module values are stored on the system, Play/Stop set
// its state, Emit/GetParticles/SetParticles work over a plain particle list, nothing is simulated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each module property returns a new struct holding the system's shared Data object, so a
    /// write through any module copy lands on the system itself, as in Unity. Emit fills the
    /// particle list from that Data, up to maxParticles. Play and Stop flip the playing and
    /// emitting flags, optionally across child systems, and Stop can also clear the list.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Mesh = 6, Circle = 10, MeshRenderer = 13, SkinnedMeshRenderer = 14, Sprite = 19 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public partial class ParticleSystem : Component
    {
        [Serializable]
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; constantMax = multiplier; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; constantMax = multiplier; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color c) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = c; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = g; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }

        [Serializable]
        public partial struct Burst
        {
            public float time, probability, repeatInterval;
            public MinMaxCurve count;
            public int cycleCount;
            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short min, short max) : this(time, new MinMaxCurve(min, max)) { }
            public Burst(float time, float count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval) { this.time = time; this.count = count; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; probability = 1f; }
        }

        public partial struct Particle
        {
            public Vector3 position, velocity;
            public float remainingLifetime, startLifetime, startSize;
            public Color32 startColor;
            public uint randomSeed;
        }

        public partial struct EmitParams
        {
            internal bool hasPos, hasVel, hasLife, hasSeed;
            internal uint seed;
            public uint randomSeed { get => seed; set { seed = value; hasSeed = true; } }
            internal Vector3 pos, vel; internal float life;
            public Vector3 position { get => pos; set { pos = value; hasPos = true; } }
            public Vector3 velocity { get => vel; set { vel = value; hasVel = true; } }
            public float startLifetime { get => life; set { life = value; hasLife = true; } }
        }

        // All module values of one system (copied by Instantiate).
        [Serializable]
        internal class Data
        {
            public float duration = 5f, gravity, shapeRadius = 1f, shapeAngle = 25f;
            public bool loop = true, playOnAwake = true, colOn, sizeOn, velOn, forceOn, collisionOn;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, rateOverTime = 10f, rateOverDistance = 0f;
            public MinMaxCurve sizeOverLifetime = 1f, velY = 0f, velZ = 0f, forceY = 0f;
            public MinMaxGradient startColor = Color.white, colorOverLifetime = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public ParticleSystemSimulationSpace velSpace, forceSpace;
            public LayerMask collidesWith = -1;
            public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;
            public Burst[] bursts = new Burst[0];
        }
        internal Data d = new Data();
        [NonSerialized] readonly List<Particle> particles = new List<Particle>();
        [NonSerialized] bool playing, emitting, started;

        internal override void OnEngineLive(bool live) { if (live) { if (d.playOnAwake && !playing) Play(false); } else { playing = false; emitting = false; particles.Clear(); } }
        public bool isPlaying => playing;
        public bool useAutoRandomSeed { get; set; } = true;
        /// <summary>
        /// randomSeed and useAutoRandomSeed are stored but never read here, and Emit always draws
        /// seeds from Random.Range. In Unity, randomSeed repeats the same particles when
        /// useAutoRandomSeed is false.
        /// </summary>
        public uint randomSeed { get; set; }

        public void Play() => Play(true);
        public void Play(bool withChildren) { playing = true; emitting = true; started = true; if (withChildren) foreach (var c in Children()) c.Play(false); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            emitting = false; playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles.Clear();
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }
        IEnumerable<ParticleSystem> Children() { foreach (var c in GetComponentsInChildren<ParticleSystem>(true)) if (c != this) yield return c; }

        /// <summary>
        /// Unity samples each start value from its curve or range and places particles with the
        /// shape module. This stub ignores the shape module. Each particle gets the constantMax of
        /// lifetime, size and speed (for a curve-mode value that is its multiplier) and the
        /// colorMax colour. It starts at the transform position in world space or at zero in local
        /// space, and moves along transform.forward.
        /// </summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count && particles.Count < d.maxParticles; i++)
                particles.Add(new Particle { randomSeed = (uint)Random.Range(1, int.MaxValue), position = d.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero, startLifetime = d.startLifetime.constantMax, remainingLifetime = d.startLifetime.constantMax, startSize = d.startSize.constantMax, startColor = d.startColor.colorMax, velocity = transform.forward * d.startSpeed.constantMax });
        }
        public void Emit(EmitParams p, int count)
        {
            for (int i = 0; i < count && particles.Count < d.maxParticles; i++)
            {
                Emit(1); var x = particles[particles.Count - 1];
                if (p.hasPos) x.position = p.pos; if (p.hasVel) x.velocity = p.vel;
                if (p.hasLife) { x.startLifetime = p.life; x.remainingLifetime = p.life; }
                if (p.hasSeed) x.randomSeed = p.seed;
                particles[particles.Count - 1] = x;
            }
        }
        public int GetParticles(Particle[] buffer) { int n = Math.Min(buffer.Length, particles.Count); particles.CopyTo(0, buffer, 0, n); return n; }
        public void SetParticles(Particle[] buffer, int size) { particles.Clear(); for (int i = 0; i < Math.Min(size, buffer.Length); i++) particles.Add(buffer[i]); }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public partial struct MainModule
        {
            readonly Data d; internal MainModule(ParticleSystem s) { d = s.d; }
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            /// <summary>
            /// Unity keeps the whole curve, but this setter keeps only constantMax, so a range or
            /// curve reads back as a constant. For example, new MinMaxCurve(0.5f, 2f) reads back as
            /// 2.
            /// </summary>
            public MinMaxCurve gravityModifier { get => d.gravity; set => d.gravity = value.constantMax; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
        }
        public partial struct EmissionModule
        {
            readonly Data d; internal EmissionModule(ParticleSystem s) { d = s.d; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => d.rateOverDistance; set => d.rateOverDistance = value; }
            public int burstCount { get => d.bursts.Length; set => Array.Resize(ref d.bursts, Math.Max(0, value)); }
            public void SetBursts(Burst[] bursts) => d.bursts = (Burst[])bursts.Clone();
        }
        public partial struct ShapeModule
        {
            readonly Data d; internal ShapeModule(ParticleSystem s) { d = s.d; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.shapeRadius; set => d.shapeRadius = value; }
            public float angle { get => d.shapeAngle; set => d.shapeAngle = value; }
            public Vector3 position { get => d.shapePosition; set => d.shapePosition = value; }
            public Vector3 rotation { get => d.shapeRotation; set => d.shapeRotation = value; }
            public Vector3 scale { get => d.shapeScale; set => d.shapeScale = value; }
        }
        public partial struct ColorOverLifetimeModule
        {
            readonly Data d; internal ColorOverLifetimeModule(ParticleSystem s) { d = s.d; }
            public bool enabled { get => d.colOn; set => d.colOn = value; }
            public MinMaxGradient color { get => d.colorOverLifetime; set => d.colorOverLifetime = value; }
        }
        public partial struct SizeOverLifetimeModule
        {
            readonly Data d; internal SizeOverLifetimeModule(ParticleSystem s) { d = s.d; }
            public bool enabled { get => d.sizeOn; set => d.sizeOn = value; }
            public MinMaxCurve size { get => d.sizeOverLifetime; set => d.sizeOverLifetime = value; }
        }
        public partial struct VelocityOverLifetimeModule
        {
            readonly Data d; internal VelocityOverLifetimeModule(ParticleSystem s) { d = s.d; }
            public bool enabled { get => d.velOn; set => d.velOn = value; }
            public MinMaxCurve y { get => d.velY; set => d.velY = value; }
            public MinMaxCurve z { get => d.velZ; set => d.velZ = value; }
            public ParticleSystemSimulationSpace space { get => d.velSpace; set => d.velSpace = value; }
        }
        public partial struct ForceOverLifetimeModule
        {
            readonly Data d; internal ForceOverLifetimeModule(ParticleSystem s) { d = s.d; }
            public bool enabled { get => d.forceOn; set => d.forceOn = value; }
            public MinMaxCurve y { get => d.forceY; set => d.forceY = value; }
            public ParticleSystemSimulationSpace space { get => d.forceSpace; set => d.forceSpace = value; }
        }
        public partial struct CollisionModule
        {
            readonly Data d; internal CollisionModule(ParticleSystem s) { d = s.d; }
            public bool enabled { get => d.collisionOn; set => d.collisionOn = value; }
            public LayerMask collidesWith { get => d.collidesWith; set => d.collidesWith = value; }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }
}
