/*
 * Each LateUpdate reads the reconciled MoveState from the KinematicMover found on or above this
 * object, reduces it with Evaluate into a Sample, and hands that Sample to Push, which writes it
 * into the Animator. Evaluate is static and needs only two facts about the previous frame: whether
 * one exists and whether it was grounded, which LateUpdate keeps in m_HasSample and m_WasGrounded.
 * Push first calls RefreshParameters, which hashes the six configured names and keeps in m_Present
 * only those the current controller declares. That set is rebuilt when a name or the Animator
 * changes, or when the controller is swapped. The top speed for the normalized value comes from
 * the serialized field or, when it is 0, from the GroundLocomotionProcessor looked up on the
 * Character beside the mover.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Turns reconciled motion into Animator parameters for the character's art, so locomotion needs
    /// no hand written controller script: add this next to the Animator, point it at the mover, and
    /// build the state machine in the Unity editor. The coupling is the Animator's own parameter
    /// names, which a developer wires entirely in the editor rather than in code.
    /// <para>
    /// Every read is the mover's reconciled state, taken in LateUpdate so it reflects the movement
    /// of the frame.
    /// </para>
    /// <para>
    /// Speeds are smoothed by the Animator itself (SetFloat with a damp time), because a blend tree
    /// fed a raw speed flickers between idle and walk on every stutter step. The Jumped and Landed
    /// parameters are the edges of the Grounded transition. Jumped is a grounded to airborne
    /// transition that is moving up, so stepping off a curb does not fire it.
    /// </para>
    /// </summary>
    [AddComponentMenu("Building Blocks/Animator Driver")]
    [DisallowMultipleComponent]
    public sealed class AnimatorDriver : MonoBehaviour
    {
        /// <summary>
        /// Reset and Awake fill this from children when it is empty, and Push and LateUpdate do
        /// nothing while it stays null.
        /// </summary>
        [SerializeField, Tooltip("The Animator to drive. Empty finds the first one under this character.")]
        private Animator m_Animator;

        [Header("Parameters")]
        [SerializeField, Tooltip("Float. Speed along the ground in meters per second. Blank skips it.")]
        private string m_SpeedParameter = "Speed";

        [SerializeField, Tooltip("Float. Speed along the ground as a fraction of the top walking speed: 0 standing, 1 walking flat out, above 1 sprinting. Blank skips it.")]
        private string m_NormalizedSpeedParameter = "";

        [SerializeField, Tooltip("Float. Up and down speed in meters per second; negative is falling. Blank skips it.")]
        private string m_VerticalSpeedParameter = "VerticalSpeed";

        [SerializeField, Tooltip("Bool. Whether the character stands on something. Blank skips it.")]
        private string m_GroundedParameter = "IsGrounded";

        [SerializeField, Tooltip("Trigger. Fires the frame the character leaves the ground going up. Blank skips it.")]
        private string m_JumpedParameter = "Jumped";

        [SerializeField, Tooltip("Trigger. Fires the frame the character touches the ground again. Blank skips it.")]
        private string m_LandedParameter = "Landed";

        [Header("Tuning")]
        [SerializeField, Min(0f), Tooltip("Seconds the speed values take to settle, so a blend tree does not flicker between idle and walk on a stutter step. 0 writes them raw.")]
        private float m_SpeedSmoothing = DefaultSpeedSmoothing;

        /// <summary>
        /// When both this field and the processor give 0, Normalized Speed is written as 0.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("The speed that counts as 1 for Normalized Speed. 0 reads the Ground Locomotion processor's Max Speed on this character.")]
        private float m_MaxSpeed;

        private const float DefaultSpeedSmoothing = 0.1f;

        /// <summary>
        /// Found once in Awake, and LateUpdate does nothing without it.
        /// </summary>
        private KinematicMover m_Mover;
        /// <summary>
        /// The Character on the mover's object, through which Locomotion reads the processor list.
        /// </summary>
        private Character m_Host;
        /// <summary>
        /// Cached processor, replaced by Locomotion whenever it is no longer in the host's
        /// Processors list.
        /// </summary>
        private GroundLocomotionProcessor m_Locomotion;
        /// <summary>
        /// Hashes of the parameters that are both named and declared by m_KnownController, and Push
        /// writes only these.
        /// </summary>
        private readonly HashSet<int> m_Present = new();
        /// <summary>
        /// The controller m_Present was built for, so a different reference makes RefreshParameters
        /// run again.
        /// </summary>
        private RuntimeAnimatorController m_KnownController;
        /// <summary>
        /// Starts true so the first Push resolves the names, and every name setter and the Animator
        /// setter set it again.
        /// </summary>
        private bool m_NamesDirty = true;
        /// <summary>
        /// False until LateUpdate has produced one Sample since the last enable, which keeps the
        /// first frame from reporting an edge.
        /// </summary>
        private bool m_HasSample;
        /// <summary>
        /// Grounded flag of the previous frame, meaningful only while m_HasSample is true.
        /// </summary>
        private bool m_WasGrounded;
        private Sample m_LastSample;

        /// <summary>
        /// Animator.StringToHash of each name, or 0 for a blank name, filled in by
        /// RefreshParameters.
        /// </summary>
        private int m_SpeedId;
        private int m_NormalizedSpeedId;
        private int m_VerticalSpeedId;
        private int m_GroundedId;
        private int m_JumpedId;
        private int m_LandedId;

        /// <summary>The Animator being driven, or null until it is found.</summary>
        public Animator Animator
        {
            get => m_Animator;
            // Marks the names dirty so the next Push rebuilds m_Present from the new Animator's
            // parameters, even when it shares the old controller.
            set { m_Animator = value; m_NamesDirty = true; }
        }

        /// <summary>The float parameter receiving speed in meters per second. Blank skips it.</summary>
        public string SpeedParameter { get => m_SpeedParameter; set => SetName(ref m_SpeedParameter, value); }

        /// <summary>The float parameter receiving speed as a fraction of the top walking speed. Blank skips it.</summary>
        public string NormalizedSpeedParameter { get => m_NormalizedSpeedParameter; set => SetName(ref m_NormalizedSpeedParameter, value); }

        /// <summary>The float parameter receiving vertical speed. Blank skips it.</summary>
        public string VerticalSpeedParameter { get => m_VerticalSpeedParameter; set => SetName(ref m_VerticalSpeedParameter, value); }

        /// <summary>The bool parameter receiving grounded. Blank skips it.</summary>
        public string GroundedParameter { get => m_GroundedParameter; set => SetName(ref m_GroundedParameter, value); }

        /// <summary>The trigger parameter fired on a jump. Blank skips it.</summary>
        public string JumpedParameter { get => m_JumpedParameter; set => SetName(ref m_JumpedParameter, value); }

        /// <summary>The trigger parameter fired on a landing. Blank skips it.</summary>
        public string LandedParameter { get => m_LandedParameter; set => SetName(ref m_LandedParameter, value); }

        /// <summary>Seconds the speed parameters take to settle. 0 writes them raw.</summary>
        public float SpeedSmoothing { get => m_SpeedSmoothing; set => m_SpeedSmoothing = Mathf.Max(0f, value); }

        /// <summary>The speed that counts as 1 for Normalized Speed. 0 reads the Ground Locomotion processor's Max Speed.</summary>
        public float MaxSpeed { get => m_MaxSpeed; set => m_MaxSpeed = Mathf.Max(0f, value); }

        /// <summary>The max speed actually used for Normalized Speed: the field, or the processor's Max Speed when the field is 0.</summary>
        public float MaxSpeedInUse => m_MaxSpeed > 0f ? m_MaxSpeed : (Locomotion() != null ? m_Locomotion.MaxSpeed : 0f);

        // The pipeline's processor is consulted live rather than only cached in Awake, so a
        // processor added later is still found. Consulting costs a list walk a frame.
        private GroundLocomotionProcessor Locomotion()
        {
            // Without a host there is no list to search, so the cached value is returned as is,
            // and Awake leaves it null in that case.
            if (m_Host == null)
            {
                return m_Locomotion;
            }
            // Kept only while it is still in the pipeline. Swap or remove the processor and the
            // driver follows it rather than holding a dead reference until this object dies.
            if (m_Locomotion == null || !StillListed(m_Locomotion))
            {
                // Either nothing was cached or the cached processor left the list, so the host's
                // current result replaces it, possibly with null.
                m_Locomotion = m_Host.GetProcessor<GroundLocomotionProcessor>();
            }
            return m_Locomotion;
        }

        // Membership is tested with reference equality, so only identity is compared.
        private bool StillListed(MoveProcessor processor)
        {
            List<MoveProcessor> processors = m_Host.Processors;
            for (int i = 0; i < processors.Count; i++)
            {
                if (ReferenceEquals(processors[i], processor)) return true;
            }
            return false;
        }

        /// <summary>
        /// What was written last frame, for a debug overlay. Its Jumped and Landed flags are real
        /// one frame pulses.
        /// </summary>
        public Sample LastSample => m_LastSample;

        /// <summary>
        /// Reduces one reconciled state, and the state one frame back, into what the Animator should
        /// hear. Pure, so the conversion is testable without an Animator and without a frame loop.
        /// </summary>
        public static Sample Evaluate(in MoveState state, bool hadPrevious, bool wasGrounded, float maxSpeed)
        {
            // Ground speed ignores y, so a Velocity of (3, -2, 4) gives Speed 5 and VerticalSpeed
            // -2.
            Vector3 velocity = state.Velocity;
            Vector2 planar = new(velocity.x, velocity.z);

            Sample sample = new Sample
            {
                Speed = planar.magnitude,
                VerticalSpeed = velocity.y,
                IsGrounded = state.IsGrounded,
            };
            // With maxSpeed 4, that Speed of 5 becomes 1.25, the sprint range, while a maxSpeed of
            // 0 yields 0 instead of dividing by zero.
            sample.NormalizedSpeed = maxSpeed > 0f ? sample.Speed / maxSpeed : 0f;
            // Needs a previous frame that was grounded, an airborne current frame and upward
            // motion: leaving the ground at y = 2 fires it, stepping off a ledge at y = -1 does
            // not.
            sample.Jumped = hadPrevious && wasGrounded && !state.IsGrounded && velocity.y > 0f;
            // Landing has no velocity test, so any airborne to grounded change fires it, whatever
            // the vertical speed.
            sample.Landed = hadPrevious && !wasGrounded && state.IsGrounded;
            return sample;
        }

        /// <summary>
        /// Writes a sample to the Animator. Parameters the controller does not declare are skipped,
        /// so one driver serves a controller with Jumped and Landed and one without: the missing
        /// names are reported once per controller, not per frame. deltaTime drives the float damping;
        /// 0 writes raw.
        /// </summary>
        public void Push(in Sample sample, float deltaTime)
        {
            // Without an Animator there is nothing to resolve or write, and RefreshParameters
            // reads from it unguarded.
            if (m_Animator == null)
            {
                return;
            }

            // Runs before every write because Push is public and may be called outside LateUpdate,
            // and after the first call it returns at once unless a name or the controller changed.
            RefreshParameters();

            // A blank name has id 0 and never enters m_Present, so this test also skips blank
            // fields.
            if (m_Present.Contains(m_SpeedId))
            {
                SetFloat(m_SpeedId, sample.Speed, deltaTime);
            }
            if (m_Present.Contains(m_NormalizedSpeedId))
            {
                SetFloat(m_NormalizedSpeedId, sample.NormalizedSpeed, deltaTime);
            }
            if (m_Present.Contains(m_VerticalSpeedId))
            {
                SetFloat(m_VerticalSpeedId, sample.VerticalSpeed, deltaTime);
            }
            // Grounded is written every frame, unlike the triggers below.
            if (m_Present.Contains(m_GroundedId))
            {
                m_Animator.SetBool(m_GroundedId, sample.IsGrounded);
            }
            // Triggers are set only on the edge frame, and an Animator trigger stays set until a
            // transition consumes it, so nothing clears it here.
            if (sample.Jumped && m_Present.Contains(m_JumpedId))
            {
                m_Animator.SetTrigger(m_JumpedId);
            }
            if (sample.Landed && m_Present.Contains(m_LandedId))
            {
                m_Animator.SetTrigger(m_LandedId);
            }
        }

        private void SetFloat(int id, float value, float deltaTime)
        {
            // Damped SetFloat moves the parameter toward value over m_SpeedSmoothing seconds using
            // deltaTime, and with either at 0, as when time is paused, the value is written at
            // once.
            if (m_SpeedSmoothing > 0f && deltaTime > 0f)
            {
                m_Animator.SetFloat(id, value, m_SpeedSmoothing, deltaTime);
            }
            else
            {
                m_Animator.SetFloat(id, value);
            }
        }

        private void SetName(ref string field, string value)
        {
            // Null becomes empty so Hash and Check treat it as blank, and setting any name, even
            // to its current value, forces a rebuild and can repeat the missing-name warning.
            field = value ?? string.Empty;
            m_NamesDirty = true;
        }

        // Resolved lazily and once per change, not per frame: the hashing and the parameter scan
        // are string work on the same six names every other time, and the controller is
        // found again when it is swapped, since each controller declares its own set.
        private void RefreshParameters()
        {
            // With a null controller the warning below is withheld, and assigning one later
            // changes the reference and triggers a rebuild.
            RuntimeAnimatorController controller = m_Animator.runtimeAnimatorController;
            if (!m_NamesDirty && ReferenceEquals(controller, m_KnownController))
            {
                return;
            }
            // Cleared before the scan, so a missing parameter is reported once for this controller
            // and set of names rather than every frame.
            m_NamesDirty = false;
            m_KnownController = controller;

            m_SpeedId = Hash(m_SpeedParameter);
            m_NormalizedSpeedId = Hash(m_NormalizedSpeedParameter);
            m_VerticalSpeedId = Hash(m_VerticalSpeedParameter);
            m_GroundedId = Hash(m_GroundedParameter);
            m_JumpedId = Hash(m_JumpedParameter);
            m_LandedId = Hash(m_LandedParameter);

            // Built from the controller's own name hashes, so the comparison matches ids made by
            // Animator.StringToHash.
            HashSet<int> available = new();
            AnimatorControllerParameter[] declared = m_Animator.parameters;
            for (int i = 0; i < declared.Length; i++)
            {
                available.Add(declared[i].nameHash);
            }

            // Cleared and refilled together, so a parameter the new controller lacks stops being
            // written.
            m_Present.Clear();
            StringBuilder missing = new();
            Check(m_SpeedParameter, m_SpeedId, available, missing);
            Check(m_NormalizedSpeedParameter, m_NormalizedSpeedId, available, missing);
            Check(m_VerticalSpeedParameter, m_VerticalSpeedId, available, missing);
            Check(m_GroundedParameter, m_GroundedId, available, missing);
            Check(m_JumpedParameter, m_JumpedId, available, missing);
            Check(m_LandedParameter, m_LandedId, available, missing);

            if (missing.Length > 0 && controller != null)
            {
                Debug.LogWarning(
                    $"[Building Blocks] Animator Driver on '{name}': the controller '{controller.name}' has no " +
                    $"parameter named {missing}. Blank the field to skip it, or add the parameter.", this);
            }
        }

        private void Check(string parameter, int id, HashSet<int> available, StringBuilder missing)
        {
            // Blank fields are skipped silently: they are neither written nor reported.
            if (string.IsNullOrEmpty(parameter))
            {
                return;
            }
            if (available.Contains(id))
            {
                m_Present.Add(id);
                return;
            }
            // Missing names are joined as 'Jumped', 'Landed' for the single warning.
            if (missing.Length > 0)
            {
                missing.Append(", ");
            }
            missing.Append('\'').Append(parameter).Append('\'');
        }

        private static int Hash(string parameter)
        {
            // 0 marks a blank name, and Check rejects blank names before the id is looked up, so a
            // blank name never puts 0 into m_Present.
            return string.IsNullOrEmpty(parameter) ? 0 : Animator.StringToHash(parameter);
        }

        private void Reset()
        {
            // Unity calls Reset when the component is added or reset in the editor, so an Animator
            // already assigned is kept.
            if (m_Animator == null)
            {
                // The Animator normally sits on a child named for the art, not on the character's root.
                m_Animator = GetComponentInChildren<Animator>();
            }
        }

        private void Awake()
        {
            // GetComponentInParent also searches this object, so the driver may sit on the
            // character itself or under it.
            m_Mover = GetComponentInParent<KinematicMover>();
            // The Character is taken from the mover's object, not from this one, which may be a
            // child.
            m_Host = m_Mover != null ? m_Mover.GetComponent<Character>() : null;
            // An early lookup, which Locomotion replaces later if the processor is swapped or
            // added.
            m_Locomotion = m_Host != null ? m_Host.GetProcessor<GroundLocomotionProcessor>() : null;

            // The same search as Reset, for components added at runtime or whose field was
            // cleared.
            if (m_Animator == null)
            {
                m_Animator = GetComponentInChildren<Animator>();
            }

            if (m_Mover == null)
            {
                Debug.LogWarning(
                    $"[Building Blocks] Animator Driver on '{name}' found no Kinematic Mover on this object or above it, " +
                    "so it has nothing to read. Put it on the character, or under it.", this);
            }
        }

        private void OnEnable()
        {
            // No one-frame pulse the first time it runs, and no stale edge from before it was off.
            m_HasSample = false;
        }

        private void LateUpdate()
        {
            if (m_Animator == null || m_Mover == null)
            {
                return;
            }

            // Evaluate receives the previous frame's flags, so m_HasSample and m_WasGrounded are
            // updated only after it runs.
            MoveState state = m_Mover.GetState();
            Sample sample = Evaluate(state, m_HasSample, m_WasGrounded, MaxSpeedInUse);
            m_HasSample = true;
            m_WasGrounded = state.IsGrounded;
            // Stored before Push, so LastSample reflects what was evaluated even when a parameter
            // is missing from the controller.
            m_LastSample = sample;

            // Time.deltaTime drives the damping, and with a time scale of 0 it is 0, so SetFloat
            // writes raw.
            Push(sample, Time.deltaTime);
        }

        /// <summary>
        /// What the Animator is told in one frame. The speeds are the mover's reconciled values; the
        /// two edges are derived from the grounded transition.
        /// </summary>
        public struct Sample
        {
            /// <summary>
            /// Speed is the length of the x and z velocity and never negative, while VerticalSpeed
            /// keeps its sign.
            /// </summary>
            public float Speed;
            public float NormalizedSpeed;
            public float VerticalSpeed;
            public bool IsGrounded;
            /// <summary>
            /// Jumped and Landed are true only in the frame of the edge and never together, since
            /// they need opposite previous grounded states.
            /// </summary>
            public bool Jumped;
            public bool Landed;
        }
    }
}
