/*
 * Turns tracked telemetry into automatic feedback uploads for selected payload types, throttled by
 * a timestamp kept in the common settings. TrackEvent and TrackException both pass only the
 * payload to TrackAndReport. That method checks the auto-feedback setting, the type list and the
 * blocker window, then creates and submits feedback on a background task. The telemetry service is
 * supplied later through SetTelemetryService and may be absent, in which case the success event is
 * simply not logged.
 */
using Microsoft.ApplicationInsights.DataContracts;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl;

public class TelemetryFeedbackService : ITelemetryFeedbackService
{
    private readonly ILogger _logger;
    private readonly ICommonSettings _commonSettings;
    private readonly IFeedbackService _feedbackService;
    private readonly IUserContextService _context;
    private ITelemetryService _telemetryService;

    // List of all types we automatically upload crashreports for
    private readonly Type[] _types = [];

    public TelemetryFeedbackService(ILogger logger, ICommonSettings commonSettings, 
        IFeedbackService feedbackService, IUserContextService context)
    {
        _logger = logger;
        _commonSettings = commonSettings;
        _feedbackService = feedbackService;
        _context = context;
    }

    public void SetTelemetryService(ITelemetryService telemetryService)
    {
        _telemetryService = telemetryService;
    }

    public void SetUploadBlocker()
    {
        _commonSettings.TelemetryFeedbackLastSubmitTimeUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears the timestamp only when the window has passed; a null timestamp stays null.
    /// </summary>
    public void TryResetUploadBlocker()
    {
        if (IsUploadBlockerTimeExpired())
        {
            _commonSettings.TelemetryFeedbackLastSubmitTimeUtc = null;
        }
    }

    public void TrackEvent<T>(T payload, EventTelemetry evt)
    {
       TrackAndReport(payload);
    }

    public void TrackException<T>(T payload, ExceptionTelemetry evt)
    {
        TrackAndReport(payload);
    }

    /// <summary>
    /// No timestamp means not blocked. Otherwise the window passes only when the elapsed time is
    /// strictly greater than the configured minutes. With 60 minutes, a submit 30 minutes ago
    /// blocks and one 61 minutes ago does not; exactly 60 still blocks.
    /// </summary>
    private bool IsUploadBlockerTimeExpired()
    {
        if (_commonSettings.TelemetryFeedbackLastSubmitTimeUtc != null)
        {
            // Calculate the time difference between now and the last submit time
            var timeDifference = DateTime.UtcNow - _commonSettings.TelemetryFeedbackLastSubmitTimeUtc;

            // Check if the time difference exceeds the time block delta
            var timeBlockDelta = TimeSpan.FromMinutes(_commonSettings.TelemetryFeedbackBlockDeltaMinutes);
            if (timeDifference is { } diff && diff > timeBlockDelta)
            {
                return true;
            }

            return false;
        }
        return true;
    }

    private void TrackAndReport<T>(T payload)
    {
        if (_commonSettings.EnableAutoFeedback && _types.Contains(typeof(T)))
        {
            if (!IsUploadBlockerTimeExpired())
            {
                _logger.Information($"Attempt to upload autofeedback for {typeof(T).Name} but UploadBlock is in place so skipping.");
                return;
            }

            // Prevent any respawning of this upload for some time
            Task.Run(async () =>
            {
                // The task is not awaited, so the caller returns at once. Exceptions, including a
                // null feedback result, are caught here and only logged.
                try
                {
                    // The blocker is set before the feedback is built, so a failed upload also
                    // blocks retries for the full window.
                    SetUploadBlocker();
                    // First create the feedback
                    var feedbackDetail = await _feedbackService.CreateFeedbackAsync(typeof(T).Name, 2) ?? throw new Models.Feedback.FeedbackPreparationFailedException("null feedback");
                    // Submit the report
                    var result = await _feedbackService.SubmitFeedbackAsync(_context.Context.Agent!.WorkspaceId,
                        new Models.Feedback.FeedbackRequest
                        {
                            LoginId = _context.Context.Agent!.LoginId,
                            FeedbackDetail = feedbackDetail
                        });

                    // Track the result
                    if (result != null && result.IsSuccess)
                    {
                        // Logged only after a successful submit; a null or unsuccessful result is
                        // dropped without a log entry.
                        _telemetryService?.LogEvent(new FeedbackEvent(2,
                            feedbackDetail.AttachmentName, feedbackDetail.Description, true));
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"TelemetryFeedbackService failed to report issue: {ex.Message}");
                }
            });
        }        
    }
}
