/*
 * Turns the owning finger's samples into press and release events plus a running hold time. Began
 * records the start time, each move or end recomputes the hold from the sample clock, and Released
 * fires once per press.
 */
using System;
using UnityEngine;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// A tap target: reports Pressed once on touch-down and Released once however the gesture ends.
    /// </summary>
    [AddComponentMenu("Building Blocks/Touch Input/Touch Button")]
    public sealed class TouchButton : TouchControl
    {
        double m_PressTime;
        float m_HoldSeconds;

        /// <summary>Fired once at touch-down.</summary>
        public event Action Pressed;

        /// <summary>Fired once when the touch lets go or is cancelled.</summary>
        public event Action Released;

        /// <summary>Seconds the current press has been held; zero after a cancel.</summary>
        public float HoldSeconds => m_HoldSeconds;

        protected override void OnBegan(in PointerSample sample)
        {
            m_PressTime = sample.Time;
            m_HoldSeconds = 0f;
            Pressed?.Invoke();
        }

        protected override void OnMoved(in PointerSample sample) => Hold(sample.Time);

        /// <summary>
        /// The hold keeps its final value after the finger lifts, so it still reads the full
        /// duration; only a cancel zeroes it.
        /// </summary>
        protected override void OnEnded(in PointerSample sample, bool canceled)
        {
            Hold(sample.Time);
            Released?.Invoke();
        }

        /// <summary>
        /// Released fires here only if a finger owned the button, so cancelling an idle button
        /// stays silent.
        /// </summary>
        protected override void OnCancel(bool wasPressed)
        {
            if (wasPressed)
                Released?.Invoke();
            m_HoldSeconds = 0f;
        }

        /// <summary>
        /// Clamped at zero so a sample stamped before the press never gives a negative hold; a
        /// press at 2.0 s and a move at 2.75 s give 0.75.
        /// </summary>
        void Hold(double now) => m_HoldSeconds = (float)Math.Max(0.0, now - m_PressTime);
    }
}
