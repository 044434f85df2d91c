/*
 * Positional record holding a CPU name, compared by value.
 */
namespace Elrinex.Desktop.Common.Models.Feedback;

public record CpuInfo(string Name);
