/*
 * Feeds Application Insights settings to the telemetry layer. The connection string and buffer
 * capacities are passed through from AppInsightsConfig, and the offline storage folder is placed
 * inside the shared logs directory.
 */
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Service.Services.Impl;

public class ServiceTelemetrySettings : ITelemetrySettings
{
    public string AppInsightsConnectionString => AppInsightsConfig.AppInsightsConnectionString;

    public int AppInsightsMaxTelemetryBufferCapacity => AppInsightsConfig.AppInsightsMaxTelemetryBufferCapacity;

    public int AppInsightsMaxTransmissionBufferCapacity => AppInsightsConfig.AppInsightsMaxTransmissionBufferCapacity;

    public int AppInsightsMaxTransmissionStorageCapacity => AppInsightsConfig.AppInsightsMaxTransmissionStorageCapacity;

    private string _appInsightsStorageDir = String.Empty;

    public string AppInsightsStorageDir
    {
        get
        {
            // A persistent folder is required for the appInsights data to be persisted across app restarts.
            if (String.IsNullOrEmpty(_appInsightsStorageDir))
            {
                // The path is computed and the folder created only on the first read, then cached.
                // CreateDirectory does nothing if the folder already exists, so a later restart
                // finds and reuses it.
                _appInsightsStorageDir = Path.Combine(ServiceSettings.GetLogsDir(), "TelemetryNC");
                Directory.CreateDirectory(_appInsightsStorageDir);
            }

            return _appInsightsStorageDir;
        }
    }

    public ProductEnvironment ProductEnvironment => ProductVersionHelper.GetProductEnvironment();
}
