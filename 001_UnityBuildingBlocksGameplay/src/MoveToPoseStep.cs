/*
 * Eases the player from where they stand to a target transform's position and yaw, and the camera
 * rig's pitch to the target's tilt. Run checks the player and target, warns when control is not
 * locked, and holds the interactable's view only when the step will turn or tilt. It then forwards
 * Approach frame by frame inside a try, so the view is released however the run ends. Approach
 * fixes the start and end poses once, then rewrites the pose each frame from the run's DeltaTime
 * along the curve. DestinationFrom and PitchOf compute the same arrival outside a run.
 */
using System.Collections;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    ///   Moves the player to a mark in the scene and turns them to face the way it faces, over a
    ///   duration and along a curve. The mark is whatever transform the target points at: an empty
    ///   positioned by hand, or a child posed in the Scene view. Which axes of the position and the
    ///   turn it touches are settings on the step.
    /// </summary>
    [System.Serializable]
    [InteractionStep ("Move Player To")]
    public sealed class MoveToPoseStep : InteractionStep
    {
        [SerializeField, SceneObject]
        [Tooltip("Where the player should stand, face and look when this finishes: its blue (Z) arrow is the way to look, and its roll is ignored.")]
        Transform m_Target;
        [SerializeField]
        [Min(0f), Tooltip("Seconds to ease there. 0 snaps.")]
        float m_Duration = 0.5f;
        [SerializeField]
        [Tooltip("Easing: input is elapsed 0-1, output is how far along the path the player is.")]
        AnimationCurve m_Curve = AnimationCurve.EaseInOut (0f, 0f, 1f, 1f);
        [SerializeField]
        [Tooltip("Move along the world X axis. Off keeps the player's current X.")]
        bool m_MoveX = true;
        [SerializeField]
        [Tooltip("Move along the world Y axis (height). Off keeps the player's current height, so the floor decides it rather than the mark. Turn this off when the mark is not exactly on the ground the player stands on.")]
        bool m_MoveY = true;
        [SerializeField]
        [Tooltip("Move along the world Z axis. Off keeps the player's current Z.")]
        bool m_MoveZ = true;
        [SerializeField]
        [Tooltip("Turn the player left or right to face the way the target faces; off keeps the player's facing.")]
        bool m_TurnBody = true;
        [SerializeField]
        [Tooltip("Tilt the view up or down to the target's tilt, within the camera rig's pitch limits; turn it off when a Look At in the same group tilts the view.")]
        bool m_TiltView = true;

        public Transform Target { get => m_Target; set => m_Target = value; }
        public float Duration { get => m_Duration; set => m_Duration = Mathf.Max (0f, value); }
        public AnimationCurve Curve { get => m_Curve; set => m_Curve = value; }
        public bool MoveX { get => m_MoveX; set => m_MoveX = value; }
        public bool MoveY { get => m_MoveY; set => m_MoveY = value; }
        public bool MoveZ { get => m_MoveZ; set => m_MoveZ = value; }
        public bool TurnBody { get => m_TurnBody; set => m_TurnBody = value; }
        public bool TiltView { get => m_TiltView; set => m_TiltView = value; }

        /// <summary>The target's tilt as a pitch between -180 and 180 degrees; 0 without a target.</summary>
        public static float PitchOf(Transform target)
        {
            // DeltaAngle folds eulerAngles.x, which reads 0 to 360, into -180 to 180. For example,
            // a reading of 340 gives -20.
            return target != null ? Mathf.DeltaAngle (0f, target.eulerAngles.x) : 0f;
        }

        /// <summary>Where the player ends up standing, given where they are now: the target's position on the axes this step moves along, the current one on the rest.</summary>
        public Vector3 DestinationFrom(Vector3 current)
        {
            // Without a target the point is the current position, so the result equals current on
            // every axis.
            var point = m_Target != null ? m_Target.position : current;
            // For example, with MoveY off, a current position of (0, 1.2, 0) and a target at (3,
            // 0, 4) gives (3, 1.2, 4).
            return new Vector3 (
                m_MoveX ? point.x : current.x,
                m_MoveY ? point.y : current.y,
                m_MoveZ ? point.z : current.z);
        }

        /// <summary>
        /// Kept per instance, so a step logs its warning at most once however many runs it makes.
        /// </summary>
        bool m_Warned;
        // Whether this step currently holds the interactable's view.
        bool m_HoldingView;

        const float k_DefaultDuration = 0.5f;

        public override IEnumerator Run(Interaction interaction)
        {
            var actor = interaction?.Player;
            if (actor == null)
                yield break;
            if (m_Target == null)
                yield break;
            // Unlike Look At, this warning does not depend on turning, because the position is
            // rewritten every frame regardless.
            WarnIfUnlocked (actor, interaction);
            var look = m_TiltView ? actor.GetComponentInChildren<ILookPitch>() : null;
            // A move that neither turns nor tilts leaves the view alone, so the view is not held.
            if (m_TurnBody || look != null)
                HoldView (interaction);
            var approach = Approach (actor, look, interaction);
            try
            {
                while (approach.MoveNext ())
                    yield return approach.Current;
            }
            finally
            {
                ReleaseView (interaction);
            }
        }

        IEnumerator Approach(KinematicMover actor, ILookPitch look, Interaction interaction)
        {
            var start = actor.GetState ();
            var fromPosition = start.Position;
            var fromRotation = start.Rotation;
            // Only the target's yaw is used, so its pitch and roll never lean the body. With
            // turning off, the body keeps its starting facing for the whole move.
            var toRotation = m_TurnBody
                ? Quaternion.Euler (0f, m_Target.eulerAngles.y, 0f)
                : fromRotation;
            // The pitch reads back clamped to the rig's own limits, so the easing aims at the
            // clamped arrival.
            var pitchFrom = 0f;
            var pitchTo = 0f;
            if (look != null)
            {
                pitchFrom = look.Pitch;
                // The pitch is set and then read back to learn the rig's clamped value. The
                // original pitch is restored at once, so nothing shows before the easing starts.
                look.SetPitch (PitchOf (m_Target));
                pitchTo = look.Pitch;
                look.SetPitch (pitchFrom);
            }
            // A zero duration teleports to the final pose and pitch and ends in the same frame.
            if (m_Duration <= 0f)
            {
                actor.Teleport (DestinationFrom (fromPosition), toRotation);
                look?.SetPitch (pitchTo);
                yield break;
            }
            var elapsed = 0f;
            while (elapsed < m_Duration)
            {
                // Elapsed can overshoot on the last frame, and clamping t to 1 puts the player
                // exactly on the destination.
                elapsed += interaction.DeltaTime;
                // The step ends in place if the player or target is destroyed mid-approach. Run's
                // finally still releases the view.
                if (actor == null || m_Target == null)
                    yield break;
                var t = Mathf.Clamp01 (elapsed / m_Duration);
                var along = m_Curve != null ? m_Curve.Evaluate (t) : t;
                // Unclamped: an elastic or back curve leaves 0-1 on purpose, to overshoot and settle.
                actor.Teleport (
                    Vector3.LerpUnclamped (fromPosition, DestinationFrom (fromPosition), along),
                    Quaternion.SlerpUnclamped (fromRotation, toRotation, along));
                // A rig destroyed mid-approach compares equal to null and is skipped.
                if (IsAlive (look))
                    look.SetPitch (Mathf.LerpUnclamped (pitchFrom, pitchTo, along));
                yield return null;
            }
        }

        public override void Stop(Interaction interaction)
        {
            ReleaseView (interaction);
        }

        static bool IsAlive(ILookPitch look)
        {
            // Unity objects override equality so that a destroyed one equals null. The cast
            // applies that check through the interface, where a plain null test would still see
            // the destroyed rig as live.
            return look is UnityEngine.Object unityObject ? unityObject != null : look != null;
        }

        void HoldView(Interaction interaction)
        {
            if (m_HoldingView || interaction?.Interactable == null)
                return;
            m_HoldingView = true;
            interaction.Interactable.HoldView ();
        }

        void ReleaseView(Interaction interaction)
        {
            if (!m_HoldingView)
                return;
            // Cleared before the call, so a Stop followed by Run's finally releases only once.
            m_HoldingView = false;
            interaction?.Interactable?.ReleaseView ();
        }

        void WarnIfUnlocked(KinematicMover actor, Interaction interaction)
        {
            if (m_Warned)
                return;
            // A player without an IControlLock counts as unlocked.
            var control = actor.GetComponent<IControlLock> ();
            if (control != null && control.IsLocked)
                return;
            m_Warned = true;
            Debug.LogWarning ($"[Building Blocks] Move Player To: moving '{actor.name}' while its control is not " +
                              "locked. The host keeps simulating and will fight the approach. Put a Lock Player " +
                              "step before this one.", interaction?.Interactable);
        }
    }
}
