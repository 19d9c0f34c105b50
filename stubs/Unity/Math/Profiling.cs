// Stand-in for Unity.Profiling (Unity profiler counters): recorders report the measured wall-clock time of the
// last frame's work and the managed bytes allocated since the last frame; a counter it can't measure gives a recorder that is not Valid.
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        private readonly string m_Name;

        internal ProfilerCategory(string categoryName)
        {
            m_Name = categoryName;
        }

        internal string Name => m_Name ?? string.Empty;

        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");

        public override string ToString() => Name;
    }

    public struct ProfilerRecorder : IDisposable
    {
        private Sampler m_Sampler;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1)
        {
            ProfilerRecorder recorder = default;
            if (statName == "Main Thread" || statName == "GC Allocated In Frame")
            {
                recorder.m_Sampler = new Sampler(statName);
            }
            return recorder;
        }

        public bool Valid => m_Sampler != null && !m_Sampler.Disposed;

        public long LastValue => Valid ? m_Sampler.Read() : 0L;

        public void Dispose()
        {
            if (m_Sampler != null)
            {
                m_Sampler.Disposed = true;
            }
            m_Sampler = null;
        }

        private sealed class Sampler
        {
            private readonly string m_StatName;
            private long m_LastAllocated;
            private int m_LastFrame = -1;
            private long m_LastValue;

            public bool Disposed;

            public Sampler(string statName)
            {
                m_StatName = statName;
                m_LastAllocated = GC.GetTotalAllocatedBytes(false);
            }

            public long Read()
            {
                int frame = UnityEngine.Time.frameCount;
                if (frame == m_LastFrame)
                {
                    return m_LastValue;
                }
                m_LastFrame = frame;
                if (m_StatName == "Main Thread")
                {
                    m_LastValue = UnityEngine.EngineLoop.s_LastFrameNanoseconds;
                }
                else
                {
                    long now = GC.GetTotalAllocatedBytes(false);
                    m_LastValue = Math.Max(0L, now - m_LastAllocated);
                    m_LastAllocated = now;
                }
                return m_LastValue;
            }
        }
    }
}
