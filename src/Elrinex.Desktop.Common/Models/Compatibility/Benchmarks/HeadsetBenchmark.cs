/*
 * Lists headset names rated compatible and those that are critically incompatible. The JSON
 * constructor keeps the empty default lists, while the other constructor stores the given lists
 * themselves, which can replace them with null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Compatibility.Benchmarks
{
    public class HeadsetBenchmark
    {
        [JsonConstructor]
        public HeadsetBenchmark()
        {
            
        }

        public HeadsetBenchmark(IList<string> compatibleHeadsets, IList<string> criticallyIncompatibleHeadsets)
        {
            CompatibleHeadsets = compatibleHeadsets;
            CriticallyIncompatibleHeadsets = criticallyIncompatibleHeadsets;
        }

        public IList<string> CompatibleHeadsets { get; set; } = new List<string>();
        public IList<string> CriticallyIncompatibleHeadsets { get; set; } = new List<string>();
    }
}
