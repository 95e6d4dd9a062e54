// Stand-in for the Unity engine's particle systems: plain, lets the plug-in run; not the engine.
// A system counts its particles (emitted at rateOverTime per second and by bursts while playing,
// or by Emit) and lets each one die after its start lifetime, on the game clock; nothing is drawn
// or moved. The modules are views on their system: what a local copy sets is kept by the system.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Particle time here follows Time.time alone: every property read, call and Update first
    /// brings the system up to the clock, so nothing depends on how often frames run. Only loop,
    /// play-on-awake, start lifetime, max particles, the emission rate and enabled flag, and bursts
    /// change what is counted. The other module values are stored and read back with no effect. The
    /// main duration is fixed at five seconds with no setter, unlike Unity, where it can be
    /// changed.
    /// </summary>
    public enum ParticleSystemRenderMode
    {
        Billboard = 0
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4,
        Circle = 10
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public class ParticleSystemRenderer : Renderer
    {
        private ParticleSystemRenderMode m_RenderMode = ParticleSystemRenderMode.Billboard;

        public ParticleSystemRenderMode renderMode { get { return m_RenderMode; } set { m_RenderMode = value; } }
    }

    public class ParticleSystem : Component
    {
        // The engine's default main.duration: a system that does not loop emits for this long.
        private const float Duration = 5f;
        /// <summary>
        /// The fixed seed makes sampled lifetimes repeat from run to run and is shared by all
        /// systems, unlike Unity, where each system picks a random seed by default.
        /// </summary>
        private static readonly System.Random s_Random = new System.Random(12345);

        // main
        internal bool m_Loop = true;
        internal bool m_PlayOnAwake = true;
        internal MinMaxCurve m_StartLifetime = 5f;
        internal MinMaxCurve m_StartRotation = 0f;
        internal MinMaxCurve m_StartSize = 1f;
        internal MinMaxCurve m_StartSpeed = 5f;
        internal MinMaxGradient m_StartColor = new Color(1f, 1f, 1f, 1f);
        internal ParticleSystemSimulationSpace m_SimulationSpace = ParticleSystemSimulationSpace.Local;
        internal int m_MaxParticles = 1000;
        // emission
        internal bool m_EmissionEnabled = true;
        internal MinMaxCurve m_RateOverTime = 10f;
        internal Burst[] m_Bursts = new Burst[0];
        // shape
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal Vector3 m_ShapeRotation;
        internal Vector3 m_ShapeScale = new Vector3(1f, 1f, 1f);
        internal float m_ShapeAngle = 25f;
        internal float m_ShapeArc = 360f;
        internal float m_ShapeRadius = 1f;
        internal float m_ShapeRadiusThickness = 1f;
        internal float m_ShapeRandomDirectionAmount;
        // velocityOverLifetime
        internal bool m_VelocityEnabled;
        internal ParticleSystemSimulationSpace m_VelocitySpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxCurve m_VelocityX = 0f;
        internal MinMaxCurve m_VelocityY = 0f;
        internal MinMaxCurve m_VelocityZ = 0f;
        internal MinMaxCurve m_SpeedModifier = 1f;
        // noise
        internal bool m_NoiseEnabled;
        internal MinMaxCurve m_NoiseStrength = 1f;
        internal float m_NoiseFrequency = 0.5f;
        internal MinMaxCurve m_NoiseScrollSpeed = 0f;
        internal bool m_NoiseDamping = true;
        // forceOverLifetime
        internal bool m_ForceEnabled;
        internal ParticleSystemSimulationSpace m_ForceSpace = ParticleSystemSimulationSpace.Local;
        // rotationOverLifetime
        internal bool m_RotationEnabled;
        internal MinMaxCurve m_RotationZ = 0f;
        // sizeOverLifetime
        internal bool m_SizeEnabled;
        internal MinMaxCurve m_Size = 1f;
        // colorOverLifetime
        internal bool m_ColorEnabled;
        internal MinMaxGradient m_Color = new Color(1f, 1f, 1f, 1f);

        // The running state. Arrays are replaced, never changed in place, so a copy made by
        // Instantiate never shares a change with its original.
        private bool m_Awake;
        private bool m_Playing;
        private bool m_Emitting;
        private float m_PlayStart;
        private float m_SimulatedTo;
        private float m_SystemTime;
        private float m_RateCarry;
        private float[] m_Deaths = new float[0];

        public MainModule main { get { Wake(); return new MainModule(this); } }
        public EmissionModule emission { get { Wake(); return new EmissionModule(this); } }
        public ShapeModule shape { get { Wake(); return new ShapeModule(this); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { Wake(); return new VelocityOverLifetimeModule(this); } }
        public NoiseModule noise { get { Wake(); return new NoiseModule(this); } }
        public ForceOverLifetimeModule forceOverLifetime { get { Wake(); return new ForceOverLifetimeModule(this); } }
        public RotationOverLifetimeModule rotationOverLifetime { get { Wake(); return new RotationOverLifetimeModule(this); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { Wake(); return new SizeOverLifetimeModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { Wake(); return new ColorOverLifetimeModule(this); } }

        // Playing from Play until Stop, or, without loop, until the duration has passed and the
        // last particle has died.
        public bool isPlaying { get { Wake(); Simulate(); return m_Playing; } }

        public int particleCount { get { Wake(); Simulate(); return m_Deaths.Length; } }

        // A new system (or a copy made by Instantiate) starts afresh.
        private void Awake()
        {
            m_Awake = m_Playing = m_Emitting = false;
            m_Deaths = new float[0];
            Wake();
        }

        private void Update()
        {
            Wake();
            Simulate();
        }

        // The renderer comes with the system; play on awake once its object is first active;
        // an inactive object holds no particles.
        private void Wake()
        {
            if (gameObject == null) return;
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (!gameObject.activeInHierarchy)
            {
                if (m_Awake)
                {
                    m_Deaths = new float[0];
                    m_Playing = m_Emitting = false;
                }
                m_Awake = false;
                return;
            }
            if (m_Awake) return;
            m_Awake = true;
            m_SimulatedTo = Time.time;
            if (m_PlayOnAwake) Begin(Time.time);
        }

        private void Begin(float now)
        {
            Simulate();
            m_Playing = m_Emitting = true;
            m_PlayStart = now;
            // Just below zero, so a burst at time 0 fires on the first step.
            m_SystemTime = -1e-6f;
            m_RateCarry = 0f;
        }

        public void Play()
        {
            Wake();
            if (m_Awake && !m_Playing) Begin(Time.time);
            foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (child != this) child.PlaySelf();
            }
        }

        private void PlaySelf()
        {
            Wake();
            if (m_Awake && !m_Playing) Begin(Time.time);
        }

        public void Stop(bool withChildren)
        {
            Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            StopSelf(stopBehavior);
            if (!withChildren) return;
            foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (child != this) child.StopSelf(stopBehavior);
            }
        }

        private void StopSelf(ParticleSystemStopBehavior stopBehavior)
        {
            Wake();
            Simulate();
            m_Playing = m_Emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_Deaths = new float[0];
        }

        // Emits count particles now, playing or not.
        public void Emit(int count)
        {
            Wake();
            Simulate();
            float now = Time.time;
            Add(count, now, now);
        }

        // Adds up to count particles born evenly between from and to.
        private void Add(int count, float from, float to)
        {
            int room = Math.Max(0, m_MaxParticles - m_Deaths.Length);
            count = Math.Min(count, room);
            if (count <= 0) return;
            float[] next = new float[m_Deaths.Length + count];
            Array.Copy(m_Deaths, next, m_Deaths.Length);
            for (int i = 0; i < count; i++)
            {
                float born = from + (to - from) * (i + 1) / count;
                next[m_Deaths.Length + i] = born + Math.Max(0f, m_StartLifetime.Sample((float)s_Random.NextDouble()));
            }
            m_Deaths = next;
        }

        // Brings the system up to the game clock: emission and bursts, then deaths.
        private void Simulate()
        {
            float now = Time.time;
            if (!m_Awake || now < m_SimulatedTo) { m_SimulatedTo = now; return; }
            float from = m_SimulatedTo;
            if (m_Playing && m_Emitting)
            {
                float t0 = m_SystemTime, t1 = now - m_PlayStart;
                float end = m_Loop ? t1 : Math.Min(t1, Duration);
                foreach (Burst b in m_Bursts)
                {
                    if (!m_Loop)
                    {
                        if (b.m_Time > t0 && b.m_Time <= end) Add(b.m_Count, m_PlayStart + b.m_Time, m_PlayStart + b.m_Time);
                        continue;
                    }
                    int k = Math.Max(0, (int)Math.Floor((t0 - b.m_Time) / Duration) + 1);
                    for (; b.m_Time + k * Duration <= t1; k++)
                        Add(b.m_Count, m_PlayStart + b.m_Time + k * Duration, m_PlayStart + b.m_Time + k * Duration);
                }
                if (m_EmissionEnabled && end > t0)
                {
                    m_RateCarry += Math.Max(0f, m_RateOverTime.Sample(0.5f)) * (end - Math.Max(0f, t0));
                    int n = (int)m_RateCarry;
                    m_RateCarry -= n;
                    Add(n, from, now);
                }
                m_SystemTime = t1;
                if (!m_Loop && t1 >= Duration) m_Emitting = false;
            }
            int alive = 0;
            foreach (float d in m_Deaths) if (d > now) alive++;
            if (alive != m_Deaths.Length)
            {
                float[] next = new float[alive];
                int j = 0;
                foreach (float d in m_Deaths) if (d > now) next[j++] = d;
                m_Deaths = next;
            }
            // A finished system without loop stops playing once its last particle has gone.
            if (m_Playing && !m_Emitting && m_Deaths.Length == 0) m_Playing = false;
            m_SimulatedTo = now;
        }

        public struct Burst
        {
            internal float m_Time;
            internal short m_Count;

            public Burst(float time, short count)
            {
                m_Time = time;
                m_Count = count;
            }
        }

        public struct MinMaxCurve
        {
            private int m_Mode; // 0 constant, 1 two constants, 2 curve
            private float m_ConstantMin;
            private float m_ConstantMax;
            private float m_CurveMultiplier;
            private AnimationCurve m_Curve;

            public MinMaxCurve(float constant)
            {
                m_Mode = 0;
                m_ConstantMin = 0f;
                m_ConstantMax = constant;
                m_CurveMultiplier = 0f;
                m_Curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Mode = 1;
                m_ConstantMin = min;
                m_ConstantMax = max;
                m_CurveMultiplier = 0f;
                m_Curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                m_Mode = 2;
                m_ConstantMin = 0f;
                m_ConstantMax = 0f;
                m_CurveMultiplier = multiplier;
                m_Curve = curve;
            }

            // The constant (the upper one of two), as the engine keeps it.
            public float constant { get { return m_ConstantMax; } }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }

            // One value drawn from the curve (t in 0..1 picks between the two constants).
            internal float Sample(float t)
            {
                switch (m_Mode)
                {
                    case 1: return m_ConstantMin + (m_ConstantMax - m_ConstantMin) * t;
                    // The curve itself is never evaluated: a curve-mode value gives its multiplier
                    // alone, unlike Unity, which scales the curve's value at the given time by
                    // that multiplier.
                    case 2: return m_CurveMultiplier;
                    default: return m_ConstantMax;
                }
            }
        }

        public struct MinMaxGradient
        {
            private Color m_ColorMin;
            private Color m_ColorMax;
            private Gradient m_Gradient;

            public MinMaxGradient(Color min, Color max)
            {
                m_ColorMin = min;
                m_ColorMax = max;
                m_Gradient = null;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color, color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient { m_Gradient = gradient };
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal MainModule(ParticleSystem ps)
            {
                m_ParticleSystem = ps;
            }

            /// <summary>
            /// Of the main module's values, only startLifetime, loop, playOnAwake and maxParticles
            /// feed the simulation. The start rotation, size, speed, color and simulation space are
            /// kept but never read, unlike Unity, where they shape each new particle.
            /// </summary>
            public MinMaxCurve startLifetime { get { return m_ParticleSystem.m_StartLifetime; } set { m_ParticleSystem.m_StartLifetime = value; } }
            public MinMaxCurve startRotation { get { return m_ParticleSystem.m_StartRotation; } set { m_ParticleSystem.m_StartRotation = value; } }
            public MinMaxCurve startSize { get { return m_ParticleSystem.m_StartSize; } set { m_ParticleSystem.m_StartSize = value; } }
            public MinMaxCurve startSpeed { get { return m_ParticleSystem.m_StartSpeed; } set { m_ParticleSystem.m_StartSpeed = value; } }
            public MinMaxGradient startColor { get { return m_ParticleSystem.m_StartColor; } set { m_ParticleSystem.m_StartColor = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return m_ParticleSystem.m_SimulationSpace; } set { m_ParticleSystem.m_SimulationSpace = value; } }
            public bool loop { get { return m_ParticleSystem.m_Loop; } set { m_ParticleSystem.m_Loop = value; } }
            public bool playOnAwake { get { return m_ParticleSystem.m_PlayOnAwake; } set { m_ParticleSystem.m_PlayOnAwake = value; } }

            // Fewer allowed than alive: the oldest-born beyond the limit go at once.
            public int maxParticles
            {
                get { return m_ParticleSystem.m_MaxParticles; }
                set
                {
                    ParticleSystem ps = m_ParticleSystem;
                    ps.m_MaxParticles = Math.Max(0, value);
                    if (ps.m_Deaths.Length > ps.m_MaxParticles)
                    {
                        float[] keep = new float[ps.m_MaxParticles];
                        Array.Copy(ps.m_Deaths, ps.m_Deaths.Length - keep.Length, keep, 0, keep.Length);
                        ps.m_Deaths = keep;
                    }
                }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal EmissionModule(ParticleSystem ps)
            {
                m_ParticleSystem = ps;
            }

            // The rate changes from now on: what was due before is emitted at the old rate.
            public MinMaxCurve rateOverTime
            {
                get { return m_ParticleSystem.m_RateOverTime; }
                set { m_ParticleSystem.Simulate(); m_ParticleSystem.m_RateOverTime = value; }
            }

            public bool enabled
            {
                get { return m_ParticleSystem.m_EmissionEnabled; }
                set { m_ParticleSystem.Simulate(); m_ParticleSystem.m_EmissionEnabled = value; }
            }

            public void SetBursts(Burst[] bursts)
            {
                m_ParticleSystem.m_Bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal ShapeModule(ParticleSystem ps)
            {
                m_ParticleSystem = ps;
            }

            public ParticleSystemShapeType shapeType { get { return m_ParticleSystem.m_ShapeType; } set { m_ParticleSystem.m_ShapeType = value; } }
            public Vector3 rotation { get { return m_ParticleSystem.m_ShapeRotation; } set { m_ParticleSystem.m_ShapeRotation = value; } }
            public Vector3 scale { get { return m_ParticleSystem.m_ShapeScale; } set { m_ParticleSystem.m_ShapeScale = value; } }
            public float angle { get { return m_ParticleSystem.m_ShapeAngle; } set { m_ParticleSystem.m_ShapeAngle = value; } }
            public float arc { get { return m_ParticleSystem.m_ShapeArc; } set { m_ParticleSystem.m_ShapeArc = value; } }
            public float radius { get { return m_ParticleSystem.m_ShapeRadius; } set { m_ParticleSystem.m_ShapeRadius = value; } }
            public float radiusThickness { get { return m_ParticleSystem.m_ShapeRadiusThickness; } set { m_ParticleSystem.m_ShapeRadiusThickness = value; } }
            public float randomDirectionAmount { get { return m_ParticleSystem.m_ShapeRandomDirectionAmount; } set { m_ParticleSystem.m_ShapeRandomDirectionAmount = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal VelocityOverLifetimeModule(ParticleSystem ps)
            {
                m_ParticleSystem = ps;
            }

            public MinMaxCurve speedModifier { get { return m_ParticleSystem.m_SpeedModifier; } set { m_ParticleSystem.m_SpeedModifier = value; } }
            public MinMaxCurve x { get { return m_ParticleSystem.m_VelocityX; } set { m_ParticleSystem.m_VelocityX = value; } }
            public MinMaxCurve y { get { return m_ParticleSystem.m_VelocityY; } set { m_ParticleSystem.m_VelocityY = value; } }
            public MinMaxCurve z { get { return m_ParticleSystem.m_VelocityZ; } set { m_ParticleSystem.m_VelocityZ = value; } }
            public ParticleSystemSimulationSpace space { get { return m_ParticleSystem.m_VelocitySpace; } set { m_ParticleSystem.m_VelocitySpace = value; } }
            public bool enabled { get { return m_ParticleSystem.m_VelocityEnabled; } set { m_ParticleSystem.m_VelocityEnabled = value; } }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal NoiseModule(ParticleSystem ps)
            {
                m_ParticleSystem = ps;
            }

            public MinMaxCurve scrollSpeed { get { return m_ParticleSystem.m_NoiseScrollSpeed; } set { m_ParticleSystem.m_NoiseScrollSpeed = value; } }
            public MinMaxCurve strength { get { return m_ParticleSystem.m_NoiseStrength; } set { m_ParticleSystem.m_NoiseStrength = value; } }
            public bool damping { get { return m_ParticleSystem.m_NoiseDamping; } set { m_ParticleSystem.m_NoiseDamping = value; } }
            public bool enabled { get { return m_ParticleSystem.m_NoiseEnabled; } set { m_ParticleSystem.m_NoiseEnabled = value; } }
            public float frequency { get { return m_ParticleSystem.m_NoiseFrequency; } set { m_ParticleSystem.m_NoiseFrequency = value; } }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal ForceOverLifetimeModule(ParticleSystem ps)
            {
                m_ParticleSystem = ps;
            }

            public ParticleSystemSimulationSpace space { get { return m_ParticleSystem.m_ForceSpace; } set { m_ParticleSystem.m_ForceSpace = value; } }
            public bool enabled { get { return m_ParticleSystem.m_ForceEnabled; } set { m_ParticleSystem.m_ForceEnabled = value; } }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal RotationOverLifetimeModule(ParticleSystem ps)
            {
                m_ParticleSystem = ps;
            }

            public MinMaxCurve z { get { return m_ParticleSystem.m_RotationZ; } set { m_ParticleSystem.m_RotationZ = value; } }
            public bool enabled { get { return m_ParticleSystem.m_RotationEnabled; } set { m_ParticleSystem.m_RotationEnabled = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal SizeOverLifetimeModule(ParticleSystem ps)
            {
                m_ParticleSystem = ps;
            }

            public MinMaxCurve size { get { return m_ParticleSystem.m_Size; } set { m_ParticleSystem.m_Size = value; } }
            public bool enabled { get { return m_ParticleSystem.m_SizeEnabled; } set { m_ParticleSystem.m_SizeEnabled = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                m_ParticleSystem = ps;
            }

            public MinMaxGradient color { get { return m_ParticleSystem.m_Color; } set { m_ParticleSystem.m_Color = value; } }
            public bool enabled { get { return m_ParticleSystem.m_ColorEnabled; } set { m_ParticleSystem.m_ColorEnabled = value; } }
        }
    }
}
