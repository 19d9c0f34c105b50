/*
 * Holds a chosen tier, its reason, and a benchmark score where NaN means none.
 */
namespace QualityTiers
{
    public struct TierDecision
    {
        public Tier tier;
        public string reason;
        public float benchmarkScore;
        public bool HasBenchmarkScore => !float.IsNaN(benchmarkScore);
    }
}
