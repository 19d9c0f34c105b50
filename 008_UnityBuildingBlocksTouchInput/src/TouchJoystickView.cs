/*
 * Draws a joystick's base ring and knob from the screen positions reported by the TouchJoystick
 * beside it, and feeds back the stick's rest position and radius in pixels, measured from this
 * rect and the base. Measure runs on activation and again at the start of every draw, so layout or
 * resolution changes reach the joystick before the next input. The knob is placed a KnobTravel
 * fraction of the way from the origin toward the knob point, and both images can hide while the
 * stick is idle.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// Draws a <see cref="TouchJoystick"/>: a base ring at the stick's origin and a knob that follows
    /// the finger, and passes the stick's rest position and radius on to it.
    /// </summary>
    [AddComponentMenu("Building Blocks/Touch Input/Touch Joystick View")]
    public sealed class TouchJoystickView : TouchControlView
    {
        /// <summary>The default opacity while no finger is on the joystick.</summary>
        public const float k_DefaultIdleAlpha = 0.4f;

        /// <summary>The default <see cref="KnobTravel"/>.</summary>
        public const float k_DefaultKnobTravel = 0.7f;

        [SerializeField]
        [Tooltip("Optional ring at the stick's centre whose size sets the joystick's radius.")]
        private Image m_Base;

        [SerializeField]
        [Tooltip("Optional dot drawn under the finger, clamped to the rim.")]
        private Image m_Knob;

        [SerializeField]
        [Tooltip("Hide the base and knob while no finger is down, as floating sticks usually do.")]
        private bool m_HideWhenIdle;

        [SerializeField]
        [Range(0.2f, 1f)]
        [Tooltip("How far the knob is drawn at full deflection, as a fraction of the radius (visual only).")]
        private float m_KnobTravel = k_DefaultKnobTravel;

        // GetWorldCorners fills four corners.
        private readonly Vector3[] m_Corners = new Vector3[4];

        /// <summary>
        /// Passes 0.4 as the idle opacity, so a new joystick is fainter while idle than at its
        /// active opacity of 1.
        /// </summary>
        public TouchJoystickView() : base(k_DefaultIdleAlpha)
        {
        }

        /// <summary>An optional ring at the stick's centre, whose size sets the joystick's radius.</summary>
        /// <remarks>
        /// Without one, the radius comes from this GameObject's rect.
        /// </remarks>
        public Image Base
        {
            get { return m_Base; }
            set { m_Base = value; }
        }

        /// <summary>An optional dot drawn under the finger, clamped to the rim.</summary>
        public Image Knob
        {
            get { return m_Knob; }
            set { m_Knob = value; }
        }

        /// <summary>Whether the base and knob are hidden while no finger is down and the stick is at rest, as floating sticks usually are.</summary>
        public bool HideWhenIdle
        {
            get { return m_HideWhenIdle; }
            set { m_HideWhenIdle = value; }
        }

        /// <summary>How far the knob is drawn at full deflection (visual only): a fraction of the radius, clamped to 0.2..1.</summary>
        public float KnobTravel
        {
            get { return m_KnobTravel; }
            set { m_KnobTravel = Mathf.Clamp(value, 0.2f, 1f); }
        }

        /// <summary>The joystick's state.</summary>
        public TouchJoystick Joystick
        {
            get { return Control as TouchJoystick; }
        }

        protected override bool IsActive
        {
            get
            {
                // A released stick whose value is still non-zero keeps the active opacity until
                // the value reaches zero.
                return Joystick != null && (Joystick.IsPressed || Joystick.Value != Vector2.zero);
            }
        }

        protected override void OnActivated()
        {
            // Measuring here gives the joystick its rest position and radius before any input
            // arrives.
            Measure();
        }

        protected override void Draw()
        {
            TouchJoystick joystick = Joystick;
            if (joystick == null)
            {
                return;
            }

            // Measured again every frame so the rest position and radius follow layout and
            // resolution changes.
            Measure();

            // Hiding applies only with HideWhenIdle, and then only when the stick is both released
            // and at a zero value.
            bool visible = !m_HideWhenIdle || joystick.IsPressed || joystick.Value != Vector2.zero;

            if (m_Base != null)
            {
                // The base is drawn at the joystick's reported origin, not at this rect's centre.
                m_Base.rectTransform.position = ScreenToWorld(joystick.OriginScreenPosition);
                m_Base.enabled = visible;
            }

            if (m_Knob != null)
            {
                Vector2 origin = joystick.OriginScreenPosition;
                // Example: with an origin of (100,100), a knob point of (180,100) and a travel of
                // 0.7, the knob is drawn at (156,100).
                Vector2 knob = origin + (joystick.KnobScreenPosition - origin) * m_KnobTravel;

                m_Knob.rectTransform.position = ScreenToWorld(knob);
                m_Knob.enabled = visible;
            }
        }

        // Passes the rest position and radius, in screen pixels, to the joystick. The rest position is
        // the centre of this rect; the radius is half the shorter side of the base's rect, or of this
        // rect without a base. A radius under one pixel is not adopted.
        internal void Measure()
        {
            TouchJoystick joystick = Joystick;
            if (joystick == null)
            {
                return;
            }

            RectTransform self = Rect;
            // The rect's local centre, taken to world space and then to screen space, is the rest
            // position even when the pivot is off-centre.
            joystick.RestScreenPosition = WorldToScreen(self.TransformPoint((Vector3)self.rect.center));

            RectTransform sized = m_Base != null ? m_Base.rectTransform : self;
            sized.GetWorldCorners(m_Corners);
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order, so corner 0 is the shared end of the two sides measured next.
            Vector2 centre = WorldToScreen(m_Corners[0]);

            float horizontal = Vector2.Distance(centre, WorldToScreen(m_Corners[1]));
            float vertical = Vector2.Distance(centre, WorldToScreen(m_Corners[3]));
            // A base that is 200 by 160 pixels on screen gives a radius of 80.
            float radius = 0.5f * Mathf.Min(horizontal, vertical);

            // A collapsed or zero-size rect leaves the previous radius in place.
            if (radius >= 1f)
            {
                joystick.RadiusPixels = radius;
            }
        }
    }
}
