/*
 * Compatibility criteria read from JSON: a Version plus optional benchmarks for the headset,
 * operating system, CPUs, system memory and applications, and a list of unsupported audio
 * processing app names. Each benchmark is nullable, so a section missing from the JSON stays null,
 * while Version starts as 0.0.
 */
using Elrinex.Desktop.Common.Models.Compatibility.Benchmarks;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Compatibility;

public class CompatibilityChecklist
{
    /// <summary>
    /// Marks the parameterless constructor for System.Text.Json, which then fills the settable
    /// properties after construction.
    /// </summary>
    [JsonConstructor]
    public CompatibilityChecklist()
    {
    }

    public Version Version { get; set; } = new Version();

    /// <summary>
    /// These names equal the C# names; the attributes pin them so a naming policy in the serializer
    /// options cannot rename them.
    /// </summary>
    [JsonPropertyName("HeadsetBenchmark")]
    public HeadsetBenchmark? HeadsetBenchmark { get; set; }

    [JsonPropertyName("OperatingSystemBenchmark")]
    public OperatingSystemBenchmark? OperatingSystemBenchmark { get; set; }

    [JsonPropertyName("CpuBenchmarks")]
    public IList<CpuBenchmark>? CpuBenchmarks { get; set; }

    [JsonPropertyName("SystemMemoryBenchmark")]
    public SystemMemoryBenchmark? SystemMemoryBenchmark { get; set; }

    [JsonPropertyName("ApplicationBenchmarks")]
    public ApplicationBenchmark? ApplicationBenchmarks { get; set; }

    [JsonPropertyName("UnsupportedAudioProcessingApps")]
    public IList<string>? UnsupportedAudioProcessingApps { get; set; }
}
