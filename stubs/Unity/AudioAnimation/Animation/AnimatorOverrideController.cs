// Stand-in for UnityEngine.AnimatorOverrideController (Unity engine animation): a base controller whose clips are swapped for others.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AnimatorOverrideController : RuntimeAnimatorController
    {
        RuntimeAnimatorController m_Controller;
        readonly Dictionary<AnimationClip, AnimationClip> m_Overrides = new Dictionary<AnimationClip, AnimationClip>();

        internal AnimatorOverrideController()
        {
        }

        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            m_Controller = controller;
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set => m_Controller = value;
        }

        // Number of distinct original clips in the base controller.
        public int overridesCount => OriginalClips().Count;

        // The override of an original clip, or null when it plays as itself.
        internal AnimationClip GetOverride(AnimationClip original) =>
            original != null && m_Overrides.TryGetValue(original, out AnimationClip c) ? c : null;

        internal void SetOverride(AnimationClip original, AnimationClip replacement)
        {
            if (original == null)
            {
                return;
            }
            if (replacement == null)
            {
                m_Overrides.Remove(original);
            }
            else
            {
                m_Overrides[original] = replacement;
            }
        }

        // Fills the list with one (original, override or null) pair per original clip.
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            if (overrides == null)
            {
                throw new System.ArgumentNullException(nameof(overrides));
            }
            overrides.Clear();
            foreach (AnimationClip original in OriginalClips())
            {
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(original, GetOverride(original)));
            }
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            if (overrides == null)
            {
                throw new System.ArgumentNullException(nameof(overrides));
            }
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in overrides)
            {
                SetOverride(pair.Key, pair.Value);
            }
        }

        internal override RuntimeAnimatorController Definition =>
            m_Controller == null ? null : m_Controller.Definition;

        internal override AnimationClip ResolveClip(AnimationClip clip)
        {
            AnimationClip inner = m_Controller == null ? clip : m_Controller.ResolveClip(clip);
            return inner != null && m_Overrides.TryGetValue(inner, out AnimationClip c) && c != null ? c : inner;
        }

        List<AnimationClip> OriginalClips()
        {
            List<AnimationClip> clips = new List<AnimationClip>();
            RuntimeAnimatorController def = Definition;
            if (def == null)
            {
                return clips;
            }
            foreach (AnimatorControllerState s in def.StateList)
            {
                AnimationClip c = m_Controller.ResolveClip(s.Clip);
                if (c != null && !clips.Contains(c))
                {
                    clips.Add(c);
                }
            }
            return clips;
        }
    }
}
