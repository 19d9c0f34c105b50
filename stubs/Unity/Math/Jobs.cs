// Stand-in for Unity.Jobs, Unity.Burst and Unity.Scripting.LifecycleManagement (job system, Burst, statics cleanup): jobs run synchronously when scheduled; the attributes are markers.
using System;

namespace Unity.Jobs
{
    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public struct JobHandle
    {
        // Every scheduled job has already run, so there is nothing to wait for.
        public void Complete()
        {
        }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelFor
        {
            dependsOn.Complete();
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }
            return default;
        }
    }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
        public BurstCompileAttribute()
        {
        }
    }
}

namespace Unity.Scripting.LifecycleManagement
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class NoAutoStaticsCleanupAttribute : Attribute
    {
        public NoAutoStaticsCleanupAttribute()
        {
        }
    }
}
