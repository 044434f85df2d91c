namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Event to capture frame drops and resource utilization metrics during CallCenter service sessions.
/// This event tracks the cumulative frame drops detected during an active call session.
/// </summary>
/// <param name="DurationMinutes">The total duration in minutes of the call session being tracked.</param>
/// <param name="TotalFrameDrops">The cumulative count of frames dropped from outgoing flow during the measured period.</param>
/// <param name="TotalFrameDropsIncomingFlow">The cumulative count of frames dropped from incoming flow during the measured period.</param>
/// <param name="SystemCpuP10">10th percentile system-wide CPU usage percentage during the call session.</param>
/// <param name="SystemCpuP50">50th percentile (median) system-wide CPU usage percentage during the call session.</param>
/// <param name="SystemCpuP90">90th percentile system-wide CPU usage percentage during the call session.</param>
/// <param name="SystemCpuP99">99th percentile system-wide CPU usage percentage during the call session.</param>
/// <param name="ProcessCpuP10">10th percentile CallCenter service process CPU usage percentage during the call session.</param>
/// <param name="ProcessCpuP50">50th percentile (median) CallCenter service process CPU usage percentage during the call session.</param>
/// <param name="ProcessCpuP90">90th percentile CallCenter service process CPU usage percentage during the call session.</param>
/// <param name="ProcessCpuP99">99th percentile CallCenter service process CPU usage percentage during the call session.</param>
/// <param name="ProcessMemoryMB">Average memory usage in MB by the Elrinex.Desktop.CallCenter.exe process during the call session.</param>
/// <param name="SystemCpuAvailable">Indicates whether system CPU metrics were successfully collected.</param>
/// <param name="ProcessCpuAvailable">Indicates whether process CPU metrics were successfully collected.</param>
/// <param name="ProcessMemoryAvailable">Indicates whether process memory metrics were successfully collected.</param>
/// <param name="SystemMemoryAvailable">Indicates whether system memory metrics were successfully collected.</param>
public record FrameDropsDetectedEvent(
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
