// Stand-in for UnityEngine.Playables handles and extension methods (Unity engine playables): time, speed and weight on graph nodes.
namespace UnityEngine.Playables
{
    public struct PlayableHandle
    {
        internal PlayableNode m_Node;

        internal bool IsValid() => m_Node != null && m_Node.Valid;
    }

    public interface IPlayable
    {
        internal PlayableHandle GetHandle();
    }

    public struct PlayableOutputHandle
    {
        internal PlayableOutputNode m_Node;

        internal bool IsValid() => m_Node != null && m_Node.Valid;
    }

    public interface IPlayableOutput
    {
        internal PlayableOutputHandle GetHandle();
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();

        // Seconds of the playable's local time; 0 for an invalid playable.
        public static double GetTime<U>(this U playable) where U : struct, IPlayable
        {
            PlayableHandle h = playable.GetHandle();
            return h.IsValid() ? h.m_Node.Time : 0.0;
        }

        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable
        {
            PlayableHandle h = playable.GetHandle();
            if (!h.IsValid())
            {
                return;
            }
            h.m_Node.Time = value;
            h.m_Node.Done = value >= h.m_Node.Duration;
        }

        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable
        {
            PlayableHandle h = playable.GetHandle();
            if (h.IsValid())
            {
                h.m_Node.Speed = value;
            }
        }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            PlayableOutputHandle h = output.GetHandle();
            if (h.IsValid())
            {
                h.m_Node.Source = value.GetHandle().m_Node;
            }
        }

        public static void SetWeight<U>(this U output, float value) where U : struct, IPlayableOutput
        {
            PlayableOutputHandle h = output.GetHandle();
            if (h.IsValid())
            {
                h.m_Node.Weight = value;
            }
        }
    }
}
