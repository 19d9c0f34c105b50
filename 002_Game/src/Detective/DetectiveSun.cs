/*
 * Holds a target hour and a shown hour and feeds the shown one into an QualavoDayCycle built around
 * the sky light controller. SetHour clamps the target and either jumps to it or leaves Update to
 * sweep towards it. The sweep runs on unscaled time, so it keeps moving even with Time.timeScale
 * at zero. TraceToSun and Sunlit cast rays along the sun light's direction against the occluder
 * mask to judge shade.
 */
using UnityEngine;

namespace Game.Detective
{
    // The sun's hour: set directly or swept towards a target hour.
    public sealed class DetectiveSun : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Hours of sun travel per real second while sweeping.")]
        float m_SweepRate = 3f;

        [SerializeField] float m_MinHour = 7f;
        [SerializeField] float m_MaxHour = 17.5f;
        [SerializeField] MonoBehaviour m_SkyLightController;
        [SerializeField] Light m_SunLight;
        [SerializeField]
        [Tooltip("What can cast a shadow for the alibi test. Leave out people, triggers and the player.")]
        LayerMask m_Occluders = ~((1 << 2) | (1 << DetectiveLightMeter.MeterLayer));

        QualavoDayCycle m_Cycle;
        /// <summary>
        /// Both start equal, so nothing sweeps until SetHour moves the target. Awake pushes the
        /// starting hour into the cycle.
        /// </summary>
        float m_Target = 10.5f;
        float m_Shown = 10.5f;

        public float TargetHour => m_Target;
        public float ShownHour => m_Shown;
        public bool Sweeping => Mathf.Abs(m_Shown - m_Target) > 0.001f;
        public float MinHour => m_MinHour;
        public float MaxHour => m_MaxHour;

        void Awake()
        {
            m_Cycle = new QualavoDayCycle(m_SkyLightController);
            if (m_SunLight == null) m_SunLight = RenderSettings.sun;
            m_Cycle.TimeOfDay = m_Shown;
        }

        public void SetHour(float hour, bool instant = false)
        {
            m_Target = Mathf.Clamp(hour, m_MinHour, m_MaxHour);
            if (instant)
            {
                m_Shown = m_Target;
                m_Cycle.TimeOfDay = m_Shown;
            }
        }

        void Update()
        {
            if (!Sweeping) return;
            // Full speed until within half an hour of the target, then slowing
            // down to a third as it arrives.
            float fraction = Mathf.Clamp01(Mathf.Abs(m_Target - m_Shown) / 0.5f);
            m_Shown = Mathf.MoveTowards(m_Shown, m_Target,
                Time.unscaledDeltaTime * m_SweepRate * Mathf.Lerp(0.35f, 1f, fraction));
            m_Cycle.TimeOfDay = m_Shown;
        }

        // The direction towards the sun, taken from the sun light.
        public Vector3 ToSun
            => m_SunLight != null ? -m_SunLight.transform.forward : Vector3.up;

        public Light SunLight => m_SunLight;

        // Casts from the point towards the sun. Returns true if nothing is in
        // the way; end is where the ray stopped, or the point moved reach
        // towards the sun.
        public bool TraceToSun(Vector3 point, float reach, out Vector3 end)
        {
            var toSun = ToSun;
            // A direction with y at or below 0.02 (about a degree above the horizon, or below it)
            // counts as no sun.
            if (toSun.y <= 0.02f) { end = point; return false; }
            // The ray reaches only 300 units, so anything farther away never shades the point.
            // reach is used only for end when the path is clear.
            if (Physics.Raycast(point, toSun, out var hit, 300f, m_Occluders, QueryTriggerInteraction.Ignore))
            {
                end = hit.point;
                return false;
            }
            end = point + toSun * reach;
            return true;
        }

        // Fraction of a small three-by-three grid around the point that has a
        // clear line to the sun.
        public float Sunlit(Vector3 point)
        {
            if (m_SunLight == null) return 0f;
            var toward = -m_SunLight.transform.forward;
            if (toward.y <= 0.02f) return 0f;
            // toward.y above 0.02 keeps this cross product from being zero. side and up then span
            // the plane facing the sun.
            var side = Vector3.Cross(toward, Vector3.up).normalized;
            var up = Vector3.Cross(side, toward).normalized;
            int clear = 0;
            for (int i = 0; i < 9; i++)
            {
                // i % 3 - 1 and i / 3 - 1 each run through -1, 0 and 1, so the nine origins sit
                // 0.18 apart across a 0.36 square. For example, i = 5 is one step to the side and
                // level in height.
                var origin = point + side * ((i % 3 - 1) * 0.18f) + up * ((i / 3 - 1) * 0.18f);
                if (!Physics.Raycast(origin, toward, 300f, m_Occluders, QueryTriggerInteraction.Ignore)) clear++;
            }
            // For example, six clear rays give 0.667.
            return clear / 9f;
        }
    }
}
