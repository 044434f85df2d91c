/*
 * Two memory thresholds in gigabytes. The JSON constructor leaves both at 0, and the other takes
 * the incompatible threshold first and the critical threshold second.
 */
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Compatibility.Benchmarks
{
    public class SystemMemoryBenchmark
    {
        [JsonConstructor]
        public SystemMemoryBenchmark() { }

        public SystemMemoryBenchmark(float incompatibleThreshold, float criticalThreshold)
        {
            IncompatibleThresholdInGb = incompatibleThreshold;
            CriticalIncompatibleThresholdInGb = criticalThreshold;
        }

        public float IncompatibleThresholdInGb { get; set; }

        public float CriticalIncompatibleThresholdInGb { get; set; }
    }
}
