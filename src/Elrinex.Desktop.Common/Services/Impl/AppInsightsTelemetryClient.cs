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

        public static void Initialize(ITelemetrySettings telemetrySetings)
        {
            TelemetryConfiguration configuration = new()
            {
                ConnectionString = telemetrySetings.AppInsightsConnectionString
            };

            ServerTelemetryChannel telemetryChannel = new()
            {
                StorageFolder = telemetrySetings.AppInsightsStorageDir,
                MaxTelemetryBufferCapacity = telemetrySetings.AppInsightsMaxTelemetryBufferCapacity,
                MaxTransmissionStorageCapacity = telemetrySetings.AppInsightsMaxTransmissionStorageCapacity,
                MaxTransmissionBufferCapacity = telemetrySetings.AppInsightsMaxTransmissionBufferCapacity
            };
            telemetryChannel.Initialize(configuration);
            configuration.TelemetryChannel = telemetryChannel;

            configuration.TelemetryProcessorChainBuilder.Use(next => new AppInsightsProcessor(next)).Build();

            _instance = new TelemetryClient(configuration);
        }
    }
}
