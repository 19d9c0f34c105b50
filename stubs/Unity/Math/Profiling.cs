// Stand-in for Unity.Profiling (Unity profiler counters): recorders report the frame time and the managed bytes allocated since the last frame; other counters read 0.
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
            recorder.m_Sampler = new Sampler(statName ?? string.Empty);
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
                    m_LastValue = (long)(UnityEngine.Time.unscaledDeltaTime * 1e9);
                }
                else if (m_StatName == "GC Allocated In Frame")
                {
                    long now = GC.GetTotalAllocatedBytes(false);
                    m_LastValue = Math.Max(0L, now - m_LastAllocated);
                    m_LastAllocated = now;
                }
                else
                {
                    m_LastValue = 0L;
                }
                return m_LastValue;
            }
        }
    }
}
