// Stand-in for UnityEngine's ParticleSystem: module structs are handles that write through to their system; particles are emitted, aged and moved lazily by Time.time; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSubEmitterType { Birth, Collision, Death, Trigger, Manual }
    [Flags] public enum ParticleSystemSubEmitterProperties { InheritNothing = 0, InheritEverything = 31, InheritColor = 1, InheritSize = 2, InheritRotation = 4, InheritLifetime = 8, InheritDuration = 16 }
    public enum ParticleSystemVertexStream { Position, Normal, Tangent, Color, UV, UV2, UV3, UV4, AnimBlend, AnimFrame, Center, VertexID, SizeX, SizeXY, SizeXYZ, Rotation, Rotation3D, RotationSpeed, Rotation3DSpeed, Velocity, Speed, AgePercent, InvStartLifetime, StableRandomX, Custom1X = 44, Custom1XY, Custom1XYZ, Custom1XYZW, Custom2X, Custom2XY, Custom2XYZ, Custom2XYZW }

    public sealed class ParticleSystem : Component
    {
        [Serializable] internal sealed class Toggle { public bool enabled; }
        [Serializable] internal sealed class MainState
        {
            public float duration = 5f; public bool loop = true, playOnAwake = true; public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace; public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public Transform customSimulationSpace; public ParticleSystemStopAction stopAction;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
        }
        [Serializable] internal sealed class EmissionState { public bool enabled = true; public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f; public Burst[] bursts = new Burst[0]; }
        [Serializable] internal sealed class ShapeState { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float angle = 25f, radius = 1f; public Vector3 rotation, scale = Vector3.one; }
        [Serializable] internal sealed class ColorState { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] internal sealed class SizeState { public bool enabled; public MinMaxCurve size = 1f; }
        [Serializable] internal sealed class CustomState
        {
            public bool enabled;
            public readonly ParticleSystemCustomDataMode[] modes = new ParticleSystemCustomDataMode[2];
            public readonly int[] counts = new int[2];
            public readonly MinMaxCurve[] vectors = new MinMaxCurve[8];
            public readonly MinMaxGradient[] colors = { Color.white, Color.white };
        }
        [Serializable] internal sealed class SubState { public bool enabled; public readonly List<(ParticleSystem system, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties)> list = new(); }

        internal readonly MainState mainState = new MainState();
        internal readonly EmissionState emissionState = new EmissionState();
        internal readonly ShapeState shapeState = new ShapeState();
        internal readonly ColorState colorState = new ColorState();
        internal readonly SizeState sizeState = new SizeState();
        internal readonly CustomState customState = new CustomState();
        internal readonly SubState subState = new SubState();
        internal readonly Toggle collisionState = new Toggle(), triggerState = new Toggle(), forcesState = new Toggle(), velocityState = new Toggle(),
            limitVelocityState = new Toggle(), inheritState = new Toggle(), forceState = new Toggle(), colorSpeedState = new Toggle(), sizeSpeedState = new Toggle(),
            rotationState = new Toggle(), rotationSpeedState = new Toggle(), noiseState = new Toggle(), sheetState = new Toggle(), trailsState = new Toggle();

        readonly List<Particle> live = new List<Particle>();
        [NonSerialized] readonly System.Random random = new System.Random();
        bool playing, paused;
        float lastTime = float.NaN, playTime, rateDebt;
        int burstsFired;

        public MainModule main => new MainModule(Ready(this));
        public EmissionModule emission => new EmissionModule(Ready(this));
        public ShapeModule shape => new ShapeModule(Ready(this));
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(Ready(this));
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(Ready(this));
        public CustomDataModule customData => new CustomDataModule(Ready(this));
        public SubEmittersModule subEmitters => new SubEmittersModule(Ready(this));
        public CollisionModule collision => new CollisionModule(Ready(collisionState));
        public TriggerModule trigger => new TriggerModule(Ready(triggerState));
        public ExternalForcesModule externalForces => new ExternalForcesModule(Ready(forcesState));
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(Ready(velocityState));
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(Ready(limitVelocityState));
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(Ready(inheritState));
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(Ready(forceState));
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(Ready(colorSpeedState));
        public SizeBySpeedModule sizeBySpeed => new SizeBySpeedModule(Ready(sizeSpeedState));
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(Ready(rotationState));
        public RotationBySpeedModule rotationBySpeed => new RotationBySpeedModule(Ready(rotationSpeedState));
        public NoiseModule noise => new NoiseModule(Ready(noiseState));
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(Ready(sheetState));
        public TrailModule trails => new TrailModule(Ready(trailsState));

        public int particleCount { get { Advance(); return live.Count; } }

        // A particle system always has its renderer: it is added the first time the system is used.
        bool hasRenderer;
        T Ready<T>(T value)
        {
            if (!hasRenderer && gameObject) { hasRenderer = true; if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>(); }
            return value;
        }
        public bool isPlaying => playing && !paused;

        IEnumerable<ParticleSystem> Targets(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }
        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem s in Targets(withChildren))
            {
                s.Advance();
                if (!s.playing) { s.playTime = 0f; s.burstsFired = 0; s.rateDebt = 0f; }
                s.playing = true; s.paused = false;
            }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (ParticleSystem s in Targets(withChildren)) { s.Advance(); s.paused = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem s in Targets(withChildren))
            {
                s.Advance();
                s.playing = false; s.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.live.Clear();
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (ParticleSystem s in Targets(withChildren)) { s.Advance(); s.live.Clear(); } }

        public void Emit(int count) { Advance(); for (int i = 0; i < count; i++) Spawn(default); }
        public void Emit(EmitParams emitParams, int count) { Advance(); for (int i = 0; i < count; i++) Spawn(emitParams); }

        public int GetParticles(Particle[] particles)
        {
            Advance();
            int n = Math.Min(particles.Length, live.Count);
            for (int i = 0; i < n; i++) particles[i] = live[i];
            return n;
        }
        public int GetParticles(Particle[] particles, int size) { Advance(); int n = Math.Min(Math.Min(size, particles.Length), live.Count); for (int i = 0; i < n; i++) particles[i] = live[i]; return n; }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);
        public void SetParticles(Particle[] particles, int size)
        {
            Advance();
            live.Clear();
            int n = Math.Min(Math.Min(size, particles.Length), mainState.maxParticles);
            for (int i = 0; i < n; i++) if (particles[i].remainingLifetime > 0f) live.Add(particles[i]);
        }

        float Random01() => (float)random.NextDouble();

        void Spawn(EmitParams p)
        {
            if (live.Count >= mainState.maxParticles) return;
            // Custom simulation space falls through to the local branch here, while Unity
            // simulates relative to customSimulationSpace.
            bool world = mainState.simulationSpace == ParticleSystemSimulationSpace.World;
            // Shape type, angle, radius, rotation and scale are ignored here. Directions are
            // random within a cube, then normalized, and every particle starts at one point. Unity
            // emits from the configured shape instead, which by default is a 25-degree cone.
            Vector3 direction = shapeState.enabled ? new Vector3(Random01() * 2f - 1f, Random01() * 2f - 1f, Random01() * 2f - 1f).normalized : Vector3.forward;
            if (world) direction = transform.rotation * direction;
            // Curve-mode start values are read at a random point on the curve here, while Unity
            // reads them at the system's normalized time.
            float lifetime = p.lifetimeSet ? p.startLifetime : mainState.startLifetime.Pick(Random01());
            var particle = new Particle
            {
                position = p.positionSet ? p.position : world ? transform.position : Vector3.zero,
                velocity = p.velocitySet ? p.velocity : direction * mainState.startSpeed.Pick(Random01()),
                startLifetime = lifetime,
                remainingLifetime = lifetime,
                startSize = p.sizeSet ? p.startSize : mainState.startSize.Pick(Random01()),
                startColor = p.colorSet ? p.startColor : (Color32)mainState.startColor.Pick(Random01()),
                randomSeed = (uint)random.Next(),
            };
            if (lifetime > 0f) live.Add(particle);
        }

        // Brings the simulation up to Time.time: ages and moves particles, and emits by rate and bursts while playing.
        void Advance()
        {
            Ready(this);
            float now = Time.time;
            float dt = float.IsNaN(lastTime) ? 0f : now - lastTime;
            lastTime = now;
            if (dt <= 0f || paused || !gameObject.activeInHierarchy) return;
            Vector3 gravity = Physics.gravity * mainState.gravityModifier.Pick(0.5f);
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Particle p = live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { live.RemoveAt(i); continue; }
                p.velocity += gravity * dt;
                p.position += p.velocity * dt;
                live[i] = p;
            }
            if (!playing) return;
            float before = playTime;
            playTime += dt;
            if (!emissionState.enabled) return;
            float duration = Math.Max(0.0001f, mainState.duration);
            if (!mainState.loop && before >= duration) { playing = false; return; }
            // Rate over distance is never applied. A curve rate is always read at 0.5, whereas
            // Unity evaluates it along the system's duration.
            rateDebt += emissionState.rateOverTime.Pick(0.5f) * dt;
            for (; rateDebt >= 1f; rateDebt -= 1f) Spawn(default);
            Burst[] bursts = emissionState.bursts;
            float cycleTime = mainState.loop ? playTime % duration : playTime;
            if (mainState.loop && before % duration > cycleTime) burstsFired = 0;
            for (; burstsFired < bursts.Length && bursts[burstsFired].time <= cycleTime; burstsFired++)
                for (int i = 0; i < bursts[burstsFired].count; i++) Spawn(default);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
        }

        public struct EmitParams
        {
            Vector3 pos, vel; float life, size; Color32 col;
            internal bool positionSet, velocitySet, lifetimeSet, sizeSet, colorSet;
            public Vector3 position { get => pos; set { pos = value; positionSet = true; } }
            public Vector3 velocity { get => vel; set { vel = value; velocitySet = true; } }
            public float startLifetime { get => life; set { life = value; lifetimeSet = true; } }
            public float startSize { get => size; set { size = value; sizeSet = true; } }
            public Color32 startColor { get => col; set { col = value; colorSet = true; } }
        }

        public struct Burst
        {
            internal float time; internal short count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct MinMaxCurve
        {
            internal ParticleSystemCurveMode curveMode; internal float min, max, multiplier; internal AnimationCurve curve;
            public MinMaxCurve(float constant) { curveMode = ParticleSystemCurveMode.Constant; min = max = constant; multiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { curveMode = ParticleSystemCurveMode.TwoConstants; this.min = min; this.max = max; multiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { curveMode = ParticleSystemCurveMode.Curve; min = max = 0f; this.multiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal float Pick(float t) => curveMode == ParticleSystemCurveMode.Curve ? (curve != null ? curve.Evaluate(t) : 0f) * multiplier : min + (max - min) * t;
        }

        public struct MinMaxGradient
        {
            internal Color color; internal Gradient gradient;
            public ParticleSystemGradientMode mode { get; set; }
            public MinMaxGradient(Color color) { this.color = color; gradient = null; mode = ParticleSystemGradientMode.Color; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; mode = ParticleSystemGradientMode.Gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            internal Color Pick(float t) => gradient != null ? gradient.Evaluate(mode == ParticleSystemGradientMode.RandomColor ? t : 0f) : color;
        }

        public struct MainModule
        {
            readonly MainState s;
            internal MainModule(ParticleSystem system) { s = system.mainState; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            /// <summary>
            /// playOnAwake is only stored: nothing in this stub starts the system on awake, while
            /// Unity plays it then when this is true.
            /// </summary>
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public Transform customSimulationSpace { get => s.customSimulationSpace; set => s.customSimulationSpace = value; }
            /// <summary>
            /// stopAction is only stored: Unity disables, destroys or calls back when the system
            /// finishes, and this stub never does.
            /// </summary>
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        }

        public struct EmissionModule
        {
            readonly EmissionState s;
            internal EmissionModule(ParticleSystem system) { s = system.emissionState; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
            public int burstCount { get => s.bursts.Length; set => Array.Resize(ref s.bursts, Math.Max(0, value)); }
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, s.bursts.Length); Array.Copy(s.bursts, bursts, n); return n; }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts?.Length ?? 0);
            public void SetBursts(Burst[] bursts, int size)
            {
                var copy = new Burst[Math.Max(0, Math.Min(size, bursts?.Length ?? 0))];
                if (copy.Length > 0) Array.Copy(bursts, copy, copy.Length);
                Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
                s.bursts = copy;
            }
        }

        public struct ShapeModule
        {
            readonly ShapeState s;
            internal ShapeModule(ParticleSystem system) { s = system.shapeState; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public Vector3 rotation { get => s.rotation; set => s.rotation = value; }
            public Vector3 scale { get => s.scale; set => s.scale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ColorState s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system.colorState; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly SizeState s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system.sizeState; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public struct CustomDataModule
        {
            readonly CustomState s;
            internal CustomDataModule(ParticleSystem system) { s = system.customState; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => s.modes[(int)stream] = mode;
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => s.modes[(int)stream];
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => s.counts[(int)stream] = Math.Clamp(count, 0, 4);
            public int GetVectorComponentCount(ParticleSystemCustomData stream) => s.counts[(int)stream];
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => s.vectors[(int)stream * 4 + component] = curve;
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) => s.vectors[(int)stream * 4 + component];
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => s.colors[(int)stream] = gradient;
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => s.colors[(int)stream];
        }

        public struct SubEmittersModule
        {
            readonly SubState s;
            internal SubEmittersModule(ParticleSystem system) { s = system.subState; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public int subEmittersCount => s.list.Count;
            /// <summary>
            /// Sub-emitters are only recorded: no birth, death or other event ever spawns them
            /// here, unlike Unity.
            /// </summary>
            public void AddSubEmitter(ParticleSystem subEmitter, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties) => s.list.Add((subEmitter, type, properties));
            public ParticleSystem GetSubEmitterSystem(int index) => s.list[index].system;
            public ParticleSystemSubEmitterType GetSubEmitterType(int index) => s.list[index].type;
            public ParticleSystemSubEmitterProperties GetSubEmitterProperties(int index) => s.list[index].properties;
        }

        /// <summary>
        /// These modules keep only the enabled flag and none of them changes the simulation,
        /// whereas in Unity each has its own settings and effect.
        /// </summary>
        public struct CollisionModule { readonly Toggle s; internal CollisionModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct TriggerModule { readonly Toggle s; internal TriggerModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct ExternalForcesModule { readonly Toggle s; internal ExternalForcesModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct VelocityOverLifetimeModule { readonly Toggle s; internal VelocityOverLifetimeModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct LimitVelocityOverLifetimeModule { readonly Toggle s; internal LimitVelocityOverLifetimeModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct InheritVelocityModule { readonly Toggle s; internal InheritVelocityModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct ForceOverLifetimeModule { readonly Toggle s; internal ForceOverLifetimeModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct ColorBySpeedModule { readonly Toggle s; internal ColorBySpeedModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct SizeBySpeedModule { readonly Toggle s; internal SizeBySpeedModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct RotationOverLifetimeModule { readonly Toggle s; internal RotationOverLifetimeModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct RotationBySpeedModule { readonly Toggle s; internal RotationBySpeedModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct NoiseModule { readonly Toggle s; internal NoiseModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct TextureSheetAnimationModule { readonly Toggle s; internal TextureSheetAnimationModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
        public struct TrailModule { readonly Toggle s; internal TrailModule(Toggle s) { this.s = s; } public bool enabled { get => s.enabled; set => s.enabled = value; } }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        readonly List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
        Mesh[] meshes = new Mesh[0];
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Vector3 pivot { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
        public int activeVertexStreamsCount => streams.Count;
        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { streams.Clear(); streams.AddRange(this.streams); }
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { this.streams.Clear(); this.streams.AddRange(streams); }
        public int meshCount => meshes.Length;
        public int GetMeshes(Mesh[] meshes) { int n = Math.Min(meshes.Length, this.meshes.Length); Array.Copy(this.meshes, meshes, n); return n; }
        public void SetMeshes(Mesh[] meshes) => SetMeshes(meshes, meshes?.Length ?? 0);
        public void SetMeshes(Mesh[] meshes, int size) { this.meshes = new Mesh[Math.Min(size, meshes?.Length ?? 0)]; if (this.meshes.Length > 0) Array.Copy(meshes, this.meshes, this.meshes.Length); }
    }
}
