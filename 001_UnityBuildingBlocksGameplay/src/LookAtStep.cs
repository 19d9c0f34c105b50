/*
 * Turns the player toward a target over a duration. Run checks the player, the target and that
 * there is something to turn, holds the interactable's view, then forwards Turn one frame at a
 * time. The view is released in a finally block, so it is given back both when the turn finishes
 * and when the enumerator is disposed early. Each frame, Aim recomputes yaw and pitch from the
 * current eye to the target, so a moving target is followed, and eases from the starting angles by
 * the curve. m_HoldingView pairs each hold with exactly one release, whether the release comes
 * from Stop or from the finally block.
 */
using System.Collections;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    ///   Turns the player until their head points at a target: the door handle, the lever. Turning
    ///   the view up or down needs a camera rig that holds a pitch, one the interactable can reach in
    ///   the player's hierarchy, or nothing to tilt and the step only turns the body.
    /// </summary>
    [System.Serializable]
    [InteractionStep ("Look At")]
    public sealed class LookAtStep : InteractionStep
    {
        [SerializeField, SceneObject]
        [Tooltip("What the player ends up looking at: the door handle, a lever.")]
        Transform m_Target;
        [SerializeField]
        [Min(0f), Tooltip("Seconds to turn the head. 0 snaps.")]
        float m_Duration = 0.4f;
        [SerializeField]
        [Tooltip("Easing: input is elapsed 0-1, output is how far around the view has turned.")]
        AnimationCurve m_Curve = AnimationCurve.EaseInOut (0f, 0f, 1f, 1f);
        [SerializeField]
        [Tooltip("Turn the body to face the target, the way Move Player To does. Turn it off when this runs in the same group as a Move Player To, which sets the facing itself.")]
        bool m_TurnBody = true;
        [SerializeField]
        [Tooltip("Tilt the view up or down to meet the target. Needs a camera rig on the character the interactable can reach; the First Person Camera Rig is one. Off leaves the pitch alone.")]
        bool m_TiltView = true;

        public Transform Target { get => m_Target; set => m_Target = value; }
        public float Duration { get => m_Duration; set => m_Duration = Mathf.Max (0f, value); }
        public AnimationCurve Curve { get => m_Curve; set => m_Curve = value; }
        public bool TurnBody { get => m_TurnBody; set => m_TurnBody = value; }
        public bool TiltView { get => m_TiltView; set => m_TiltView = value; }

        /// <summary>
        /// Set after the first warning, so each step instance logs at most once over its lifetime.
        /// </summary>
        bool m_Warned;
        // Whether this step currently holds the interactable's view.
        bool m_HoldingView;

        const float k_DefaultDuration = 0.4f;

        public override IEnumerator Run(Interaction interaction)
        {
            var actor = interaction?.Player;
            if (actor == null)
                yield break;
            if (m_Target == null)
                yield break;
            // The pitch rig is searched for among the player's children only when tilting is on.
            var look = m_TiltView ? actor.GetComponentInChildren<ILookPitch>() : null;
            // With body turning off and no rig to tilt there is nothing to do, so the step ends
            // without holding the view.
            if (!m_TurnBody && look == null)
                yield break;
            if (m_TurnBody)
                WarnIfUnlocked (actor, interaction);
            HoldView (interaction);
            // Forwarding each value from inside the try means that disposing this enumerator
            // mid-turn still runs the finally and releases the view.
            var turn = Turn (actor, look, interaction);
            try
            {
                while (turn.MoveNext ())
                    yield return turn.Current;
            }
            finally
            {
                ReleaseView (interaction);
            }
        }

        public override void Stop(Interaction interaction)
        {
            ReleaseView (interaction);
        }

        IEnumerator Turn(KinematicMover actor, ILookPitch look, Interaction interaction)
        {
            var start = actor.GetState ();
            // Only the yaw of the starting rotation is kept, because Aim rebuilds the body upright
            // every frame.
            var yawFrom = start.Rotation.eulerAngles.y;
            var pitchFrom = look != null ? look.Pitch : 0f;
            // A zero duration aims fully in one call and ends without waiting a frame.
            if (m_Duration <= 0f)
            {
                Aim (actor, look, yawFrom, pitchFrom, 1f);
                yield break;
            }
            var elapsed = 0f;
            while (elapsed < m_Duration)
            {
                // Time comes from the run's DeltaTime, so the turn pauses whenever the host stops
                // advancing. On the last iteration t is clamped to 1, so the final frame lands
                // exactly on the target.
                elapsed += interaction.DeltaTime;
                // A player or target destroyed mid-turn ends the step where it stands. The view is
                // still released by Run's finally.
                if (actor == null || m_Target == null)
                    yield break;
                var t = Mathf.Clamp01 (elapsed / m_Duration);
                var along = m_Curve != null ? m_Curve.Evaluate (t) : t;
                Aim (actor, look, yawFrom, pitchFrom, along);
                yield return null;
            }
        }

        /// <summary>
        ///   The yaw and pitch that point from an eye at a position, both in degrees: yaw clockwise
        ///   from forward, pitch positive downward.
        /// </summary>
        public static void AnglesTo(Vector3 eye, Vector3 target, out float yaw, out float pitch)
        {
            var delta = target - eye;
            // Atan2(x, z) measures from +Z toward +X. For example, a target at (1, 0, 1) from the
            // eye gives a yaw of 45.
            yaw = Mathf.Atan2 (delta.x, delta.z) * Mathf.Rad2Deg;
            var horizontal = new Vector2 (delta.x, delta.z).magnitude;
            // Negated so that looking down is positive. A target 1 below and 1 ahead gives 45; a
            // target 1 above gives -45. Because the horizontal distance is never negative, the
            // result stays between -90 and 90.
            pitch = -Mathf.Atan2 (delta.y, horizontal) * Mathf.Rad2Deg;
        }

        void Aim(KinematicMover actor, ILookPitch look, float yawFrom, float pitchFrom, float along)
        {
            var state = actor.GetState ();
            // From the eye when there is one; from the feet the pitch is off by the eye's height.
            var eye = look != null ? look.EyePosition : state.Position;
            AnglesTo (eye, m_Target.position, out var yaw, out var pitch);
            if (m_TurnBody)
                actor.Teleport (state.Position, Quaternion.Euler (0f, Mathf.LerpAngle (yawFrom, yaw, along), 0f));
            // A plain Lerp is enough for pitch because it does not wrap the way yaw does.
            look?.SetPitch (Mathf.Lerp (pitchFrom, pitch, along));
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
            m_HoldingView = false;
            // The flag is cleared before the call, so a Stop followed by Run's finally releases
            // only once.
            interaction?.Interactable?.ReleaseView ();
        }

        void WarnIfUnlocked(KinematicMover actor, Interaction interaction)
        {
            if (m_Warned)
                return;
            // A player without an IControlLock counts as unlocked and triggers the warning.
            var control = actor.GetComponent<IControlLock> ();
            if (control != null && control.IsLocked)
                return;
            m_Warned = true;
            Debug.LogWarning ($"[Building Blocks] Look At: turning '{actor.name}' while its control is not " +
                              "locked. The host keeps simulating and will fight the turn. Put a Lock Player " +
                              "step before this one.", interaction?.Interactable);
        }
    }
}
