// Stand-in for the Unity engine: particle systems. A system holds its modules' settings and counts
// its particles: Emit and a playing system's emission add them (up to maxParticles), and each
// frame, after LateUpdate, every live particle ages and dies at the end of its start lifetime.
// Particles have no place, size or colour and nothing is drawn; the renderer holds its settings.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2,
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4,
        Box = 5,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
    }

    /// <summary>Unity adds a particle system's renderer with the system.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private static readonly List<ParticleSystem> Systems = new List<ParticleSystem>();
        private static readonly System.Random Rng = new System.Random();

        private Particles _particles;
        /// <summary>The part of a particle that the emission rate has owed since the last whole one.</summary>
        private float _owed;

        // The modules' settings, with Unity's defaults.
        private bool _playOnAwake = true;
        private bool _loop = true;
        private float _duration = 5f;
        private MinMaxCurve _startLifetime = new MinMaxCurve(5f);
        private MinMaxCurve _startSpeed = new MinMaxCurve(5f);
        private MinMaxCurve _startSize = new MinMaxCurve(1f);
        private MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        private MinMaxCurve _gravityModifier = new MinMaxCurve(0f);
        private int _maxParticles = 1000;
        private bool _useUnscaledTime;
        private ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        private Transform _customSimulationSpace;
        private bool _emissionEnabled = true;
        private MinMaxCurve _rateOverTime = new MinMaxCurve(10f);
        private bool _shapeEnabled = true;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private float _shapeAngle = 25f;
        private float _shapeRadius = 1f;
        private Vector3 _shapeScale = Vector3.one;
        private bool _sizeOverLifetimeEnabled;
        private MinMaxCurve _sizeOverLifetime = new MinMaxCurve(1f);
        private bool _colorOverLifetimeEnabled;
        private MinMaxGradient _colorOverLifetime = new MinMaxGradient(Color.white);
        private bool _noiseEnabled;
        private MinMaxCurve _noiseStrength = new MinMaxCurve(1f);
        private float _noiseFrequency = 0.5f;

        public ParticleSystem()
        {
            Systems.Add(this);
        }

        /// <summary>
        /// The live particles and the count emitted, kept with the system they belong to: a copy
        /// made by Instantiate gets the source's fields but starts with no particles, as in Unity.
        /// </summary>
        private sealed class Particles
        {
            internal readonly object Of;
            /// <summary>The seconds each live particle has left.</summary>
            internal readonly List<float> Lives = new List<float>();
            internal int Emitted;

            internal Particles(object of) { Of = of; }
        }

        private Particles Own => _particles != null && ReferenceEquals(_particles.Of, this) ? _particles : _particles = new Particles(this);
        private List<float> Lives => Own.Lives;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        /// <summary>The particles alive now.</summary>
        public int particleCount => Lives.Count;

        /// <summary>Played and not stopped since.</summary>
        public bool isPlaying { get; private set; }

        /// <summary>Every particle this system has emitted, by Emit or by its emission; for the host's view.</summary>
        internal int EmittedTotal => Own.Emitted;

        /// <summary>Plays this system and the systems below it.</summary>
        public void Play()
        {
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) ps.isPlaying = true;
        }

        /// <summary>Stops emitting; StopEmittingAndClear also removes the live particles.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.isPlaying = false;
                ps._owed = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.Lives.Clear();
            }
        }

        /// <summary>Removes the live particles; a playing system goes on emitting.</summary>
        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren)) ps.Lives.Clear();
        }

        /// <summary>Emits <paramref name="count"/> particles now, playing or not, as many as maxParticles leaves room for.</summary>
        public void Emit(int count)
        {
            Particles own = Own;
            for (int i = 0; i < count && own.Lives.Count < _maxParticles; i++)
            {
                own.Lives.Add(_startLifetime.Sample((float)Rng.NextDouble()));
                own.Emitted++;
            }
        }

        private IEnumerable<ParticleSystem> Family(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        /// <summary>One frame of every system in an active object, after LateUpdate.</summary>
        internal static void Step(float deltaTime, float unscaledDeltaTime)
        {
            Systems.RemoveAll(s => s.Destroyed);
            foreach (ParticleSystem ps in Systems.ToArray())
                if (ps.gameObject.activeInHierarchy) ps.Simulate(ps._useUnscaledTime ? unscaledDeltaTime : deltaTime);
        }

        private void Simulate(float dt)
        {
            List<float> lives = Lives;
            for (int i = lives.Count - 1; i >= 0; i--)
            {
                lives[i] -= dt;
                if (lives[i] <= 0f) lives.RemoveAt(i);
            }
            if (!isPlaying || !_emissionEnabled)
            {
                _owed = 0f;
                return;
            }
            _owed += Mathf.Max(0f, _rateOverTime.Sample((float)Rng.NextDouble())) * dt;
            int whole = Mathf.FloorToInt(_owed);
            _owed -= whole;
            Emit(whole);
        }

        /// <summary>A number: a constant, a random one between two, or a curve times a multiplier.</summary>
        public struct MinMaxCurve
        {
            private readonly float _min;
            private readonly float _max;
            private readonly AnimationCurve _curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }

            public MinMaxCurve(float min, float max)
            {
                _min = min;
                _max = max;
                _curve = null;
            }

            /// <summary>The curve over a particle's life (0 to 1), times the multiplier.</summary>
            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                _min = _max = multiplier;
                _curve = curve;
            }

            /// <summary>The value for a random <paramref name="t"/> between 0 and 1: between min and max, or on the curve.</summary>
            internal float Sample(float t) =>
                _curve != null ? _min * _curve.Evaluate(t) : _min + (_max - _min) * t;
        }

        /// <summary>A colour, or a gradient over a particle's life.</summary>
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                color = Color.white;
                this.gradient = gradient;
            }

            public Color color { get; }
            /// <summary>Null for a plain colour.</summary>
            public Gradient gradient { get; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;

            internal MainModule(ParticleSystem ps) { _ps = ps; }

            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public float duration { get => _ps._duration; set => _ps._duration = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public MinMaxCurve gravityModifier { get => _ps._gravityModifier; set => _ps._gravityModifier = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
            /// <summary>The system ages its particles by unscaled time, so they go on while the game is paused.</summary>
            public bool useUnscaledTime { get => _ps._useUnscaledTime; set => _ps._useUnscaledTime = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }
            /// <summary>The transform a Custom simulation space moves the particles with.</summary>
            public Transform customSimulationSpace { get => _ps._customSimulationSpace; set => _ps._customSimulationSpace = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;

            internal EmissionModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            /// <summary>Particles a second while the system plays.</summary>
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;

            internal ShapeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._shapeEnabled; set => _ps._shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _ps._shapeType; set => _ps._shapeType = value; }
            public float angle { get => _ps._shapeAngle; set => _ps._shapeAngle = value; }
            public float radius { get => _ps._shapeRadius; set => _ps._shapeRadius = value; }
            public Vector3 scale { get => _ps._shapeScale; set => _ps._shapeScale = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._sizeOverLifetimeEnabled; set => _ps._sizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => _ps._sizeOverLifetime; set => _ps._sizeOverLifetime = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._colorOverLifetimeEnabled; set => _ps._colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => _ps._colorOverLifetime; set => _ps._colorOverLifetime = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem _ps;

            internal NoiseModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._noiseEnabled; set => _ps._noiseEnabled = value; }
            public MinMaxCurve strength { get => _ps._noiseStrength; set => _ps._noiseStrength = value; }
            public float frequency { get => _ps._noiseFrequency; set => _ps._noiseFrequency = value; }
        }
    }

    /// <summary>Draws a particle system's particles: here it holds its settings.</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
    }

    /// <summary>Colour and alpha keys over 0 to 1; held, not evaluated (nothing is drawn).</summary>
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])(colorKeys ?? new GradientColorKey[0]).Clone();
            this.alphaKeys = (GradientAlphaKey[])(alphaKeys ?? new GradientAlphaKey[0]).Clone();
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }
}
