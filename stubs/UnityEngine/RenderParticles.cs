// Stand-in (Unity): ParticleSystem with its modules, MinMaxCurve, MinMaxGradient and ParticleSystemRenderer.
// Plain: the modules keep the values set on them; Play/Stop/Pause/Emit/Clear change only flags and
// counters (particleCount, emittedCount). No particle is simulated or drawn.
// The modules are views on the system (as in Unity): a copy taken with `var m = ps.main` writes through.
using System;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }

            public float Evaluate(float time) { return Evaluate(time, 1f); }
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return constantMin + (constantMax - constantMin) * lerpFactor;
                    case ParticleSystemCurveMode.Curve: return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : 0f;
                    default:
                        float a = curveMin != null ? curveMin.Evaluate(time) : 0f, b = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return (a + (b - a) * lerpFactor) * curveMultiplier;
                }
            }
            // The scale of the value: the constant (the larger one of two), or the curves' multiplier.
            internal float Multiplier
            {
                get { return mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier; }
                set
                {
                    if (mode == ParticleSystemCurveMode.Constant) constantMax = value;
                    else if (mode == ParticleSystemCurveMode.TwoConstants)
                    {
                        if (constantMax != 0f) constantMin *= value / constantMax; else constantMin = value;
                        constantMax = value;
                    }
                    else curveMultiplier = value;
                }
            }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public Color Evaluate(float time) { return Evaluate(time, 1f); }
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    default:
                        Color a = gradientMin != null ? gradientMin.Evaluate(time) : Color.white, b = gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(a, b, lerpFactor);
                }
            }
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }

        /// <summary>Base of the modules (structs in Unity); a module is a view on one system's settings.</summary>
        public abstract class Module { internal Module Copy() { return (Module)MemberwiseClone(); } }

        public sealed class MainModule : Module
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool prewarm { get; set; }
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startDelay { get; set; } = 0f;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public float startSizeMultiplier { get { var c = startSize; return c.Multiplier; } set { var c = startSize; c.Multiplier = value; startSize = c; } }
            public bool startRotation3D { get; set; }
            public MinMaxCurve startRotation { get => startRotationZ; set => startRotationZ = value; }
            public MinMaxCurve startRotationX { get; set; } = 0f;
            public MinMaxCurve startRotationY { get; set; } = 0f;
            public MinMaxCurve startRotationZ { get; set; } = 0f;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; } = 0f;
            public float gravityModifierMultiplier { get { var c = gravityModifier; return c.Multiplier; } set { var c = gravityModifier; c.Multiplier = value; gravityModifier = c; } }
            public ParticleSystemSimulationSpace simulationSpace { get; set; } = ParticleSystemSimulationSpace.Local;
            public Transform customSimulationSpace { get; set; }
            public float simulationSpeed { get; set; } = 1f;
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public int maxParticles { get; set; } = 1000;
        }
        public sealed class EmissionModule : Module
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public float rateOverTimeMultiplier { get { var c = rateOverTime; return c.Multiplier; } set { var c = rateOverTime; c.Multiplier = value; rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get; set; } = 0f;
        }
        public sealed class ShapeModule : Module
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public float arc { get; set; } = 360f;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = new Vector3(1f, 1f, 1f);
        }
        public sealed class ColorOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }
        public sealed class SizeOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }
        public sealed class RotationOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
        }
        public sealed class NoiseModule : Module
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; } = 0f;
            public bool damping { get; set; } = true;
            public int octaveCount { get; set; } = 1;
            public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
        }
        public sealed class LimitVelocityOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public MinMaxCurve limit { get; set; } = 1f;
            public float dampen { get; set; }
            public MinMaxCurve drag { get; set; } = 0f;
        }
        public sealed class ForceOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; } = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
            public bool randomized { get; set; }
        }
        public sealed class TextureSheetAnimationModule : Module
        {
            public bool enabled { get; set; }
            public int numTilesX { get; set; } = 1;
            public int numTilesY { get; set; } = 1;
            public ParticleSystemAnimationType animation { get; set; } = ParticleSystemAnimationType.WholeSheet;
            public MinMaxCurve frameOverTime { get; set; } = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            public MinMaxCurve startFrame { get; set; } = 0f;
            public int cycleCount { get; set; } = 1;
        }
        public sealed class CollisionModule : Module
        {
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; } = ParticleSystemCollisionType.Planes;
            public ParticleSystemCollisionMode mode { get; set; } = ParticleSystemCollisionMode.Collision3D;
            public LayerMask collidesWith { get; set; } = -1;
            public ParticleSystemCollisionQuality quality { get; set; } = ParticleSystemCollisionQuality.High;
            public MinMaxCurve dampen { get; set; } = 0f;
            public MinMaxCurve bounce { get; set; } = 1f;
            public MinMaxCurve lifetimeLoss { get; set; } = 0f;
            public float radiusScale { get; set; } = 1f;
            public int maxCollisionShapes { get; set; } = 256;
            public bool enableDynamicColliders { get; set; } = true;
        }

        MainModule mainM = new MainModule();
        EmissionModule emissionM = new EmissionModule();
        ShapeModule shapeM = new ShapeModule();
        ColorOverLifetimeModule colM = new ColorOverLifetimeModule();
        SizeOverLifetimeModule sizeM = new SizeOverLifetimeModule();
        RotationOverLifetimeModule rotM = new RotationOverLifetimeModule();
        NoiseModule noiseM = new NoiseModule();
        LimitVelocityOverLifetimeModule limitM = new LimitVelocityOverLifetimeModule();
        ForceOverLifetimeModule forceM = new ForceOverLifetimeModule();
        TextureSheetAnimationModule sheetM = new TextureSheetAnimationModule();
        CollisionModule collisionM = new CollisionModule();
        int modulesOf;   // the instance id the modules were made for: a copy made by Instantiate gets its own

        public ParticleSystem() { modulesOf = GetInstanceID(); }
        void Own()
        {
            if (modulesOf == GetInstanceID()) return;
            modulesOf = GetInstanceID();
            mainM = (MainModule)mainM.Copy(); emissionM = (EmissionModule)emissionM.Copy(); shapeM = (ShapeModule)shapeM.Copy();
            colM = (ColorOverLifetimeModule)colM.Copy(); sizeM = (SizeOverLifetimeModule)sizeM.Copy(); rotM = (RotationOverLifetimeModule)rotM.Copy();
            noiseM = (NoiseModule)noiseM.Copy(); limitM = (LimitVelocityOverLifetimeModule)limitM.Copy(); forceM = (ForceOverLifetimeModule)forceM.Copy();
            sheetM = (TextureSheetAnimationModule)sheetM.Copy(); collisionM = (CollisionModule)collisionM.Copy();
        }

        // The renderer comes with the system ([RequireComponent]); until AddComponent honours that, the
        // first use of the system adds it.
        void Ensure() { Own(); var g = gameObject; if (!ReferenceEquals(g, null) && g.GetComponent<ParticleSystemRenderer>() == null) g.AddComponent<ParticleSystemRenderer>(); }

        public MainModule main { get { Ensure(); return mainM; } }
        public EmissionModule emission { get { Ensure(); return emissionM; } }
        public ShapeModule shape { get { Ensure(); return shapeM; } }
        public ColorOverLifetimeModule colorOverLifetime { get { Own(); return colM; } }
        public SizeOverLifetimeModule sizeOverLifetime { get { Own(); return sizeM; } }
        public RotationOverLifetimeModule rotationOverLifetime { get { Own(); return rotM; } }
        public NoiseModule noise { get { Own(); return noiseM; } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { Own(); return limitM; } }
        public ForceOverLifetimeModule forceOverLifetime { get { Own(); return forceM; } }
        public TextureSheetAnimationModule textureSheetAnimation { get { Own(); return sheetM; } }
        public CollisionModule collision { get { Own(); return collisionM; } }

        /// <summary>
        /// playOnAwake is never read here, so a system starts out playing even when it is set to
        /// false; in Unity such a system waits for Play.
        /// </summary>
        bool playing = true, paused, emitting = true;   // a new system plays on awake, as main.playOnAwake says
        int count;
        long emitted;

        public bool isPlaying { get { return playing && !paused; } }
        public bool isEmitting { get { return playing && emitting && !paused; } }
        public bool isStopped { get { return !playing && !paused && count == 0; } }
        public bool isPaused { get { return paused; } }
        public int particleCount { get { return count; } }
        /// <summary>
        /// Here time changes only when it is set or when Stop runs with StopEmittingAndClear; in
        /// Unity it is the playback position and advances while the system plays.
        /// </summary>
        public float time { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        /// <summary>Host: every particle asked for by Emit since the system was made.</summary>
        public long emittedCount { get { return emitted; } }

        ParticleSystem[] Family(bool withChildren)
        {
            Ensure();
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }
        public void Play() { Play(true); }
        public void Play(bool withChildren) { foreach (var p in Family(withChildren)) { p.playing = true; p.emitting = true; p.paused = false; } }
        public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }
        /// <summary>
        /// With StopEmitting the count is kept, and with nothing simulated it never falls. After an
        /// Emit, isStopped stays false and IsAlive stays true until Clear. In Unity the particles
        /// die over their lifetime, and the system then counts as stopped.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Family(withChildren))
            {
                p.playing = false; p.emitting = false; p.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p.count = 0; p.time = 0f; }
            }
        }
        public void Pause() { Pause(true); }
        public void Pause(bool withChildren) { foreach (var p in Family(withChildren)) if (p.playing) p.paused = true; }
        public void Clear() { Clear(true); }
        public void Clear(bool withChildren) { foreach (var p in Family(withChildren)) p.count = 0; }
        public bool IsAlive() { return IsAlive(true); }
        public bool IsAlive(bool withChildren)
        {
            foreach (var p in Family(withChildren)) if (p.playing || p.count > 0) return true;
            return false;
        }
        public void Emit(int count)
        {
            Ensure();
            if (count <= 0) return;
            emitted += count;
            this.count = Math.Min(Math.Max(0, mainM.maxParticles), this.count + count);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemSortMode sortMode { get; set; } = ParticleSystemSortMode.None;
        public Mesh mesh { get; set; }
        public float minParticleSize { get; set; } = 0f;
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
    }
}
