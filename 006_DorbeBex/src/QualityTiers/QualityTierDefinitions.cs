/*
 * Enum sets for quality tier rules: the two tiers, platforms, the device fields a rule reads, and
 * rule outcomes.
 */
using UnityEngine;

namespace QualityTiers
{
    public enum Tier
    {
        /// <summary>
        /// Explicit values fix Low at 0 and High at 1, so Low is the default.
        /// </summary>
        Low = 0,
        High = 1
    }

    public enum TierPlatform
    {
        Android,
        iOS,
        Windows,
        macOS,
        Linux
    }

    public enum RuleField
    {
        GpuName,
        DeviceModel,
        ProcessorType
    }

    public enum RuleOutcome
    {
        High,
        Low,
        Benchmark
    }
}
