/*
 * Writes one parameter on an Animator, either at once or eased over a set time for Float and Int.
 * Run resolves the Animator and uses TryFind to confirm the controller has the name. It checks the
 * type with Matches and warns once through WarnOnce, but still writes when only the type is wrong.
 * Trigger, Bool and zero-duration numbers are set by hashed id and end the step in the same frame.
 * An eased value is read from the animator, interpolated each frame and written until the duration
 * runs out.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Sets a parameter on an Animator Controller. What the states in the graph do about it is the
    /// asset's business, not this step's: it only writes the number, the flag or the trigger.
    ///
    /// An empty Animator reference means the first Animator under the player.
    ///
    /// A parameter that is not on the controller is a typed name, and a typed name nobody checks is
    /// the spelling of a door that never opens. So it is said here once, which also catches the
    /// kind being wrong.
    /// </summary>
    [Serializable]
    [InteractionStep("Set Animator Parameter")]
    public sealed class SetAnimatorParameterStep : InteractionStep
    {
        [SerializeField,
         Tooltip("The Animator to set it on. Empty uses the player's: the first Animator under the " +
             "character this interactable acts on."),
         SceneObject]
        Animator m_Animator;

        [SerializeField, Tooltip("The parameter's name, spelled the way the Animator Controller spells it.")]
        string m_Parameter;

        [SerializeField, Tooltip("What kind of parameter it is. Float and Int take a value and can ease " +
             "there; Bool takes true or false; Trigger just fires.")]
        AnimatorParameterKind m_Kind = AnimatorParameterKind.Bool;

        [SerializeField, Tooltip("The value to set.")]
        float m_FloatValue;

        [SerializeField, Tooltip("The value to set.")]
        int m_IntValue;

        [SerializeField, Tooltip("The value to set.")]
        bool m_BoolValue = true;

        [SerializeField, Min(0f), Tooltip("Seconds to ease a Float or Int to its value. 0 sets it at once. " +
             "The step holds its group for that long.")]
        float m_Duration;

        // One warning per step, not one per frame around the loop.
        bool m_Warned;

        public Animator Animator { get => m_Animator; set => m_Animator = value; }
        public string Parameter { get => m_Parameter; set => m_Parameter = value; }
        public AnimatorParameterKind Kind { get => m_Kind; set => m_Kind = value; }
        public float FloatValue { get => m_FloatValue; set => m_FloatValue = value; }
        public int IntValue { get => m_IntValue; set => m_IntValue = value; }
        public bool BoolValue { get => m_BoolValue; set => m_BoolValue = value; }
        public float Duration { get => m_Duration; set => m_Duration = Mathf.Max(0f, value); }

        public override IEnumerator Run(Interaction interaction)
        {
            Animator animator = Resolve(interaction);
            // Not an error: plenty of scenes have nothing to animate.
            if (animator == null || string.IsNullOrEmpty(m_Parameter)) yield break;

            // A missing name stops the step without writing anything; a wrong kind only warns.
            if (!TryFind(animator, m_Parameter, out AnimatorControllerParameterType type))
            {
                WarnOnce(animator, interaction, $"has no parameter named '{m_Parameter}'. Check the " +
                    "spelling against the controller");
                yield break;
            }

            if (!Matches(m_Kind, type))
            {
                WarnOnce(animator, interaction, $"has '{m_Parameter}' as a {type}, not a {m_Kind}. The " +
                    $"step writes it as a {m_Kind} anyway");
            }

            // The hash is computed once and reused for every write, including each frame of an
            // ease.
            int id = Animator.StringToHash(m_Parameter);
            switch (m_Kind)
            {
                case AnimatorParameterKind.Trigger:
                    animator.SetTrigger(id);
                    yield break;
                case AnimatorParameterKind.Bool:
                    animator.SetBool(id, m_BoolValue);
                    yield break;
                // The when guards send Int and Float with a positive duration past the switch, on
                // to the easing loop below.
                case AnimatorParameterKind.Int when m_Duration <= 0f:
                    animator.SetInteger(id, m_IntValue);
                    yield break;
                case AnimatorParameterKind.Float when m_Duration <= 0f:
                    animator.SetFloat(id, m_FloatValue);
                    yield break;
            }

            // The ease starts from the animator's current value, so a second run eases from
            // wherever the first one left it; Int is carried as a float for the interpolation.
            float from = m_Kind == AnimatorParameterKind.Float ? animator.GetFloat(id) : animator.GetInteger(id);
            float to = m_Kind == AnimatorParameterKind.Float ? m_FloatValue : m_IntValue;
            float elapsed = 0f;
            while (elapsed < m_Duration)
            {
                // Time is added before the write, so the first frame is already past the start and
                // the last pass clamps to exactly the target.
                elapsed += interaction.DeltaTime;
                // The animator can be destroyed while the value is easing; stop rather than write
                // to it for every frame left.
                if (animator == null) yield break;

                // For an Int easing from 0 to 3 over 1 s: at 0.4 s v is 1.2 and the animator gets
                // 1, and at or after 1 s it gets 3.
                float v = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / m_Duration));
                if (m_Kind == AnimatorParameterKind.Float) animator.SetFloat(id, v);
                else animator.SetInteger(id, Mathf.RoundToInt(v));
                yield return null;
            }
        }

        /// <summary>
        /// An assigned Animator wins; otherwise this returns the first Animator on an active object
        /// on the player or below it, or null when there is no player.
        /// </summary>
        Animator Resolve(Interaction interaction)
        {
            if (m_Animator != null) return m_Animator;
            KinematicMover player = interaction?.Player;
            return player == null ? null : player.GetComponentInChildren<Animator>();
        }

        /// <summary>
        /// Whether the controller has this parameter and what it is. A null animator or an empty
        /// name is just <c>false</c>.
        /// </summary>
        public static bool TryFind(Animator animator, string parameter, out AnimatorControllerParameterType type)
        {
            // type is reset first so it reads as the default whenever false is returned.
            type = default;
            if (animator == null || string.IsNullOrEmpty(parameter)) return false;
            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                // Exact, case-sensitive match against each parameter in turn; the first match
                // wins.
                if (p.name == parameter)
                {
                    type = p.type;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Trigger, and any other kind, falls to the last arm, which accepts only a Trigger
        /// parameter.
        /// </summary>
        static bool Matches(AnimatorParameterKind kind, AnimatorControllerParameterType type) => kind switch
        {
            AnimatorParameterKind.Float => type == AnimatorControllerParameterType.Float,
            AnimatorParameterKind.Int => type == AnimatorControllerParameterType.Int,
            AnimatorParameterKind.Bool => type == AnimatorControllerParameterType.Bool,
            _ => type == AnimatorControllerParameterType.Trigger,
        };

        void WarnOnce(Animator animator, Interaction interaction, string what)
        {
            // One latch covers both warnings, so after a missing name has been reported, a later
            // wrong kind on the same step stays silent.
            if (m_Warned) return;
            m_Warned = true;
            // An animator with no controller is still named in the message, with a placeholder in
            // place of the controller's name.
            string controller = animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "(no controller)";
            Debug.LogWarning($"[Building Blocks] Set Animator Parameter: the controller '{controller}' on " +
                $"'{animator.name}' {what}.", interaction?.Interactable);
        }
    }
}
