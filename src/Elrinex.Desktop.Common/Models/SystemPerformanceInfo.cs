namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// Summary of the performance samples collected over a period: frame drops, CPU percentiles and process memory.
/// </summary>
public sealed record SystemPerformanceInfo(
    int DurationMinutes,
    int TotalFrameDrops,
    int TotalFrameDropsIncomingFlow,
    int SystemCpuP10,
    int SystemCpuP50,
    int SystemCpuP90,
    int SystemCpuP99,
    int ProcessCpuP10,
    int ProcessCpuP50,
    int ProcessCpuP90,
    int ProcessCpuP99,
    int ProcessMemoryMB,
    bool SystemCpuAvailable,
    bool ProcessCpuAvailable,
    bool ProcessMemoryAvailable,
    bool SystemMemoryAvailable);
