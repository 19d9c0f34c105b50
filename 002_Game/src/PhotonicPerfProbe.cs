/*
 * Sums main-thread frame time, GC bytes and GC allocation counts from three profiler recorders
 * over a window of frames, then stops until ResetStats runs. OnEnable starts the recorders and
 * clears the sums, OnDisable disposes them, and the averages and Summary can read the sums at any
 * time.
 */
using Unity.Profiling;
using UnityEngine;

namespace Game
{
    /// <summary>
    /// Main-thread frame-time and GC-allocation probe for the photonic scene.
    /// Uses ProfilerRecorder to sample Main Thread (ns), GC Allocated In Frame (bytes) and the
    /// GC allocation count over a fixed window of frames.
    /// </summary>
    public class PhotonicPerfProbe : MonoBehaviour
    {
        /// <summary>
        /// Number of frames summed per window; Update stops adding once it is reached.
        /// </summary>
        [SerializeField, Range(30, 600)] int m_WindowFrames = 180;

        ProfilerRecorder m_MainThread;
        ProfilerRecorder m_GcAlloc;
        ProfilerRecorder m_GcAllocCount;

        double m_SumMainMs;
        double m_SumGcBytes;
        double m_SumGcCount;
        long m_MaxGcBytes;
        int m_Frames;

        /// <summary>
        /// Averages report 0 before any frame is sampled instead of dividing by zero.
        /// </summary>
        public double AverageMainThreadMs => m_Frames > 0 ? m_SumMainMs / m_Frames : 0d;
        public double AverageGcBytesPerFrame => m_Frames > 0 ? m_SumGcBytes / m_Frames : 0d;
        public double AverageGcAllocsPerFrame => m_Frames > 0 ? m_SumGcCount / m_Frames : 0d;
        public long MaxGcBytesInAFrame => m_MaxGcBytes;
        public int SampledFrames => m_Frames;

        public string Summary =>
            $"frames={m_Frames} mainThread={AverageMainThreadMs:F2}ms gc={AverageGcBytesPerFrame:F0}B/frame " +
            $"({AverageGcAllocsPerFrame:F1} allocs/frame, max {m_MaxGcBytes}B)";

        void OnEnable()
        {
            // Each recorder keeps 15 samples; Update reads only the most recent one.
            m_MainThread = ProfilerRecorder.StartNew(ProfilerCategory.Internal, "Main Thread", 15);
            m_GcAlloc = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 15);
            m_GcAllocCount = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocation In Frame Count", 15);
            // Re-enabling the probe also starts a new window.
            ResetStats();
        }

        void OnDisable()
        {
            m_MainThread.Dispose();
            m_GcAlloc.Dispose();
            m_GcAllocCount.Dispose();
        }

        public void ResetStats()
        {
            m_SumMainMs = 0d;
            m_SumGcBytes = 0d;
            m_SumGcCount = 0d;
            m_MaxGcBytes = 0;
            m_Frames = 0;
        }

        void Update()
        {
            // Once the window is full, the sums stay frozen until ResetStats.
            if (m_Frames >= m_WindowFrames)
            {
                return;
            }

            // LastValue is the value of the previous completed frame.
            if (m_MainThread.Valid)
            {
                // Converts nanoseconds to milliseconds: 16,600,000 ns adds 16.6 ms.
                m_SumMainMs += m_MainThread.LastValue * 1e-6;
            }

            if (m_GcAlloc.Valid)
            {
                long bytes = m_GcAlloc.LastValue;
                m_SumGcBytes += bytes;
                if (bytes > m_MaxGcBytes)
                {
                    m_MaxGcBytes = bytes;
                }
            }

            if (m_GcAllocCount.Valid)
            {
                m_SumGcCount += m_GcAllocCount.LastValue;
            }

            m_Frames++;
        }
    }
}
