// Stand-in for the Unity engine's particle system (ParticleSystemModule): the system and its main,
// emission and shape modules hold their values and it plays or stops; no particles are simulated
// or drawn. The modules are views that write through to their system.
namespace UnityEngine
{
    /// <summary>
    /// Only the enum members and settings the game touches are modelled, and each module property
    /// builds a fresh struct around the same system.
    /// </summary>
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemShapeType { Box = 5 }
    public enum ParticleSystemRenderMode { Billboard = 0 }

    [Requires(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private bool _loop = true;
        private bool _playOnAwake = true;
        private float _duration = 5f;
        private float _startLifetime = 5f;
        private float _startSpeed = 5f;
        private float _startSize = 1f;
        private Color _startColor = Color.white;
        private int _maxParticles = 1000;
        private ParticleSystemSimulationSpace _simulationSpace;
        private float _gravityModifier;
        private float _rateOverTime = 10f;
        private bool _shapeEnabled = true;
        private ParticleSystemShapeType _shapeType;
        private Vector3 _shapeScale = Vector3.one;

        public bool isPlaying { get; private set; }

        /// <summary>
        /// Only sets the flag, where Unity's Play also starts child systems and emits particles.
        /// </summary>
        public void Play() { isPlaying = true; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }

            public bool loop { get { return _ps._loop; } set { _ps._loop = value; } }
            public bool playOnAwake { get { return _ps._playOnAwake; } set { _ps._playOnAwake = value; } }
            public float duration { get { return _ps._duration; } set { _ps._duration = value; } }
            public float startLifetime { get { return _ps._startLifetime; } set { _ps._startLifetime = value; } }
            public float startSpeed { get { return _ps._startSpeed; } set { _ps._startSpeed = value; } }
            public float startSize { get { return _ps._startSize; } set { _ps._startSize = value; } }
            public Color startColor { get { return _ps._startColor; } set { _ps._startColor = value; } }
            public int maxParticles { get { return _ps._maxParticles; } set { _ps._maxParticles = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return _ps._simulationSpace; } set { _ps._simulationSpace = value; } }
            public float gravityModifier { get { return _ps._gravityModifier; } set { _ps._gravityModifier = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }

            public float rateOverTime { get { return _ps._rateOverTime; } set { _ps._rateOverTime = value; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get { return _ps._shapeEnabled; } set { _ps._shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return _ps._shapeType; } set { _ps._shapeType = value; } }
            public Vector3 scale { get { return _ps._shapeScale; } set { _ps._shapeScale = value; } }
        }
    }

    /// <summary>The renderer a ParticleSystem brings with it.</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
    }
}
