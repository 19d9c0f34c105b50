/*
 * Keeps a static registry of enabled lanterns. Each lantern adds itself on enable and removes
 * itself on disable. Awake captures the light's starting intensity, and Update makes it flicker
 * smoothly around that value. The static queries scan the registry for a lit lantern whose
 * cylinder contains a point. IsLit reads the flickered intensity, so the threshold is tested
 * against the current value.
 */
using UnityEngine;

namespace Game.Nocturne
{
    /// <summary>
    /// A carried lantern doubles as a sanctuary. Everything inside the radius
    /// (plus a little vertical reach, so it cannot be used to hide a floor up)
    /// counts as safe while the lantern is lit.
    /// </summary>
    [DisallowMultipleComponent]
    public class NocturneSafeLight : MonoBehaviour
    {
        [Tooltip("Horizontal radius of the sanctuary in metres.")]
        [SerializeField, Min(0.5f)] float m_SafeRadius = 3f;

        [Tooltip("Vertical reach, so a lantern on one floor does not protect the floor above or below.")]
        [SerializeField, Min(0.5f)] float m_VerticalReach = 2.2f;

        [SerializeField, Range(0f, 0.5f)] float m_FlickerAmount = 0.12f;

        [SerializeField] Light m_Light;

        static readonly System.Collections.Generic.List<NocturneSafeLight> s_Active =
            new System.Collections.Generic.List<NocturneSafeLight>();

        float m_BaseIntensity;
        float m_Seed;

        public float SafeRadius { get { return m_SafeRadius; } }

        public bool IsLit
        {
            get
            {
                return m_Light != null
                    && m_Light.isActiveAndEnabled
                    && m_Light.intensity > 0.05f;
            }
        }

        // Static state can survive between play sessions when domain reload is
        // off. Without this reset, stale lanterns would still be in the list.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            s_Active.Clear();
        }

        void Awake()
        {
            if (m_Light == null) m_Light = GetComponentInChildren<Light>();
            // The base is captured only once, so later outside changes to intensity are
            // overwritten by the flicker.
            m_BaseIntensity = m_Light != null ? m_Light.intensity : 0f;
            // A random per-lantern offset into the noise keeps lanterns from flickering in unison.
            m_Seed = Random.value * 100f;
        }

        /// <summary>
        /// Only enabled lanterns take part in queries.
        /// </summary>
        void OnEnable() { s_Active.Add(this); }
        void OnDisable() { s_Active.Remove(this); }

        void Update()
        {
            if (m_Light == null) return;
            // Perlin rather than Random.Range every frame: a lantern should not
            // strobe, it should breathe.
            var n = Mathf.PerlinNoise(m_Seed, Time.time * 3.1f) - 0.5f;
            // Noise of roughly ±0.5 is doubled and scaled. With base 2 and amount 0.12, n = 0.25
            // gives 2.12, and the full swing is 1.76 to 2.24.
            m_Light.intensity = m_BaseIntensity * (1f + n * 2f * m_FlickerAmount);
        }

        /// <summary>True when any lit sanctuary covers the position.</summary>
        public static bool IsSafe(Vector3 position)
        {
            float _;
            // The distance is discarded; only whether a lantern was found matters.
            return Nearest(position, out _) != null;
        }

        /// <summary>The nearest lit sanctuary covering the position, if any.</summary>
        public static NocturneSafeLight Nearest(Vector3 position, out float horizontalDistance)
        {
            NocturneSafeLight best = null;
            // Starting at MaxValue lets the first covering lantern always win.
            horizontalDistance = float.MaxValue;
            for (var i = 0; i < s_Active.Count; i++)
            {
                var s = s_Active[i];
                // The null check also skips destroyed lanterns.
                if (s == null || !s.IsLit) continue;

                var d = position - s.transform.position;
                // A point 2.5 m directly above a lantern with 2.2 m reach is excluded.
                if (Mathf.Abs(d.y) > s.m_VerticalReach) continue;

                // Height is ignored here, so an offset of (3, 1, 4) gives 5, which lies outside
                // the default 3 m radius.
                var h = new Vector2(d.x, d.z).magnitude;
                if (h > s.m_SafeRadius) continue;
                // Strict less-than keeps the earlier lantern in the list on a tie.
                if (h < horizontalDistance)
                {
                    best = s;
                    horizontalDistance = h;
                }
            }
            return best;
        }
    }
}
