// Stand-in for UnityEngine.Animations.AnimationClipPlayable and AnimationPlayableOutput (Unity engine playables): a clip node timed by its graph, and the Animator it feeds.
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        internal PlayableHandle m_Handle;

        // A node that plays the clip; its duration is the clip's length.
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            if (!graph.IsValid())
            {
                return default;
            }
            PlayableNode node = new PlayableNode
            {
                Graph = graph.m_Data,
                Clip = clip,
                Duration = clip != null ? clip.length : 0.0
            };
            graph.m_Data.Nodes.Add(node);
            return new AnimationClipPlayable { m_Handle = new PlayableHandle { m_Node = node } };
        }

        public PlayableHandle GetHandle() => m_Handle;

        // ---- Internal view for scenes and tests ----

        internal AnimationClip Clip => m_Handle.m_Node?.Clip;

        internal double Speed => m_Handle.m_Node?.Speed ?? 0.0;

        internal bool IsDone => m_Handle.m_Node != null && m_Handle.m_Node.Done;
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        internal PlayableOutputHandle m_Handle;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (!graph.IsValid())
            {
                return default;
            }
            PlayableOutputNode node = new PlayableOutputNode { Graph = graph.m_Data, Name = name, Target = target };
            graph.m_Data.Outputs.Add(node);
            return new AnimationPlayableOutput { m_Handle = new PlayableOutputHandle { m_Node = node } };
        }

        public PlayableOutputHandle GetHandle() => m_Handle;

        // ---- Internal view for scenes and tests ----

        internal string Name => m_Handle.m_Node?.Name;

        internal Animator Target => m_Handle.m_Node?.Target;

        internal float Weight => m_Handle.m_Node?.Weight ?? 0f;

        internal AnimationClip SourceClip => m_Handle.m_Node?.Source?.Clip;

        internal double SourceTime => m_Handle.m_Node?.Source?.Time ?? 0.0;
    }
}
