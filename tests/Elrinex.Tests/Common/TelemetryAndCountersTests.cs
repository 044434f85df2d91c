/*
 * Tests that one session's telemetry actually leaves AppInsightsTelemetryService over HTTP. The
 * connection string points the ingestion endpoint at a LocalHttpServer, and the storage directory
 * at a fresh temp folder. The test starts a session, logs one event and one operation, and
 * flushes. It then polls the server's recorded bodies until both event type names appear.
 */
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;
using Serilog.Core;

namespace Elrinex.Tests.Common;

/// <summary>Telemetry sent through Application Insights to a local ingestion endpoint.</summary>
public class TelemetryAndCountersTests
{
    [Fact]
    public async Task Telemetry_of_a_session_reaches_the_ingestion_endpoint()
    {
        // The reply has the shape of an ingestion response that accepted the item, so the sender
        // sees a success.
        using var server = new LocalHttpServer((_, _) => (200, "{\"itemsReceived\":1,\"itemsAccepted\":1,\"errors\":[]}"));
        var storage = Directory.CreateTempSubdirectory();
        // Only these getters are answered; other members of the settings stub return their type's
        // default.
        var settings = Stub<ITelemetrySettings>.Of(new()
        {
            ["get_AppInsightsConnectionString"] = _ => $"InstrumentationKey={Guid.Empty};IngestionEndpoint={server.BaseUrl}",
            ["get_AppInsightsStorageDir"] = _ => storage.FullName,
            ["get_AppInsightsMaxTelemetryBufferCapacity"] = _ => AppInsightsConfig.AppInsightsMaxTelemetryBufferCapacity,
            ["get_AppInsightsMaxTransmissionBufferCapacity"] = _ => AppInsightsConfig.AppInsightsMaxTransmissionBufferCapacity,
            ["get_AppInsightsMaxTransmissionStorageCapacity"] = _ => AppInsightsConfig.AppInsightsMaxTransmissionStorageCapacity
        });
        var telemetry = new AppInsightsTelemetryService(settings, Logger.None, Stub<IMachineInfoService>.Create().Object,
            Stub<ITelemetryFeedbackService>.Create().Object, Stub<IUserContextService>.Create().Object, Stub<ICommonSettings>.Create().Object);

        telemetry.StartSession("session");
        telemetry.LogEvent(new AudioPipelineStartFailedEvent());
        telemetry.LogOperation(new AudioPipelineStopFailedEvent());
        await telemetry.FlushTelemetryAsync();

        string Sent() { lock (server.Requests) return string.Concat(server.Requests.Select(r => r.Body)); }
        // Polls at most 50 times, 100 ms apart, so it waits up to about 5 seconds for both names
        // to arrive after the flush. It stops as soon as both are present.
        for (var i = 0; i < 50 && !(Sent().Contains(nameof(AudioPipelineStartFailedEvent)) && Sent().Contains(nameof(AudioPipelineStopFailedEvent))); i++) await Task.Delay(100);
        Assert.Contains(nameof(AudioPipelineStartFailedEvent), Sent()); // an event
        Assert.Contains(nameof(AudioPipelineStopFailedEvent), Sent()); // an operation
        storage.Delete(true);
    }
}
