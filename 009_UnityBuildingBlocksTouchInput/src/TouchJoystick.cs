/*
 * Keeps a joystick's origin, finger and value in step with the owning finger's samples. A landing
 * finger sets the origin at the rest position or under the finger, depending on the mode. Each
 * move updates the finger and, in the leashed mode, drags the origin, and every change recomputes
 * the value through JoystickMath.Normalize. Release either rests the stick or keeps the last
 * value, and the origin and knob properties tell a view where to draw.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// Where a joystick's centre goes when a finger lands: fixed, under the finger, or under the finger and following it.
    /// </summary>
    public enum JoystickOriginMode
    {
        Fixed,
        Floating,
        FloatingWithLeash
    }

    /// <summary>
    /// Virtual joystick: senses a drag, runs it through the dead zone, saturation and floating leash, and reports a value in
    /// the unit disc. It presents no graphics, so the same control can drive movement, aiming or a camera look.
    /// </summary>
    [AddComponentMenu("Building Blocks/Touch Input/Touch Joystick")]
    public sealed class TouchJoystick : TouchControl
    {
        /// <summary>Default dead zone, as a fraction of the radius.</summary>
        public const float k_DefaultDeadZone = 0.15f;

        /// <summary>Default saturation, as a fraction of the radius.</summary>
        public const float k_DefaultSaturation = 0.9f;

        /// <summary>Default full-deflection radius in screen pixels.</summary>
        public const float k_DefaultRadiusPixels = 100f;

        [SerializeField]
        [Tooltip("Where the centre goes when a finger lands: fixed, under the finger, or under the finger and following it.")]
        JoystickOriginMode m_OriginMode;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Fraction of the radius that reads as zero so a resting thumb does not creep, typically 0.1–0.15.")]
        float m_DeadZone = k_DefaultDeadZone;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Fraction of the radius where the value reaches full length, typically 0.85–0.9.")]
        float m_Saturation = k_DefaultSaturation;

        [SerializeField]
        [Tooltip("Return to zero when the finger lifts; off keeps the last value, like a throttle.")]
        bool m_RecenterOnRelease = true;

        [SerializeField]
        [Min(1f)]
        [Tooltip("Full-deflection radius in screen pixels, which the view overwrites every frame.")]
        float m_RadiusPixels = k_DefaultRadiusPixels;

        Vector2 m_RestScreenPosition;
        Vector2 m_Origin;
        Vector2 m_Finger;
        Vector2 m_Value;
        /// <summary>
        /// True from landing until rest, and while it is false the origin and knob report the rest
        /// position. IsAtRest also needs it false, so a stick that kept its value after release
        /// still counts as not at rest, and a later Cancel zeroes it and notifies.
        /// </summary>
        bool m_HasOrigin;

        /// <summary>How a drag that starts away from the base reads.</summary>
        public JoystickOriginMode OriginMode
        {
            get => m_OriginMode;
            set => m_OriginMode = value;
        }

        /// <summary>Fraction of the radius that reads as zero, clamped to 0..1.</summary>
        public float DeadZone
        {
            get => m_DeadZone;
            set => m_DeadZone = Mathf.Clamp01(value);
        }

        /// <summary>Fraction of the radius where the value reaches full length, clamped to 0..1.</summary>
        public float Saturation
        {
            get => m_Saturation;
            set => m_Saturation = Mathf.Clamp01(value);
        }

        /// <summary>Whether the value returns to zero when the finger lifts.</summary>
        public bool RecenterOnRelease
        {
            get => m_RecenterOnRelease;
            set => m_RecenterOnRelease = value;
        }

        /// <summary>Full-deflection radius in screen pixels, at least 1. Overwritten by the view each frame; set it only when driving the control without one.</summary>
        public float RadiusPixels
        {
            get => m_RadiusPixels;
            set => m_RadiusPixels = Mathf.Max(1f, value);
        }

        /// <summary>Where the centre rests, in the same screen space as PointerSample.ScreenPosition.</summary>
        public Vector2 RestScreenPosition
        {
            get => m_RestScreenPosition;
            set => m_RestScreenPosition = value;
        }

        /// <summary>The current value in the unit disc after the dead zone (so Magnitude is 0..1).</summary>
        public Vector2 Value => m_Value;

        /// <summary>Unit vector of the live deflection, or zero inside the dead zone.</summary>
        public Vector2 Direction => m_Value.normalized;

        /// <summary>Deflection length; reaches 1 when the finger is at the saturation radius or past it.</summary>
        public float Magnitude => m_Value.magnitude;

        /// <summary>Where the centre currently is; follows the finger under FloatingWithLeash, otherwise where the joystick rests while idle.</summary>
        public Vector2 OriginScreenPosition => m_HasOrigin ? m_Origin : m_RestScreenPosition;

        /// <summary>Screen position of the knob: the finger clamped to the radius around the origin, or the rest position while idle.</summary>
        public Vector2 KnobScreenPosition => m_HasOrigin
            ? m_Origin + Vector2.ClampMagnitude(m_Finger - m_Origin, m_RadiusPixels)
            : m_RestScreenPosition;

        protected override bool IsAtRest => !IsPressed && !m_HasOrigin;

        protected override void OnBegan(in PointerSample sample)
        {
            // In Fixed mode the offset is measured from the rest position, so with the defaults a
            // finger landing 80 pixels away reads (0.8 - 0.15) / 0.75 ≈ 0.87 at once. The other
            // modes start at zero deflection.
            m_Origin = m_OriginMode == JoystickOriginMode.Fixed ? m_RestScreenPosition : sample.ScreenPosition;
            m_Finger = sample.ScreenPosition;
            m_HasOrigin = true;
            UpdateValue();
        }

        protected override void OnMoved(in PointerSample sample)
        {
            m_Finger = sample.ScreenPosition;
            // Only the leashed mode moves the origin; in the other modes the value just saturates
            // once the finger passes the radius.
            if (m_OriginMode == JoystickOriginMode.FloatingWithLeash)
                JoystickMath.AdvanceLeash(ref m_Origin, m_Finger, m_RadiusPixels);
            UpdateValue();
        }

        protected override void OnEnded(in PointerSample sample, bool canceled)
        {
            m_Finger = sample.ScreenPosition;
            // A cancelled pointer always rests, even with RecenterOnRelease off. Otherwise the
            // final finger position sets the value that is kept.
            if (m_RecenterOnRelease || canceled)
                Rest();
            else
                UpdateValue();
        }

        /// <summary>
        /// Rests whatever RecenterOnRelease says, clearing a kept value.
        /// </summary>
        protected override void OnCancel(bool wasPressed) => Rest();

        /// <summary>
        /// Origin and finger both move onto the rest position, so the offset, and with it the
        /// value, is zero.
        /// </summary>
        void Rest()
        {
            m_HasOrigin = false;
            m_Origin = m_RestScreenPosition;
            m_Finger = m_RestScreenPosition;
            m_Value = Vector2.zero;
        }

        void UpdateValue() => m_Value = JoystickMath.Normalize(m_Finger - m_Origin, m_RadiusPixels, m_DeadZone, m_Saturation);
    }
}
