/*
 * Lists dialer names rated compatible and those that are non-critically incompatible. The JSON
 * constructor keeps the empty default lists, while the other constructor stores the given lists
 * themselves, null included.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Compatibility.Benchmarks
{
    public class ApplicationBenchmark
    {
        [JsonConstructor]
        public ApplicationBenchmark() { }

        public ApplicationBenchmark(IList<string> compatibleDailers, IList<string> nonCriticallyIncompatibleDialers)
        {
            CompatibleDailers = compatibleDailers;
            NonCriticallyIncompatibleDialers = nonCriticallyIncompatibleDialers;
        }

        public IList<string> CompatibleDailers { get; set; } = new List<string>();
        public IList<string> NonCriticallyIncompatibleDialers { get; set; } = new List<string>();
    }
}
