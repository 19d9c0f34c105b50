// Stand-in for UnityEngine.Playables.PlayableGraph (Unity engine playables): a graph of timed nodes advanced each frame while playing.
using System.Collections.Generic;
using UnityEngine.Animations;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        DSPClock = 0,
        GameTime = 1,
        UnscaledGameTime = 2,
    }

    public enum PlayState
    {
        Paused = 0,
        Playing = 1
    }

    // The state behind a PlayableGraph handle.
    internal sealed class PlayableGraphData
    {
        internal string Name;
        internal bool Valid = true;
        internal bool Playing;
        internal DirectorUpdateMode UpdateMode = DirectorUpdateMode.GameTime;
        internal readonly List<PlayableNode> Nodes = new List<PlayableNode>();
        internal readonly List<PlayableOutputNode> Outputs = new List<PlayableOutputNode>();
    }

    // The state behind a playable handle: its own time, speed and duration.
    internal sealed class PlayableNode
    {
        internal PlayableGraphData Graph;
        internal double Time;
        internal double Speed = 1.0;
        internal double Duration = double.MaxValue;
        internal bool Done;
        internal PlayState State = PlayState.Playing;
        internal AnimationClip Clip;

        internal bool Valid => Graph != null && Graph.Valid;

        // Time before the last advance, for the animation events the step passed.
        internal double PreviousTime;

        internal void Advance(double seconds)
        {
            PreviousTime = Time;
            if (State != PlayState.Playing)
            {
                return;
            }
            Time += seconds * Speed;
            if (Speed >= 0.0 ? Time >= Duration : Time <= 0.0)
            {
                Done = true;
            }
        }
    }

    // The state behind an output handle: where the graph's result goes and with what weight.
    internal sealed class PlayableOutputNode
    {
        internal PlayableGraphData Graph;
        internal string Name;
        internal Animator Target;
        internal PlayableNode Source;
        internal float Weight = 1f;

        internal bool Valid => Graph != null && Graph.Valid;
    }

    public struct PlayableGraph
    {
        internal PlayableGraphData m_Data;

        public static PlayableGraph Create(string name)
        {
            PlayableGraph graph = new PlayableGraph { m_Data = new PlayableGraphData { Name = name } };
            PlayableGraphRunner.Register(graph.m_Data);
            return graph;
        }

        public bool IsValid() => m_Data != null && m_Data.Valid;

        public void Play()
        {
            if (IsValid())
            {
                m_Data.Playing = true;
            }
        }

        public void SetTimeUpdateMode(DirectorUpdateMode value)
        {
            if (IsValid())
            {
                m_Data.UpdateMode = value;
            }
        }

        // Destroys the graph and every playable and output in it.
        public void Destroy()
        {
            if (!IsValid())
            {
                return;
            }
            m_Data.Valid = false;
            m_Data.Playing = false;
            PlayableGraphRunner.Unregister(m_Data);
        }

        // ---- Internal view for scenes and tests ----

        internal string Name => m_Data?.Name;

        internal bool IsPlayingInternal => IsValid() && m_Data.Playing;

        internal DirectorUpdateMode UpdateMode => m_Data == null ? DirectorUpdateMode.GameTime : m_Data.UpdateMode;

        internal int OutputCount => m_Data == null ? 0 : m_Data.Outputs.Count;

        internal AnimationPlayableOutput GetAnimationOutput(int index) =>
            new AnimationPlayableOutput { m_Handle = new PlayableOutputHandle { m_Node = m_Data.Outputs[index] } };

        // Moves a playing graph on by seconds (what each frame does for GameTime graphs).
        internal void Advance(double seconds)
        {
            if (IsValid())
            {
                PlayableGraphRunner.Advance(m_Data, seconds);
            }
        }

        // Every graph not yet destroyed.
        internal static int LiveGraphCount => PlayableGraphRunner.Count;
    }

    // Advances every playing graph at the start of each frame, by scaled or unscaled time.
    internal static class PlayableGraphRunner
    {
        static readonly List<PlayableGraphData> s_Graphs = new List<PlayableGraphData>();
        static bool s_Hooked;

        internal static int Count => s_Graphs.Count;

        internal static void Register(PlayableGraphData data)
        {
            Hook();
            s_Graphs.Add(data);
        }

        internal static void Unregister(PlayableGraphData data)
        {
            s_Graphs.Remove(data);
        }

        internal static void Advance(PlayableGraphData data, double seconds)
        {
            if (!data.Valid || !data.Playing)
            {
                return;
            }
            for (int i = 0; i < data.Nodes.Count; i++)
            {
                data.Nodes[i].Advance(seconds);
            }
            // An animation output passes its clip's events to the scripts on its Animator.
            foreach (PlayableOutputNode output in data.Outputs.ToArray())
            {
                PlayableNode source = output.Source;
                if (data.Valid && source != null && source.Clip != null && output.Target != null && output.Weight > 0f)
                {
                    source.Clip.FireEvents(output.Target, (float)source.PreviousTime, (float)source.Time);
                }
            }
        }

        static void Hook()
        {
            if (s_Hooked)
            {
                return;
            }
            s_Hooked = true;
            EngineLoop.BeforeFrame -= OnBeforeFrame;
            EngineLoop.BeforeFrame += OnBeforeFrame;
            EngineLoop.Reset -= OnReset;
            EngineLoop.Reset += OnReset;
        }

        static void OnBeforeFrame()
        {
            PlayableGraphData[] graphs = s_Graphs.ToArray();
            foreach (PlayableGraphData data in graphs)
            {
                double seconds;
                switch (data.UpdateMode)
                {
                    case DirectorUpdateMode.GameTime:
                        seconds = Time.deltaTime;
                        break;
                    case DirectorUpdateMode.UnscaledGameTime:
                    case DirectorUpdateMode.DSPClock:
                        seconds = Time.unscaledDeltaTime;
                        break;
                    default:
                        seconds = 0.0;
                        break;
                }
                if (seconds > 0.0)
                {
                    Advance(data, seconds);
                }
            }
        }

        static void OnReset()
        {
            foreach (PlayableGraphData data in s_Graphs)
            {
                data.Valid = false;
                data.Playing = false;
            }
            s_Graphs.Clear();
            s_Hooked = false;
            EngineLoop.BeforeFrame -= OnBeforeFrame;
        }
    }
}
