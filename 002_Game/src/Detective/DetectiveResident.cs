/*
 * Drives a suspect's Animator and body. Play is the single entry for animation states and
 * remembers the current one, and SetTalking switches between the suspect's idle and the talking
 * loop. Each frame, Update recovers from finished clips, turns the body, and moves a look-at
 * weight towards the main camera. OnAnimatorIK then applies that weight.
 */
using UnityEngine;

namespace Game.Detective
{
    // A suspect standing in the scene: idles, turns towards the camera while
    // talking and looks at it when it is close.
    [RequireComponent(typeof(Animator))]
    public sealed class DetectiveResident : DetectiveTarget
    {
        [SerializeField] string m_SuspectId;
        [SerializeField] bool m_TurnToTalk = true;

        Animator m_Animator;
        Quaternion m_HomeRotation;
        bool m_Talking;
        string m_State;
        float m_LookWeight;
        Transform m_Head;

        public string SuspectId => m_SuspectId;
        /// <summary>
        /// The serialized id is looked up in DetectiveCase.Suspects on every access, so it must be
        /// a key there.
        /// </summary>
        public Suspect Data => DetectiveCase.Suspects[m_SuspectId];
        public Vector3 HeadPosition => m_Head != null ? m_Head.position : transform.position + Vector3.up * 1.6f;

        void Awake()
        {
            m_Animator = GetComponent<Animator>();
            // Keep animating even when not rendered.
            m_Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // The rotation at load is what the body turns back to whenever it is not talking.
            m_HomeRotation = transform.rotation;
            m_Head = m_Animator.isHuman ? m_Animator.GetBoneTransform(HumanBodyBones.Head) : null;
        }

        void Start()
        {
            // With zero fade, Play jumps straight in and records m_State, so the next line can
            // restart that same state at a random time.
            Play(Data.IdleAnimation, 0f);
            // Start the idle at a random point so residents don't move in step.
            m_Animator.Play(m_State, 0, Random.value);
        }

        public override string Prompt(DetectiveGame game) => "Talk to " + Data.Name;
        public override void Interact(DetectiveGame game) => game.BeginDialogue(this);

        public void SetTalking(bool talking)
        {
            m_Talking = talking;
            Play(talking ? "Idle_Talking_Loop" : Data.IdleAnimation, 0.35f);
        }

        public void Play(string state, float fade)
        {
            // Skipping the current state keeps repeated requests from restarting a loop.
            if (string.IsNullOrEmpty(state) || state == m_State) return;
            m_State = state;
            if (fade <= 0f) m_Animator.Play(state, 0, 0f);
            else m_Animator.CrossFadeInFixedTime(state, fade);
        }

        void Update()
        {
            // When a non-looping clip is nearly done, go back to the idle that
            // fits, or replay the current one.
            var info = m_Animator.GetCurrentAnimatorStateInfo(0);
            // The check is skipped during a transition so that a crossfade already under way is
            // not started again.
            if (!m_Animator.IsInTransition(0) && !info.loop && info.normalizedTime >= 0.92f)
            {
                if (m_Talking && m_State != "Idle_Talking_Loop") Play("Idle_Talking_Loop", 0.3f);
                else if (!m_Talking && m_State != Data.IdleAnimation) Play(Data.IdleAnimation, 0.4f);
                else m_Animator.CrossFade(m_State, 0.15f, 0, 0.35f);
            }

            var cam = Camera.main;
            var goal = m_HomeRotation;
            if (m_Talking && m_TurnToTalk && cam != null)
            {
                var to = cam.transform.position - transform.position;
                to.y = 0f;
                // 0.01 is 0.1 metres squared: with the camera almost straight overhead, the goal
                // stays the home rotation.
                if (to.sqrMagnitude > 0.01f) goal = Quaternion.LookRotation(to);
            }
            // Slow, the way a body turns.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, goal, 220f * Time.deltaTime);

            // 16 is four squared, so the resident wants to look when the camera is within 4 metres
            // of the head.
            bool wants = cam != null && (cam.transform.position - HeadPosition).sqrMagnitude < 16f;
            bool faces = false;
            if (cam != null)
            {
                var to = cam.transform.position - transform.position;
                to.y = 0f;
                // This holds only while the camera is within 100 degrees of the body's forward, so
                // the head never twists round to look behind.
                faces = to.sqrMagnitude > 0.01f && Vector3.Angle(transform.forward, to) < 100f;
            }
            // At 1.5 per second, a full fade in or out of the look takes two thirds of a second.
            m_LookWeight = Mathf.MoveTowards(m_LookWeight,
                (wants || m_Talking) && faces ? 1f : 0f, Time.deltaTime * 1.5f);
        }

        void OnAnimatorIK(int layerIndex)
        {
            var cam = Camera.main;
            if (cam == null) return;
            // The overall weight is capped at 0.9; the head and eyes carry most of the turn and
            // the body very little.
            m_Animator.SetLookAtWeight(m_LookWeight * 0.9f, 0.1f, 0.75f, 1f, 0.55f);
            m_Animator.SetLookAtPosition(cam.transform.position);
        }
    }
}
