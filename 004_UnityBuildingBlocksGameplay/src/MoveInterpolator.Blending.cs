/*
 * Smooths the rendering of a fixed-tick mover by posing a separate visual root between two stored
 * tick snapshots. A tick driver calls BeginTick with the pre-tick state and EndTick with the
 * post-tick state. Every LateUpdate then blends between those two snapshots by the fraction of a
 * fixed step that has elapsed.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Renders a KinematicMover smoothly between fixed ticks by moving a visual root,
    /// keeping the capsule at its simulated position.
    /// </summary>
    [AddComponentMenu("Building Blocks/Move Interpolator")]
    [RequireComponent(typeof(KinematicMover))]
    public sealed partial class MoveInterpolator : MonoBehaviour
    {
        [SerializeField]
        Transform m_VisualRoot;

        Vector3 m_PreviousPosition = Vector3.zero;
        Quaternion m_PreviousRotation = Quaternion.identity;
        Vector3 m_CurrentPosition = Vector3.zero;
        Quaternion m_CurrentRotation = Quaternion.identity;
        /// <summary>
        /// Stays false until the first EndTick, so the default zero snapshots are never applied to
        /// the visual root.
        /// </summary>
        bool m_HasPose;

        public Transform VisualRoot { get => m_VisualRoot; set => m_VisualRoot = value; }

        /// <summary>Position at the start of the last tick.</summary>
        public Vector3 PreviousPosition => m_PreviousPosition;

        /// <summary>Rotation at the start of the last tick.</summary>
        public Quaternion PreviousRotation => m_PreviousRotation;

        /// <summary>Position at the end of the last tick.</summary>
        public Vector3 CurrentPosition => m_CurrentPosition;

        /// <summary>Rotation at the end of the last tick.</summary>
        public Quaternion CurrentRotation => m_CurrentRotation;

        /// <summary>Call at the start of a fixed tick, before Simulate, with the pre-tick state.</summary>
        public void BeginTick(in MoveState state)
        {
            m_PreviousPosition = state.Position;
            m_PreviousRotation = state.Rotation;
        }

        /// <summary>Call at the end of a fixed tick, after Simulate, with the post-tick state.</summary>
        public void EndTick(in MoveState state)
        {
            m_CurrentPosition = state.Position;
            m_CurrentRotation = state.Rotation;
            m_HasPose = true;
        }

        /// <summary>
        /// Places the visual root between the last two tick poses by the fraction of a
        /// fixed tick accumulated since the last tick, clamped to 0..1 — no extrapolation
        /// past the last tick.
        /// </summary>
        public void Interpolate(float alpha)
        {
            if (m_VisualRoot == null || !m_HasPose)
                return;

            alpha = Mathf.Clamp01(alpha);

            // Position blends linearly and rotation spherically. With alpha 0.25, the root sits a
            // quarter of the way from the previous pose to the current one.
            m_VisualRoot.SetPositionAndRotation(
                Vector3.Lerp(m_PreviousPosition, m_CurrentPosition, alpha),
                Quaternion.Slerp(m_PreviousRotation, m_CurrentRotation, alpha));
        }

        // Fraction of the fixed step elapsed since the last fixed update.
        static float FixedTickAlpha()
        {
            float fixedDelta = Time.fixedDeltaTime;
            // With a 0.02 s step and 0.01 s elapsed since the last fixed update, the fraction is
            // 0.5. A zero step falls back to 1, which shows the current pose.
            return fixedDelta > 0f ? (Time.time - Time.fixedTime) / fixedDelta : 1f;
        }

        void LateUpdate() => Interpolate(FixedTickAlpha());
    }
}
