// Stand-in for Unity's ParticleSystem, its modules and ParticleSystemRenderer: plain settings plus a particle count simulated from Time.time.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Mimics Unity's ParticleSystem without simulating particles: each particle is only a death
    /// time in a list, and emission and bursts are worked out lazily from Time.time whenever
    /// Advance runs inside isPlaying, time, Play, Pause, Stop or Emit. Positions, velocities,
    /// colours, shapes and the over-lifetime modules are stored but never read, so only counts,
    /// lifetimes and playing state behave like Unity. ParticleSystemRenderer gets its bounds from a
    /// reach estimate rather than from live particles.
    /// </summary>
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront, Depth }

    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curveMin = curveMax = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curveMin = curveMax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMin = null; curveMax = curve; constantMin = constantMax = multiplier; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; constantMin = constantMax = multiplier; }
            public float constant { get => constantMax; set { constantMax = value; constantMin = value; } }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : curveMultiplier;
                    default:
                        float a = curveMin != null ? curveMin.Evaluate(time) : 0f, b = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(a, b, lerpFactor) * curveMultiplier;
                }
            }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; gradientMin = gradientMax = null; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradientMin = gradientMax = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; gradientMin = null; gradientMax = gradient; colorMin = colorMax = Color.white; }
            public MinMaxGradient(Gradient min, Gradient max) { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; colorMin = colorMax = Color.white; }
            public Color color { get => colorMax; set { colorMax = value; colorMin = value; } }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor: return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    default:
                        Color a = gradientMin != null ? gradientMin.Evaluate(time) : Color.white, b = gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(a, b, lerpFactor);
                }
            }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public float probability;
            public Burst(float time, short count) : this(time, new MinMaxCurve(count), 1, 0.01f) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount), 1, 0.01f) { }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval) : this(time, new MinMaxCurve(minCount, maxCount), cycleCount, repeatInterval) { }
            public Burst(float time, MinMaxCurve count) : this(time, count, 1, 0.01f) { }
            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval)
            {
                this.time = time; this.count = count; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; probability = 1f;
            }
            public short minCount { get => (short)count.constantMin; set => count.constantMin = value; }
            public short maxCount { get => (short)count.constantMax; set => count.constantMax = value; }
        }

        public struct EmitParams
        {
            public Vector3 position, velocity, startSize3D;
            public float startSize, startLifetime, rotation, angularVelocity;
            public Color32 startColor;
            public uint randomSeed;
        }

        [Serializable]
        public sealed class MainModule
        {
            internal MainModule() { }
            public float duration = 5f;
            public bool loop = true;
            public MinMaxCurve startDelay = 0f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public bool startSize3D;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public float simulationSpeed = 1f;
            public bool useUnscaledTime;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemCullingMode cullingMode;
        }

        [Serializable]
        public sealed class EmissionModule
        {
            internal EmissionModule() { }
            internal Burst[] bursts = new Burst[0];
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public void SetBursts(Burst[] value) => bursts = value == null ? new Burst[0] : (Burst[])value.Clone();
            public void SetBursts(Burst[] value, int size) => bursts = value == null ? new Burst[0] : value.Take(size).ToArray();
        }

        [Serializable]
        public sealed class ShapeModule
        {
            internal ShapeModule() { }
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, radiusThickness = 1f, arc = 360f, length = 5f;
            public float randomDirectionAmount;
            public Vector3 position, rotation, scale = Vector3.one;
            public Mesh mesh;
            public MeshRenderer meshRenderer;
            public Texture2D texture;
        }

        [Serializable]
        public class OverLifetimeModule
        {
            internal OverLifetimeModule() { }
            public bool enabled;
            public MinMaxCurve x = 0f, y = 0f, z = 0f;
        }

        [Serializable]
        public sealed class VelocityOverLifetimeModule : OverLifetimeModule
        {
            internal VelocityOverLifetimeModule() { }
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve radial = 0f;
        }

        [Serializable]
        public sealed class LimitVelocityOverLifetimeModule
        {
            internal LimitVelocityOverLifetimeModule() { }
            public bool enabled;
            public MinMaxCurve limit = 1f, drag = 0f;
            public float dampen = 1f;
            public ParticleSystemSimulationSpace space;
            public bool multiplyDragByParticleSize = true;
            public bool multiplyDragByParticleVelocity = true;
        }

        [Serializable]
        public sealed class ColorOverLifetimeModule
        {
            internal ColorOverLifetimeModule() { }
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        [Serializable]
        public sealed class SizeOverLifetimeModule : OverLifetimeModule
        {
            internal SizeOverLifetimeModule() { }
            public MinMaxCurve size = 1f;
        }

        [Serializable]
        public sealed class RotationOverLifetimeModule : OverLifetimeModule
        {
            internal RotationOverLifetimeModule() { }
        }

        private MainModule m_main = new MainModule();
        public MainModule main => m_main;
        private EmissionModule m_emission = new EmissionModule();
        public EmissionModule emission => m_emission;
        private ShapeModule m_shape = new ShapeModule();
        public ShapeModule shape => m_shape;
        private VelocityOverLifetimeModule m_velocityOverLifetime = new VelocityOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime => m_velocityOverLifetime;
        private LimitVelocityOverLifetimeModule m_limitVelocityOverLifetime = new LimitVelocityOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => m_limitVelocityOverLifetime;
        private ColorOverLifetimeModule m_colorOverLifetime = new ColorOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime => m_colorOverLifetime;
        private SizeOverLifetimeModule m_sizeOverLifetime = new SizeOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime => m_sizeOverLifetime;
        private RotationOverLifetimeModule m_rotationOverLifetime = new RotationOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime => m_rotationOverLifetime;

        // The simulation: particle death times, emission cursor, all advanced lazily to Time.time.
        private readonly List<float> deaths = new List<float>();
        private bool playing, emitting, paused;
        private float playStart, simulatedTo, emissionCarry;
        private int burstsFired, cyclesDone;
        private System.Random rng = new System.Random(1);
        public uint randomSeed;
        public bool useAutoRandomSeed = true;
        public int emitted { get; private set; }

        private float Now => main.useUnscaledTime ? Time.unscaledTime : Time.time;

        private void Advance()
        {
            float now = Now;
            if (paused) { simulatedTo = now; return; }
            if (playing && emitting)
            {
                float duration = Mathf.Max(0.0001f, main.duration);
                float from = simulatedTo, to = now;
                while (from < to)
                {
                    float cycleStart = playStart + cyclesDone * duration;
                    float cycleEnd = cycleStart + duration;
                    float stepEnd = Mathf.Min(to, cycleEnd);
                    if (emission.enabled)
                    {
                        emissionCarry += emission.rateOverTime.Evaluate((from - cycleStart) / duration, (float)rng.NextDouble()) * (stepEnd - from) * main.simulationSpeed;
                        int whole = (int)emissionCarry;
                        emissionCarry -= whole;
                        for (int i = 0; i < whole; i++) Spawn(from + (stepEnd - from) * (i + 1) / (whole + 1), -1f);
                        var bursts = emission.bursts.OrderBy(b => b.time).ToArray();
                        // Bursts fire once per cycle at their time, whereas Unity also rolls each
                        // burst's probability and repeats it cycleCount times every
                        // repeatInterval; here probability, cycleCount and repeatInterval are
                        // stored but ignored.
                        while (burstsFired < bursts.Length && cycleStart + bursts[burstsFired].time <= stepEnd)
                        {
                            var b = bursts[burstsFired];
                            int count = Mathf.RoundToInt(b.count.Evaluate(0f, (float)rng.NextDouble()));
                            for (int i = 0; i < count; i++) Spawn(cycleStart + b.time, -1f);
                            burstsFired++;
                        }
                    }
                    from = stepEnd;
                    if (stepEnd >= cycleEnd)
                    {
                        if (!main.loop) { emitting = false; break; }
                        cyclesDone++; burstsFired = 0;
                    }
                }
            }
            simulatedTo = now;
            deaths.RemoveAll(d => d <= now);
            if (playing && !emitting && deaths.Count == 0) Finish();
        }

        private void Spawn(float birth, float lifetime)
        {
            if (deaths.Count >= main.maxParticles) return;
            float life = lifetime > 0f ? lifetime : main.startLifetime.Evaluate(0f, (float)rng.NextDouble());
            deaths.Add(birth + Mathf.Max(0.0001f, life));
            emitted++;
        }

        /// <summary>
        /// A Callback stop action does nothing here, unlike Unity, which sends
        /// OnParticleSystemStopped to the object's scripts when the system finishes.
        /// </summary>
        private void Finish()
        {
            playing = false;
            if (main.stopAction == ParticleSystemStopAction.Destroy) Object.Destroy(gameObject);
            else if (main.stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
        }

        private IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public bool isPlaying { get { Advance(); return playing && !paused; } }
        public bool isPaused => paused;
        public float time
        {
            get { Advance(); return playing ? (Now - playStart) % Mathf.Max(0.0001f, main.duration) : 0f; }
            set { playStart = Now - value; }
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var s in Family(withChildren)) s.PlayOwn();
        }
        private void PlayOwn()
        {
            if (paused) { paused = false; simulatedTo = Now; return; }
            if (playing && emitting) return;
            if (useAutoRandomSeed) rng = new System.Random(Environment.TickCount ^ GetHashCode()); else rng = new System.Random((int)randomSeed);
            playing = true; emitting = true;
            playStart = Now + main.startDelay.Evaluate(0f, (float)rng.NextDouble());
            simulatedTo = playStart;
            cyclesDone = 0; burstsFired = 0; emissionCarry = 0f;
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var s in Family(withChildren)) { s.Advance(); s.paused = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Family(withChildren))
            {
                s.Advance();
                s.emitting = false;
                s.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { s.deaths.Clear(); if (s.playing) s.Finish(); }
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var s in Family(withChildren)) s.deaths.Clear(); }
        public void Emit(int count)
        {
            Advance();
            for (int i = 0; i < count; i++) Spawn(Now, -1f);
        }
        /// <summary>
        /// Only startLifetime is taken from emitParams here, unlike Unity, which also applies the
        /// position, velocity, size, rotation, colour and seed overrides it carries.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Advance();
            for (int i = 0; i < count; i++) Spawn(Now, emitParams.startLifetime > 0f ? emitParams.startLifetime : -1f);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        private readonly List<Mesh> meshes = new List<Mesh>();
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment = ParticleSystemRenderSpace.View;
        public ParticleSystemSortMode sortMode = ParticleSystemSortMode.None;
        public float minParticleSize;
        public float maxParticleSize = 0.5f;
        public Vector3 pivot;
        public Mesh mesh { get => meshes.Count > 0 ? meshes[0] : null; set { meshes.Clear(); if (value) meshes.Add(value); } }
        public int meshCount => meshes.Count;
        protected override bool GeometryInWorldSpace => true;
        /// <summary>
        /// Unity bounds the live particles, but this stub returns a cube centred on the transform
        /// with side 2 × (startSpeed max × startLifetime max + startSize max), at least 0.1.
        /// Example: speed 5, lifetime 5 and size 1 give a side of 52.
        /// </summary>
        protected override Bounds LocalGeometryBounds()
        {
            var system = GetComponent<ParticleSystem>();
            float reach = system ? system.main.startSpeed.constantMax * system.main.startLifetime.constantMax + system.main.startSize.constantMax : 1f;
            return new Bounds(transform.position, Vector3.one * Mathf.Max(0.1f, reach * 2f));
        }
    }
}
