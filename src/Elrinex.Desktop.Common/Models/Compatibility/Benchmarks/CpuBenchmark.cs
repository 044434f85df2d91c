/*
 * Wraps the compatible CPU criteria. The JSON constructor starts with a new CompatibleCpu, while
 * the other constructor stores the instance given, even null.
 */
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Compatibility.Benchmarks
{
    public class CpuBenchmark
    {
        [JsonConstructor]
        public CpuBenchmark()
        {
            Compatible = new CompatibleCpu();
        }

        public CpuBenchmark(CompatibleCpu compatible)
        {
            Compatible = compatible;
        }

        public CompatibleCpu Compatible { set; get; }
    }
}
