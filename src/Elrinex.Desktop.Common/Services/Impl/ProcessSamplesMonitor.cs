/*
 * Checks on a 20-second timer that the converter engine's process-samples routine keeps running
 * while the pipeline is up, raising ProcessSamplesMissing and logging a warning for any interval
 * with zero runs. Each check reads and resets the engine's count, skips zero counts during the
 * first two passes, and every ProcessSamplesNumPassesBeforeLog passes logs the accumulated total
 * and starts counting again.
 */
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models.Audio;
using System;
using CommunityToolkit.Mvvm.Messaging;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl;

public class ProcessSamplesMonitor : IProcessSamplesMonitor, IDisposable
{
    private readonly ILogger _logger;
    private readonly IConverterEngine _converterEngine;
    private readonly IMessenger _messenger;
    public const int ProcessSamplesTimerSpanSeconds = 20; // Note if you modify this value you must adjust ProcessSamplesNumPassesBeforeLog because it depends on this value.

    public TimeSpan ProcessSamplesCountTimerSpan { get; } = TimeSpan.FromSeconds(ProcessSamplesTimerSpanSeconds);
    /// <summary>
    /// 30 passes × 20 seconds means the running total is logged about every 600 seconds.
    /// </summary>
    public int ProcessSamplesNumPassesBeforeLog { get; set; } = 30; // Must be adjusted if ProcessSamplesCountTimerSpan is modified.
    private readonly DispatchTimer _processSamplesCountTimer;
    private bool _disposedValue;

    public ProcessSamplesMonitor(ILogger logger, IMessenger messenger, IConverterEngine converterEngine)
    {
        _logger = logger;
        _converterEngine = converterEngine;
        _messenger = messenger;
        _processSamplesCountTimer = new DispatchTimer(ProcessSamplesCountTimerSpan, (s, e) => TimerTick(s, e), false);
    }

    public event EventHandler<ProcessSamplesMissingEventArgs>? ProcessSamplesMissing;

    public void Start() => _processSamplesCountTimer.Start();
    public void Stop() => _processSamplesCountTimer.Stop();
    public int ProcessSamplesPassesCount { get; set; }
    public uint ProcessSamplesRunningCount { get; set; }
    public bool ProcessSamplesReadyForPackets { get; set; }

    public void CheckProcessSamples()
    {
        try
        {
            // Passes while the pipeline is stopped are not counted at all.
            if (!_converterEngine.IsPipelineRunning())
            {
                return;
            }

            ProcessSamplesPassesCount++;

            var currentProcessSamplesCount = _converterEngine.GetAndResetLatestProcessSamplesCount();

            // only send process samples after send working 3 times in a row
            if (!ProcessSamplesReadyForPackets && currentProcessSamplesCount == 0 && ProcessSamplesPassesCount <= 2)
            {
                return;
            }

            // Never cleared in this class, so after the pass count resets the warm-up does not
            // apply again.
            ProcessSamplesReadyForPackets = true;

            if (currentProcessSamplesCount == 0)
            {
                _logger.Warning($"Process Samples Timer had 0 runs in {ProcessSamplesCountTimerSpan} seconds while the pipeline was running.");
                ProcessSamplesMissing?.Invoke(this, new ProcessSamplesMissingEventArgs(ProcessSamplesCountTimerSpan));
            }

            // Unsigned and summed over up to 30 passes before being reset.
            ProcessSamplesRunningCount += currentProcessSamplesCount;

            if (ProcessSamplesPassesCount >= ProcessSamplesNumPassesBeforeLog)
            {
                _logger.Information($"ProcessSamplesCountTimerTick count: {ProcessSamplesRunningCount} runs in {(ProcessSamplesNumPassesBeforeLog * ProcessSamplesTimerSpanSeconds)} seconds");
                ProcessSamplesPassesCount = 0;
                ProcessSamplesRunningCount = 0;
            }
        }
        catch
        {
            // ignored
        }
    }
    private void TimerTick(object? state, EventArgs e) => CheckProcessSamples();

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                _processSamplesCountTimer.Dispose();
            }

            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
