// Stand-in for UnityEngine.ParticleSystemJobs (Unity engine particle jobs): a batch job scheduled on a particle system
// runs at once, on the calling thread, over that system's live particles, and what it writes is kept.
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine.ParticleSystemJobs
{
    public interface IJobParticleSystemParallelForBatch
    {
        void Execute(ParticleSystemJobData jobData, int startIndex, int count);
    }

    public static class IJobParticleSystemParallelForBatchExtensions
    {
        public static JobHandle ScheduleBatch<T>(this T jobData, ParticleSystem ps, int innerLoopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParticleSystemParallelForBatch
        {
            dependsOn.Complete();
            if (ps == null)
            {
                return default;
            }
            int count = ps.particleCount;
            if (count == 0)
            {
                return default;
            }
            ParticleSystemJobData data = ParticleSystemJobData.Gather(ps);
            int batch = innerLoopBatchCount > 0 ? innerLoopBatchCount : count;
            for (int start = 0; start < count; start += batch)
            {
                jobData.Execute(data, start, System.Math.Min(batch, count - start));
            }
            data.Scatter(ps);
            data.Dispose();
            return default;
        }
    }

    public struct ParticleSystemNativeArray3
    {
        public NativeArray<float> x;
        public NativeArray<float> y;
        public NativeArray<float> z;

        internal static ParticleSystemNativeArray3 From(Vector3[] source, int count)
        {
            var result = new ParticleSystemNativeArray3
            {
                x = new NativeArray<float>(count, Allocator.Temp),
                y = new NativeArray<float>(count, Allocator.Temp),
                z = new NativeArray<float>(count, Allocator.Temp)
            };
            for (int i = 0; i < count; i++)
            {
                result.x[i] = source[i].x;
                result.y[i] = source[i].y;
                result.z[i] = source[i].z;
            }
            return result;
        }

        internal void CopyTo(Vector3[] target, int count)
        {
            for (int i = 0; i < count; i++)
            {
                target[i] = new Vector3(x[i], y[i], z[i]);
            }
        }

        internal void Dispose()
        {
            x.Dispose();
            y.Dispose();
            z.Dispose();
        }
    }

    public struct ParticleSystemNativeArray4
    {
        public NativeArray<float> x;
        public NativeArray<float> y;
        public NativeArray<float> z;
        public NativeArray<float> w;

        internal static ParticleSystemNativeArray4 From(Vector4[] source, int count)
        {
            var result = new ParticleSystemNativeArray4
            {
                x = new NativeArray<float>(count, Allocator.Temp),
                y = new NativeArray<float>(count, Allocator.Temp),
                z = new NativeArray<float>(count, Allocator.Temp),
                w = new NativeArray<float>(count, Allocator.Temp)
            };
            for (int i = 0; i < count; i++)
            {
                result.x[i] = source[i].x;
                result.y[i] = source[i].y;
                result.z[i] = source[i].z;
                result.w[i] = source[i].w;
            }
            return result;
        }

        internal void CopyTo(Vector4[] target, int count)
        {
            for (int i = 0; i < count; i++)
            {
                target[i] = new Vector4(x[i], y[i], z[i], w[i]);
            }
        }

        internal void Dispose()
        {
            x.Dispose();
            y.Dispose();
            z.Dispose();
            w.Dispose();
        }
    }

    public struct ParticleSystemJobData
    {
        int m_Count;
        ParticleSystemNativeArray3 m_Positions;
        ParticleSystemNativeArray3 m_Velocities;
        NativeArray<float> m_AliveTimePercent;
        NativeArray<float> m_InverseStartLifetimes;
        NativeArray<uint> m_RandomSeeds;
        ParticleSystemNativeArray4 m_CustomData1;

        public ParticleSystemNativeArray3 positions => m_Positions;

        public ParticleSystemNativeArray3 velocities => m_Velocities;

        /// <summary>Percent of each particle's life gone, 0 to 100.</summary>
        public NativeArray<float> aliveTimePercent => m_AliveTimePercent;

        public NativeArray<float> inverseStartLifetimes => m_InverseStartLifetimes;

        public NativeArray<uint> randomSeeds => m_RandomSeeds;

        public ParticleSystemNativeArray4 customData1 => m_CustomData1;

        /// <summary>Copies the system's live particles into fresh arrays for a job.</summary>
        internal static ParticleSystemJobData Gather(ParticleSystem ps)
        {
            int count = ps.particleCount;
            var data = new ParticleSystemJobData
            {
                m_Count = count,
                m_Positions = ParticleSystemNativeArray3.From(ps.m_Positions, count),
                m_Velocities = ParticleSystemNativeArray3.From(ps.m_Velocities, count),
                m_AliveTimePercent = new NativeArray<float>(count, Allocator.Temp),
                m_InverseStartLifetimes = new NativeArray<float>(count, Allocator.Temp),
                m_RandomSeeds = new NativeArray<uint>(count, Allocator.Temp),
                m_CustomData1 = ParticleSystemNativeArray4.From(ps.m_Custom1, count)
            };
            for (int i = 0; i < count; i++)
            {
                float lifetime = ps.m_Lifetimes[i];
                data.m_AliveTimePercent[i] = lifetime > 0f ? ps.m_Ages[i] / lifetime * 100f : 100f;
                data.m_InverseStartLifetimes[i] = lifetime > 0f ? 1f / lifetime : 0f;
                data.m_RandomSeeds[i] = ps.m_Seeds[i];
            }
            return data;
        }

        /// <summary>Writes what a job may change (positions, velocities, custom data) back into the system.</summary>
        internal void Scatter(ParticleSystem ps)
        {
            int count = System.Math.Min(m_Count, ps.particleCount);
            m_Positions.CopyTo(ps.m_Positions, count);
            m_Velocities.CopyTo(ps.m_Velocities, count);
            m_CustomData1.CopyTo(ps.m_Custom1, count);
        }

        internal void Dispose()
        {
            m_Positions.Dispose();
            m_Velocities.Dispose();
            m_AliveTimePercent.Dispose();
            m_InverseStartLifetimes.Dispose();
            m_RandomSeeds.Dispose();
            m_CustomData1.Dispose();
        }
    }
}
