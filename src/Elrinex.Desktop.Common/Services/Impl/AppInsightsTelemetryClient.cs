/*
 * Builds one shared Application Insights TelemetryClient from the given settings and hands it out
 * through a static accessor. The accessor throws until Initialize has run. Initialize wires a
 * disk-buffered server channel and puts the daily size-capping processor ahead of it.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;

namespace Elrinex.Desktop.Common.Services.Impl
{
    public static class AppInsightsTelemetryClient
    {
        private static TelemetryClient? _instance;

        public static TelemetryClient Instance
        {
            get
            {
                if (_instance == null)
                    throw new System.InvalidOperationException("TelemetryClient has not been initialized.");

                return _instance;
            }
        }

        /// <summary>
        /// Each call replaces the shared client with one built on a new configuration; references
        /// taken earlier keep pointing at the old client.
        /// </summary>
        public static void Initialize(ITelemetrySettings telemetrySettings)
        {
            TelemetryConfiguration configuration = new()
            {
                ConnectionString = telemetrySettings.AppInsightsConnectionString
            };

            ServerTelemetryChannel telemetryChannel = new()
            {
                StorageFolder = telemetrySettings.AppInsightsStorageDir,
                MaxTelemetryBufferCapacity = telemetrySettings.AppInsightsMaxTelemetryBufferCapacity,
                MaxTransmissionStorageCapacity = telemetrySettings.AppInsightsMaxTransmissionStorageCapacity,
                MaxTransmissionBufferCapacity = telemetrySettings.AppInsightsMaxTransmissionBufferCapacity
            };
            telemetryChannel.Initialize(configuration);
            configuration.TelemetryChannel = telemetryChannel;

            // The size-capping processor is inserted ahead of the channel, so items over the daily
            // limit never reach it.
            configuration.TelemetryProcessorChainBuilder.Use(next => new AppInsightsProcessor(next)).Build();

            _instance = new TelemetryClient(configuration);
        }
    }
}
