/*
 * Implements ITelemetryFeedbackService with empty bodies: the telemetry service passed in is not
 * kept, tracked events and exceptions are discarded, and resetting the upload blocker has no
 * effect.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.ApplicationInsights.DataContracts;

namespace Elrinex.Desktop.Common.Services.Impl
{
    [SuppressMessage("ReSharper", "ParameterOnlyUsedForPreconditionCheck.Global")]
    public class NullTelemetryFeedbackService : ITelemetryFeedbackService
    {
        public void SetTelemetryService(ITelemetryService telemetryService)
        {
        }

        public void TrackEvent<T>(T payload, EventTelemetry evt)
        {
        }

        public void TrackException<T>(T payload, ExceptionTelemetry evt)
        {
        }

        public void TryResetUploadBlocker()
        {
        }
    }
}
