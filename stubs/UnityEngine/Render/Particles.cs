// Stand-in for the Unity engine: ParticleSystem with the modules the files set, ParticleSystemRenderer, Gradient, AnimationCurve
// and their enums. A module is a view onto its system's settings (setting it through a copy changes the system, as in the engine);
// the settings are kept, no particle is simulated or drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Every module struct holds only a reference to its system and reaches that system's one
    /// Settings value through the ref property S, so a module fetched once still sees later
    /// changes. Play, Pause, Stop, Clear and Emit only move a playing flag and a particle counter.
    /// When asked, they reach child systems through GetComponentsInChildren; without a GameObject,
    /// they reach only the system itself.
    /// </summary>
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum GradientMode { Blend, Fixed }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(new Color(1f, 1f, 1f, 1f), 0f), new GradientColorKey(new Color(1f, 1f, 1f, 1f), 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colorKeys.Clone(); set => _colorKeys = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphaKeys.Clone(); set => _alphaKeys = (GradientAlphaKey[])value.Clone(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private ParticleSystemRenderMode m_renderMode;
        [SerializeField] private ParticleSystemRenderSpace m_alignment;
        [SerializeField] private Mesh m_mesh;
        [SerializeField] private Material m_trailMaterial;
        [SerializeField] private float m_sortingFudge;
        [SerializeField] private float m_velocityScale;
        [SerializeField] private float m_lengthScale = 2f;

        public ParticleSystemRenderMode renderMode { get => m_renderMode; set => m_renderMode = value; }
        public ParticleSystemRenderSpace alignment { get => m_alignment; set => m_alignment = value; }
        public Mesh mesh { get => m_mesh; set => m_mesh = value; }
        public Material trailMaterial { get => m_trailMaterial; set => m_trailMaterial = value; }
        public float sortingFudge { get => m_sortingFudge; set => m_sortingFudge = value; }
        public float velocityScale { get => m_velocityScale; set => m_velocityScale = value; }
        public float lengthScale { get => m_lengthScale; set => m_lengthScale = value; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Settings of every module, kept in one field per system so a module copy writes through.
        internal struct Settings
        {
            public Settings() { }

            public bool loop = true, playOnAwake = true;
            public float duration = 5f, simulationSpeed = 1f, startSizeMultiplier = 1f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = new Color(1f, 1f, 1f, 1f);

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public int burstCount;

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, angle = 25f, length = 5f;
            public Vector3 shapeScale = new Vector3(1f, 1f, 1f);

            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve velX = 0f, velY = 0f, velZ = 0f, radial = 0f;

            public bool noiseEnabled;
            public float noiseStrength = 1f, noiseFrequency = 0.5f, noiseScrollSpeed;
            public int octaveCount = 1;

            public bool rotationEnabled;
            public MinMaxCurve rotZ = 0f;

            public bool sizeEnabled;
            public MinMaxCurve size = 1f;

            public bool colorEnabled;
            public MinMaxGradient color = new Color(1f, 1f, 1f, 1f);

            public bool colorBySpeedEnabled;
            public MinMaxGradient colorBySpeed = new Color(1f, 1f, 1f, 1f);
        }

        [SerializeField] private Settings m_settings = new Settings();
        private bool _playing;
        private int _count;

        internal ref Settings S => ref m_settings;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);

        public bool isPlaying => _playing;
        public int particleCount => _count;

        public void Play() => Play(true);
        public void Play(bool withChildren) { _playing = true; if (withChildren) foreach (ParticleSystem c in Children()) c._playing = true; }
        public void Pause() => _playing = false;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in withChildren ? Children() : new[] { this })
            {
                p._playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p._count = 0;
            }
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (ParticleSystem p in withChildren ? Children() : new[] { this }) p._count = 0; }
        /// <summary>
        /// No particle ever dies here, so the count drops only through Clear or Stop with
        /// StopEmittingAndClear. With maxParticles 1000 and 990 alive, Emit(20) gives 1000, and a
        /// negative count adds nothing.
        /// </summary>
        public void Emit(int count) => _count = Math.Min(S.maxParticles, _count + Math.Max(0, count));

        private ParticleSystem[] Children() => gameObject != null ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }

            public float constant { get => constantMax; set => constantMin = constantMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMin = gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMin = gradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public bool loop { get => _ps.S.loop; set => _ps.S.loop = value; }
            public bool playOnAwake { get => _ps.S.playOnAwake; set => _ps.S.playOnAwake = value; }
            public float duration { get => _ps.S.duration; set => _ps.S.duration = value; }
            public float simulationSpeed { get => _ps.S.simulationSpeed; set => _ps.S.simulationSpeed = value; }
            public int maxParticles { get => _ps.S.maxParticles; set => _ps.S.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps.S.simulationSpace; set => _ps.S.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => _ps.S.scalingMode; set => _ps.S.scalingMode = value; }
            public MinMaxCurve startLifetime { get => _ps.S.startLifetime; set => _ps.S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps.S.startSpeed; set => _ps.S.startSpeed = value; }
            public MinMaxCurve startSize { get => _ps.S.startSize; set => _ps.S.startSize = value; }
            /// <summary>
            /// Kept apart from startSize, unlike Unity, where this multiplier reads and writes the
            /// startSize curve's own value; here, setting startSize to 3 still leaves a multiplier
            /// of 1.
            /// </summary>
            public float startSizeMultiplier { get => _ps.S.startSizeMultiplier; set => _ps.S.startSizeMultiplier = value; }
            public MinMaxCurve startRotation { get => _ps.S.startRotation; set => _ps.S.startRotation = value; }
            public MinMaxCurve gravityModifier { get => _ps.S.gravityModifier; set => _ps.S.gravityModifier = value; }
            public MinMaxGradient startColor { get => _ps.S.startColor; set => _ps.S.startColor = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.S.emissionEnabled; set => _ps.S.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps.S.rateOverTime; set => _ps.S.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => _ps.S.rateOverDistance; set => _ps.S.rateOverDistance = value; }
            /// <summary>
            /// Only a number is kept, with no bursts behind it; in Unity this count sizes the burst
            /// list.
            /// </summary>
            public int burstCount { get => _ps.S.burstCount; set => _ps.S.burstCount = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.S.shapeEnabled; set => _ps.S.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _ps.S.shapeType; set => _ps.S.shapeType = value; }
            public float radius { get => _ps.S.radius; set => _ps.S.radius = value; }
            public float radiusThickness { get => _ps.S.radiusThickness; set => _ps.S.radiusThickness = value; }
            public float angle { get => _ps.S.angle; set => _ps.S.angle = value; }
            public float length { get => _ps.S.length; set => _ps.S.length = value; }
            public Vector3 scale { get => _ps.S.shapeScale; set => _ps.S.shapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.S.velocityEnabled; set => _ps.S.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => _ps.S.velocitySpace; set => _ps.S.velocitySpace = value; }
            public MinMaxCurve x { get => _ps.S.velX; set => _ps.S.velX = value; }
            public MinMaxCurve y { get => _ps.S.velY; set => _ps.S.velY = value; }
            public MinMaxCurve z { get => _ps.S.velZ; set => _ps.S.velZ = value; }
            public MinMaxCurve radial { get => _ps.S.radial; set => _ps.S.radial = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem _ps;
            internal NoiseModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.S.noiseEnabled; set => _ps.S.noiseEnabled = value; }
            /// <summary>
            /// Only the constant survives a set: a TwoConstants value of 0 to 2 reads back as a
            /// constant 2, whereas Unity keeps the whole curve.
            /// </summary>
            public MinMaxCurve strength { get => _ps.S.noiseStrength; set => _ps.S.noiseStrength = value.constant; }
            public float frequency { get => _ps.S.noiseFrequency; set => _ps.S.noiseFrequency = value; }
            /// <summary>
            /// As with strength, only constantMax is kept.
            /// </summary>
            public MinMaxCurve scrollSpeed { get => _ps.S.noiseScrollSpeed; set => _ps.S.noiseScrollSpeed = value.constant; }
            public int octaveCount { get => _ps.S.octaveCount; set => _ps.S.octaveCount = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.S.rotationEnabled; set => _ps.S.rotationEnabled = value; }
            public MinMaxCurve z { get => _ps.S.rotZ; set => _ps.S.rotZ = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.S.sizeEnabled; set => _ps.S.sizeEnabled = value; }
            public MinMaxCurve size { get => _ps.S.size; set => _ps.S.size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.S.colorEnabled; set => _ps.S.colorEnabled = value; }
            public MinMaxGradient color { get => _ps.S.color; set => _ps.S.color = value; }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem _ps;
            internal ColorBySpeedModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.S.colorBySpeedEnabled; set => _ps.S.colorBySpeedEnabled = value; }
            public MinMaxGradient color { get => _ps.S.colorBySpeed; set => _ps.S.colorBySpeed = value; }
        }
    }
}
