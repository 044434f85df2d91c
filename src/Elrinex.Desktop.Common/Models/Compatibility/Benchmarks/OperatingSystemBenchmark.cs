/*
 * OS version benchmark that defaults to platform Windows, version 10.0, build 17763 until set.
 */
namespace Elrinex.Desktop.Common.Models.Compatibility.Benchmarks
{
    public class OperatingSystemBenchmark
    {
        public string Platform { get; set; } = "Windows";
        public int MajorVersion { get; set; } = 10;
        public int MinorVersion { get; set; } = 0;
        public int BuildVersion { get; set; } = 17763;
    }
}
