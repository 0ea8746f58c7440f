// Stand-in for UnityEngine's ParticleSystem: its modules' settings and a count of live particles (emitted, aged and expired; nothing drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // The settings every module writes through to.
        [Serializable]
        internal class Settings
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float shapeRadius = 1f;
            public bool colorOverLifetimeEnabled;
            public MinMaxGradient colorOverLifetime = Color.white;
            public bool sizeOverLifetimeEnabled;
            public MinMaxCurve sizeOverLifetime = 1f;
        }

        [SerializeField] internal Settings m_Settings = new Settings();

        // Playing state, driven by the game clock: time in the cycle, emission carried over, ages and lifetimes.
        [NonSerialized] private bool _playing;
        [NonSerialized] private bool _emitting;
        [NonSerialized] private float _time;
        [NonSerialized] private float _lastClock;
        [NonSerialized] private float _carry;
        [NonSerialized] private List<Vector2> _particles;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        private List<Vector2> Particles => _particles ?? (_particles = new List<Vector2>());

        public bool isPlaying
        {
            get { CatchUp(); return _playing; }
        }

        private List<ParticleSystem> Family(bool withChildren) =>
            withChildren ? new List<ParticleSystem>(GetComponentsInChildren<ParticleSystem>(true)) : new List<ParticleSystem> { this };

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.CatchUp();
                if (!ps._playing)
                {
                    ps._time = 0f;
                    ps._carry = 0f;
                }
                ps._playing = true;
                ps._emitting = true;
                ps._lastClock = Time.time;
            }
        }

        private void OnEnable()
        {
            if (m_Settings.playOnAwake)
            {
                Play(false);
            }
        }

        private void CatchUp()
        {
            float now = Time.time;
            if (_playing && gameObject.activeInHierarchy)
            {
                Advance(now - _lastClock);
            }
            _lastClock = now;
        }

        /// <summary>
        /// Each particle here is only an age (x) and a lifetime (y) in seconds. Unlike Unity, no
        /// position, velocity, size, rotation or color is simulated, so every start value but
        /// lifetime, and the shape, gravity, space, scaling and over-lifetime settings, are only
        /// stored.
        /// </summary>
        private void Spawn(int count)
        {
            Settings s = m_Settings;
            for (int i = 0; i < count && Particles.Count < s.maxParticles; i++)
            {
                Particles.Add(new Vector2(0f, Mathf.Max(0f, s.startLifetime.Pick())));
            }
        }

        private void Advance(float dt)
        {
            if (dt <= 0f)
            {
                return;
            }
            Settings s = m_Settings;
            var ps = Particles;
            for (int i = ps.Count - 1; i >= 0; i--)
            {
                Vector2 p = ps[i];
                p.x += dt;
                if (p.x >= p.y) ps.RemoveAt(i); else ps[i] = p;
            }
            if (!_emitting)
            {
                _playing = ps.Count > 0;
                return;
            }
            float from = _time, to = _time + dt;
            float duration = Mathf.Max(s.duration, 0.05f);
            if (s.emissionEnabled)
            {
                float emitTo = s.loop ? to : Mathf.Min(to, duration);
                _carry += Mathf.Max(0f, emitTo - from) * s.rateOverTime.Pick();
                int whole = (int)_carry;
                _carry -= whole;
                Spawn(whole);
                foreach (Burst b in s.bursts)
                {
                    for (int cycle = 0; cycle < Mathf.Max(1, b.cycleCount); cycle++)
                    {
                        float at = b.time + cycle * b.repeatInterval;
                        // Each loop of the cycle fires the burst again.
                        for (float start = Mathf.Floor(from / duration) * duration; start <= to; start += duration)
                        {
                            if (!s.loop && start > 0f) break;
                            float when = start + at;
                            if (when >= from && when < to) Spawn((int)b.count.Pick());
                        }
                    }
                }
            }
            _time = to;
            if (!s.loop && _time >= duration)
            {
                _time = duration;
                _emitting = false;
                _playing = ps.Count > 0;
            }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private ParticleSystemCurveMode m_Mode;
            [SerializeField] private float m_CurveMultiplier;
            [SerializeField] private AnimationCurve m_CurveMin;
            [SerializeField] private AnimationCurve m_CurveMax;
            [SerializeField] private float m_ConstantMin;
            [SerializeField] private float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                this = default;
                m_Mode = ParticleSystemCurveMode.Constant;
                m_ConstantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                this = default;
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                this = default;
                m_Mode = ParticleSystemCurveMode.Curve;
                m_CurveMultiplier = multiplier;
                m_CurveMax = curve;
            }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public float Evaluate(float time, float lerpFactor = 0f)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return m_CurveMax != null ? m_CurveMax.Evaluate(time) * m_CurveMultiplier : 0f;
                    case ParticleSystemCurveMode.TwoCurves:
                        float lo = m_CurveMin != null ? m_CurveMin.Evaluate(time) : 0f, hi = m_CurveMax != null ? m_CurveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(lo, hi, lerpFactor) * m_CurveMultiplier;
                    default: return m_ConstantMax;
                }
            }

            // One value drawn as a particle takes it at its start.
            internal float Pick() => Evaluate(0f, Random.value);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private ParticleSystemGradientMode m_Mode;
            [SerializeField] private Gradient m_GradientMax;
            [SerializeField] private Color m_ColorMin;
            [SerializeField] private Color m_ColorMax;

            public MinMaxGradient(Color color)
            {
                this = default;
                m_Mode = ParticleSystemGradientMode.Color;
                m_ColorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                this = default;
                m_Mode = ParticleSystemGradientMode.TwoColors;
                m_ColorMin = min;
                m_ColorMax = max;
            }

            public MinMaxGradient(Gradient gradient)
            {
                this = default;
                m_Mode = ParticleSystemGradientMode.Gradient;
                m_GradientMax = gradient;
            }

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }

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

            public Burst(float _time, short _count)
            {
                time = _time;
                count = _count;
                cycleCount = 1;
                repeatInterval = 0.01f;
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal MainModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private Settings S => m_ParticleSystem.m_Settings;

            public float duration { get => S.duration; set => S.duration = value; }
            public bool loop { get => S.loop; set => S.loop = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public MinMaxCurve startRotation { get => S.startRotation; set => S.startRotation = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public MinMaxCurve gravityModifier { get => S.gravityModifier; set => S.gravityModifier = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = Mathf.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scalingMode; set => S.scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal EmissionModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private Settings S => m_ParticleSystem.m_Settings;

            public bool enabled { get => S.emissionEnabled; set => S.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => S.rateOverTime; set => S.rateOverTime = value; }

            public void SetBursts(Burst[] bursts)
            {
                S.bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal ShapeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private Settings S => m_ParticleSystem.m_Settings;
            public ParticleSystemShapeType shapeType { get => S.shapeType; set => S.shapeType = value; }
            public float radius { get => S.shapeRadius; set => S.shapeRadius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal ColorOverLifetimeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private Settings S => m_ParticleSystem.m_Settings;

            public bool enabled { get => S.colorOverLifetimeEnabled; set => S.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => S.colorOverLifetime; set => S.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal SizeOverLifetimeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            private Settings S => m_ParticleSystem.m_Settings;

            public bool enabled { get => S.sizeOverLifetimeEnabled; set => S.sizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => S.sizeOverLifetime; set => S.sizeOverLifetime = value; }
        }
    }
}
