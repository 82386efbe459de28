// Stand-in for Unity's ParticleSystem (stubs/UnityEngine): no particles are drawn; it plays from its creation, and IsAlive follows its emission and particle lifetime on game time.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }

    public class ParticleSystem : Component
    {
        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private bool m_Looping = true;
        [SerializeField] private float m_StartLifetime = 5f;
        [SerializeField] private bool m_EmissionEnabled = true;
        [SerializeField] private ParticleSystemSimulationSpace m_SimulationSpace;
        [NonSerialized] private readonly float m_startedAt = Time.time;
        [NonSerialized] private float? m_emissionEndedAt;

        public float duration => m_Duration;

        public float startLifetime { get { return m_StartLifetime; } set { m_StartLifetime = value; } }

        public bool loop { get { return m_Looping; } set { endEmissionUnless(value); m_Looping = value; } }

        public bool enableEmission { get { return m_EmissionEnabled; } set { endEmissionUnless(value); m_EmissionEnabled = value; } }

        public ParticleSystemSimulationSpace simulationSpace { get { return m_SimulationSpace; } set { m_SimulationSpace = value; } }

        public void Stop() { endEmissionUnless(false); }

        public bool IsAlive() { return Time.time < emissionEnd + m_StartLifetime; }

        private float emissionEnd
        {
            get
            {
                if (m_emissionEndedAt.HasValue) return m_emissionEndedAt.Value;
                if (!m_EmissionEnabled) return m_startedAt;
                return m_Looping ? float.PositiveInfinity : m_startedAt + m_Duration;
            }
        }

        private void endEmissionUnless(bool stillEmitting)
        {
            // Once emission has ended here, it stays ended, so setting enableEmission back to true
            // does not resume it; Unity resumes emitting when emission is re-enabled on a playing
            // system.
            if (!stillEmitting && !m_emissionEndedAt.HasValue) m_emissionEndedAt = Mathf.Min(Time.time, emissionEnd);
        }
    }
}
