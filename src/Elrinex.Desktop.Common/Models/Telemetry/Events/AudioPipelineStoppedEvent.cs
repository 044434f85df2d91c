namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Logged when the audio pipeline is stopped, capturing pipeline-level diagnostics.
/// </summary>
/// <param name="DurationMinutes">How long the pipeline ran in minutes.</param>
/// <param name="TotalFrameDrops">Total audio frames dropped across WASAPI, Custom Layer, and SignalR callbacks.</param>
/// <param name="TotalFrameDropsIncomingFlow">The part of TotalFrameDrops where NAudio's drop handler fires (WASAPI + Custom Layer).</param>
/// <param name="SystemCpuP10">10th percentile of system-wide CPU usage (%).</param>
/// <param name="SystemCpuP50">50th percentile (median) of system-wide CPU usage (%).</param>
/// <param name="SystemCpuP90">90th percentile of system-wide CPU usage (%).</param>
/// <param name="SystemCpuP99">99th percentile of system-wide CPU usage (%).</param>
/// <param name="ProcessCpuP10">10th percentile of process CPU usage (%).</param>
/// <param name="ProcessCpuP50">50th percentile (median) of process CPU usage (%).</param>
/// <param name="ProcessCpuP90">90th percentile of process CPU usage (%).</param>
/// <param name="ProcessCpuP99">99th percentile of process CPU usage (%).</param>
/// <param name="ProcessMemoryMB">Average process memory usage in MB.</param>
/// <param name="SystemCpuAvailable">Whether the system-wide CPU monitor was available.</param>
/// <param name="ProcessCpuAvailable">Whether the process CPU monitor was available.</param>
/// <param name="ProcessMemoryAvailable">Whether the process memory monitor was available.</param>
public sealed record AudioPipelineStoppedEvent(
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
    bool ProcessMemoryAvailable);
