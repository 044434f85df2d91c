/*
 * Contract that takes a telemetry service and forwards Application Insights event and exception
 * telemetry with a generic payload; TryResetUploadBlocker attempts to reset an upload blocker.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Elrinex.Desktop.Common.Services
{
    public interface ITelemetryFeedbackService
    {
        void SetTelemetryService(ITelemetryService telemetryService);
        void TryResetUploadBlocker();
        void TrackEvent<T>(T payload, EventTelemetry evt);
        void TrackException<T>(T payload, ExceptionTelemetry evt);
    }
}
