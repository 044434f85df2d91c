/*
 * Samples system and process CPU, memory and the converter engine's dropped-frame counts every two
 * seconds on a thread-pool timer, keeping up to an hour of samples per metric in rolling lists.
 * GetPerformanceInfo turns those lists into nearest-rank percentiles and frame-drop totals, which
 * are used both by the help page (sent over the messenger) and by a twenty-minute check that logs
 * and sends telemetry when frames were dropped. All sampling, reading, reinitializing and disposal
 * run under one lock, so the timer callback never overlaps a reader. Counters are created when
 * IsEnabled turns on and rebuilt on later ticks whenever a read fails, until the retry limit is
 * passed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl;

public sealed class PerformanceCounterService : IPerformanceCounterService, IDisposable
{
    private const int Period = 2 * 1000; // 2000 milliseconds (1800 samples == 1 hour)
    private const int QueueLength = 60 * 60 * 1000 / Period; // enough to track an hour
    private const int LoggingWindowSize = 20 * 60 * 1000 / Period; // 20 minutes * 60 seconds per minute * 1000 ms/sec / Period, currently results in 600 (600 * 2000 ms) 20 minutes
    /// <summary>
    /// Once _performanceCounterErrCount goes above this, InitializePerformanceCounters returns at
    /// once; the count is never reset in this class, so after 11 failed ticks the counters stay as
    /// they are for the life of the service.
    /// </summary>
    private const int MaxPerformanceCounterErrCount = 10;
    private readonly ILogger _logger;
    private readonly ITelemetryService _telemetryService;
    private readonly IConverterEngine _converterEngine;
    private readonly IMessenger _messenger;
    private readonly IMachineInfoService _machineInfoService;
    private readonly ICommonSettings _commonSettings;
    private readonly Timer _timer;
    /// <summary>
    /// Cleared by any failed check or exception; each tick that finds it false counts one error and
    /// tries to rebuild the counters.
    /// </summary>
    private bool _performanceCounterValid;
    private int _performanceCounterErrCount;
    private bool _isEnabled;
    private bool _isHelpPageVisible;
    /// <summary>
    /// Counts timer ticks since the last frame-drop check; the check runs once it reaches
    /// LoggingWindowSize (600 ticks, about 20 minutes).
    /// </summary>
    private int _currentLoggingWindow;
    /// <summary>
    /// Ticks since the last UI message; it keeps rising while the help page is hidden, so the first
    /// tick after the page opens sends at once.
    /// </summary>
    private int _uiMessageIndex;
    private PerformanceCounter? _cpuSystem;
    private PerformanceCounter? _cpuProcess;
    private PerformanceCounter? _ramProcess;
    private PerformanceCounter? _availableRamSystem;
    private Process? _process;
    private bool _isDisposed;
    /// <summary>
    /// Guards every queue and counter field; Monitor locks are reentrant, so the nested locks in
    /// GetPercentile and GetPerformanceInfo inside the timer callback do not deadlock.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// Each list is a rolling window of at most QueueLength (1800) samples; every tick appends one
    /// value to each, so the lists stay the same length except the two frame-drop lists, which are
    /// cleared after a reported drop.
    /// </summary>
    private readonly List<double> _cpuSystemQueue = new(QueueLength);
    private readonly List<double> _cpuProcessQueue = new(QueueLength);
    private readonly List<double> _ramProcessQueue = new(QueueLength);
    private readonly List<double> _frameDropCounts = new(QueueLength);
    private readonly List<double> _frameDropCountsIncomingFlow = new(QueueLength);
    private readonly List<double> _ramSystemQueue = new(QueueLength);

    public PerformanceCounterService(
        ILogger logger,
        ITelemetryService telemetryService,
        IConverterEngine converterEngine,
        IMessenger messenger,
        IMachineInfoService machineInfoService,
        ICommonSettings commonSettings)
    {
        _logger = logger;
        _telemetryService = telemetryService;
        _converterEngine = converterEngine;
        _messenger = messenger;

        // The timer is created stopped (infinite due time) and only starts when IsEnabled is set
        // to true.
        _timer = new Timer(TimerCallback, null, Timeout.Infinite, Period);
        _machineInfoService = machineInfoService;
        _commonSettings = commonSettings;
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (value)
            {
                // Enabling rebuilds the counters and resets the window every time, even if the
                // service was already enabled; the due time of 0 takes the first sample
                // immediately.
                Initialize();
                _timer.Change(0, Period);
            }
            else
            {
                _timer.Change(Timeout.Infinite, Period);
            }

            _isEnabled = value;
        }
    }

    public bool IsHelpPageVisible
    {
        get => _isHelpPageVisible;
        set => _isHelpPageVisible = value;
    }

    public SystemPerformanceInfo GetPerformanceInfo()
    {
        lock (_lock)
        {
            // Duration comes from the sample count, not the clock: for example 900 samples × 2000
            // ms = 1,800,000 ms, reported as 30 minutes.
            var duration = TimeSpan.FromMilliseconds(Period * _cpuSystemQueue.Count);

            return new SystemPerformanceInfo(
                Convert.ToInt32(duration.TotalMinutes),
                Convert.ToInt32(_frameDropCounts.Sum()),
                Convert.ToInt32(_frameDropCountsIncomingFlow.Sum()),
                GetPercentile(_cpuSystemQueue, 10),
                GetPercentile(_cpuSystemQueue, 50),
                GetPercentile(_cpuSystemQueue, 90),
                GetPercentile(_cpuSystemQueue, 99),
                GetPercentile(_cpuProcessQueue, 10),
                GetPercentile(_cpuProcessQueue, 50),
                GetPercentile(_cpuProcessQueue, 90),
                GetPercentile(_cpuProcessQueue, 99),
                Convert.ToInt32(_ramProcessQueue.Count <= 0 ? 0 : _ramProcessQueue[^1]),
                _cpuSystem != null,
                _cpuProcess != null,
                _ramProcess != null,
                _availableRamSystem != null
            );
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Keeps the list at QueueLength by dropping the oldest entry; RemoveAt(0) shifts the remaining
    /// 1800 items on each call once the list is full.
    /// </summary>
    private static void EnqueueVal(List<double> queue, double val)
    {
        queue.Add(val);
        if (queue.Count > QueueLength)
        {
            queue.RemoveAt(0);
        }
    }

    /// <summary>
    /// Nearest-rank percentile over a sorted copy, so the lists keep their time order.
    /// </summary>
    private int GetPercentile(List<double> queue, int percentile)
    {
        lock (_lock)
        {
            var sorted = queue.OrderBy(v => v).ToList();
            // For five values [10,20,30,40,50] and P90, 0.9 × 5 = 4.5 rounds up to rank 5, giving
            // 50; P10 gives rank 1, giving 10.
            var rank = Convert.ToInt32(Math.Ceiling(Convert.ToDouble(percentile) / 100 * sorted.Count));
            // An empty list gives rank 0, which fails this check, so the method returns 0.
            if (rank - 1 >= 0 && rank - 1 < sorted.Count)
            {
                return Convert.ToInt32(sorted[rank - 1]);
            }
        }

        return 0;
    }

    private void InitializePerformanceCounters()
    {
        try
        {
            // Past the retry limit the old counters and process handle are left untouched and
            // _performanceCounterValid stays false.
            if (_performanceCounterErrCount > MaxPerformanceCounterErrCount)
            {
                return;
            }

            // Dispose existing counters before reinitializing
            _cpuSystem?.Dispose();
            _cpuProcess?.Dispose();
            _ramProcess?.Dispose();
            _process?.Dispose();
            _availableRamSystem?.Dispose();

            _cpuSystem = null;
            _cpuProcess = null;
            _ramProcess = null;
            _process = null;
            _availableRamSystem = null;

            // The process handle is read again on each tick for its private memory, so it is kept
            // alongside the counters and disposed with them.
            _process = Process.GetCurrentProcess();

            var instanceName = string.Empty;
            var performanceCounterCategory = new PerformanceCounterCategory("Process");
            // Process counter instances are named after the executable, with a suffix when several
            // processes share a name, so each candidate's "ID Process" value is compared with this
            // process's id. If none matches, instanceName stays empty, and
            // IsPerformanceCounterValid skips the instance check for an empty name.
            foreach (var instance in performanceCounterCategory.GetInstanceNames())
            {
                if (instance.StartsWith(_process.ProcessName))
                {
                    using var processId = new PerformanceCounter("Process", "ID Process", instance, true);
                    if (_process.Id == (int)processId.RawValue)
                    {
                        instanceName = instance;
                        break;
                    }
                }
            }

            // The "_Total" instance of % Processor Utility can report more than 100 on boosted
            // CPUs, which is why TimerCallback caps it.
            _cpuSystem = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total");
            _cpuProcess = new PerformanceCounter("Process", "% Processor Time", instanceName, true);
            _ramProcess = new PerformanceCounter("Process", "Private Bytes", instanceName, true);
            _availableRamSystem = new PerformanceCounter("Memory", "Available MBytes");

            // Set only when every counter was created; any exception on the way leaves some fields
            // null and marks the set invalid.
            _performanceCounterValid = true;
        }
        catch (Exception e)
        {
            _performanceCounterValid = false;
            _logger.Error($"Performance Counter Service Initialize had an error from Windows config (not a elrinex bug): {e.Message}");
        }
    }

    /// <summary>
    /// A null counter, or a named instance that no longer exists (for example after the process
    /// instance list changes), clears _performanceCounterValid so the next tick rebuilds the set.
    /// </summary>
    private bool IsPerformanceCounterValid(PerformanceCounter? counter)
    {
        try
        {
            if (counter == null)
            {
                _performanceCounterValid = false;
                return false;
            }

            if (!string.IsNullOrEmpty(counter.InstanceName) &&
                !PerformanceCounterCategory.InstanceExists(counter.InstanceName, counter.CategoryName))
            {
                _performanceCounterValid = false;
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            _performanceCounterValid = false;
            _logger.Error($"IsPerformanceCounterValid Exception occurred: {e.Message}");
            return false;
        }
    }

    private void Initialize()
    {
        try
        {
            lock (_lock)
            {
                // Reset the dropped frames count
                _converterEngine.GetDroppedFramesCount(true);
                _currentLoggingWindow = 0;
                InitializePerformanceCounters();
            }
        }
        catch (Exception e)
        {
            _logger.Error($"Performance Counter Service Initialize had an error from Windows config (not a elrinex bug): {e.Message}");
        }
    }

    private void LogPercentile(string name, int percentile, double val) => _logger.Information($"PERF {name} P{percentile}: {val:0}");

    private void LogAllPercentilesIfFrameDropDetectedForLoggingWindow()
    {
        lock (_lock)
        {
            // Called once per tick from TimerCallback, so this counter measures ticks.
            _currentLoggingWindow++;
            if (_currentLoggingWindow < LoggingWindowSize)
            {
                return;
            }

            // Percentiles here span the whole rolling hour, while the frame-drop totals cover only
            // samples since the last reported drop or the last hour, whichever is shorter.
            var perf = GetPerformanceInfo();
            _currentLoggingWindow = 0;
            if (perf.TotalFrameDrops > 0 || perf.TotalFrameDropsIncomingFlow > 0)
            {
                _logger.Warning($"Sending FrameDropsDetectedEvent: {perf.TotalFrameDrops}");

                LogPercentile("SystemCPU", 10, perf.SystemCpuP10);
                LogPercentile("SystemCPU", 50, perf.SystemCpuP50);
                LogPercentile("SystemCPU", 90, perf.SystemCpuP90);
                LogPercentile("SystemCPU", 99, perf.SystemCpuP99);
                LogPercentile("ProcessCPU", 10, perf.ProcessCpuP10);
                LogPercentile("ProcessCPU", 50, perf.ProcessCpuP50);
                LogPercentile("ProcessCPU", 90, perf.ProcessCpuP90);
                LogPercentile("ProcessCPU", 99, perf.ProcessCpuP99);
                _logger.Information($"SystemCPU Counter Available: {perf.SystemCpuAvailable}");
                _logger.Information($"ProcessCPU Counter Available: {perf.ProcessCpuAvailable}");
                _logger.Information($"ProcessRAM Counter Available: {perf.ProcessMemoryAvailable}");
                _logger.Information($"AvailableSystemRAM Counter Available: {perf.SystemMemoryAvailable}");

                var eventTelemetry = new FrameDropsDetectedEvent(
                    perf.DurationMinutes,
                    perf.TotalFrameDrops,
                    perf.TotalFrameDropsIncomingFlow,
                    perf.SystemCpuP10,
                    perf.SystemCpuP50,
                    perf.SystemCpuP90,
                    perf.SystemCpuP99,
                    perf.ProcessCpuP10,
                    perf.ProcessCpuP50,
                    perf.ProcessCpuP90,
                    perf.ProcessCpuP99,
                    perf.ProcessMemoryMB,
                    perf.SystemCpuAvailable,
                    perf.ProcessCpuAvailable,
                    perf.ProcessMemoryAvailable,
                    perf.SystemMemoryAvailable);

                _telemetryService.LogEvent(eventTelemetry);
                // Only the frame-drop lists are cleared, so the same drops are not reported again
                // in the next window; if there were no drops, nothing is cleared and the window
                // counter just restarts.
                _frameDropCounts.Clear();
                _frameDropCountsIncomingFlow.Clear();
            }
        }
    }

    private void TimerCallback(object? state)
    {
        try
        {
            lock (_lock)
            {
                _uiMessageIndex++;

                double currentProcessCpuPercentage = 0;
                double currentProcessRamMb = 0;
                double currentSystemCpuPercentage = 0;
                double currentSystemRamUsage = 0;

                // Each tick with invalid counters counts one error before retrying, which is what
                // eventually stops the retries.
                if (!_performanceCounterValid)
                {
                    _performanceCounterErrCount++;
                    InitializePerformanceCounters();
                }

                if (IsPerformanceCounterValid(_cpuProcess))
                {
                    // The process counter sums time across all cores, so it is divided by the core
                    // count: on 8 cores a raw 200 becomes 25%. As with other rate counters, the
                    // first NextValue after creation returns 0.
                    currentProcessCpuPercentage = Math.Min(100, Math.Round(_cpuProcess!.NextValue() / Environment.ProcessorCount, 2));
                }

                if (IsPerformanceCounterValid(_cpuSystem))
                {
                    currentSystemCpuPercentage = Math.Min(100, Math.Round(_cpuSystem!.NextValue(), 2));
                }

                if (IsPerformanceCounterValid(_availableRamSystem))
                {
                    // With a total of 16384 and 4096 available, (16384 − 4096) / 16384 × 100 = 75%
                    // of memory in use.
                    var sysRam = Convert.ToDouble(_machineInfoService.GetTotalMemory()) / 1024;
                    var nextSysValue = _availableRamSystem!.NextValue();
                    var physicalMemoryWithFreeUsage = (sysRam - nextSysValue) / sysRam * 100;
                    currentSystemRamUsage = Math.Min(100, Math.Round(physicalMemoryWithFreeUsage, 2));
                }

                if (_process is not null)
                {
                    // Refresh is needed because Process caches its values; without it the same
                    // memory size would be read every tick.
                    _process.Refresh();
                    currentProcessRamMb = Math.Round(_process.PrivateMemorySize64 / 1024.0 / 1024, 2);
                }
                else
                {
                    _performanceCounterValid = false;
                }

                // Zeros are recorded when a counter is unavailable, so these ticks still count
                // toward the duration and pull the percentiles down.
                EnqueueVal(_cpuSystemQueue, currentSystemCpuPercentage);
                EnqueueVal(_cpuProcessQueue, currentProcessCpuPercentage);
                EnqueueVal(_ramProcessQueue, currentProcessRamMb);
                EnqueueVal(_ramSystemQueue, currentSystemRamUsage);
                EnqueueVal(_frameDropCounts, Convert.ToDouble(_converterEngine.GetDroppedFramesCount(true)));
                EnqueueVal(_frameDropCountsIncomingFlow, Convert.ToDouble(_converterEngine.GetDroppedFramesCountIncomingFlow(true)));

                // With two-second ticks, sending every third tick gives the help page an update
                // about every six seconds.
                if (_isHelpPageVisible && _uiMessageIndex >= 3) //6 sec cpu / mem update
                {
                    _messenger.Send(new PerformanceCounterMessage(
                        GetPerformanceInfo(),
                        Convert.ToInt32(currentSystemCpuPercentage),
                        Convert.ToInt32(currentProcessCpuPercentage),
                        Convert.ToInt32(currentSystemRamUsage)));

                    _uiMessageIndex = 0;
                }

                LogAllPercentilesIfFrameDropDetectedForLoggingWindow();
            }
        }
        catch (Exception e)
        {
            // Any failure marks the counters invalid, so the next tick counts an error and
            // rebuilds them.
            _performanceCounterValid = false;
            _logger.Information($"Performance Counter Service TimerCallback had an error: {e.Message}");
        }
    }

    /// <summary>
    /// Runs under the lock, so disposal waits for a tick already in progress before releasing the
    /// counters; the _isDisposed flag makes a second call do nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
        lock (_lock)
        {
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                _timer.Dispose();

                _cpuSystem?.Dispose();
                _cpuProcess?.Dispose();
                _ramProcess?.Dispose();
                _process?.Dispose();
                _availableRamSystem?.Dispose();

                _cpuSystem = null;
                _cpuProcess = null;
                _ramProcess = null;
                _process = null;
                _availableRamSystem = null;
            }

            _isDisposed = true;
        }
    }
}
