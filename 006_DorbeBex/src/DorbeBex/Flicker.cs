/*
 * Each frame sets the Light's intensity to Base times a slow Perlin factor, so it stays around
 * Base × (1 ± Amount). The random seed keeps the lights out of step with each other.
 */
using UnityEngine;

namespace DorbeBex
{
    /// <summary>Gently varies a light's intensity around its base value.</summary>
    public class Flicker : MonoBehaviour
    {
        public float Base = 1f;
        public float Amount = 0.08f;

        Light m_Light;
        float m_Seed;

        void Awake()
        {
            m_Light = GetComponent<Light>();
            m_Seed = Random.value * 100f;
        }

        void Update()
        {
            if (m_Light)
                m_Light.intensity = Base * (1f + (Mathf.PerlinNoise(Time.time * 3f, m_Seed) - 0.5f) * 2f * Amount);
        }
    }
}
