/*
 * Supplies telemetry settings to the shared Application Insights services. It forwards most values
 * to AppInsightsConfig and ProductVersionHelper, and adds a local storage directory under the
 * updater's logs directory that is created on first use.
 */
using Elrinex.Desktop.Common;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Update;

public class UpdateTelemetrySettings : ITelemetrySettings
{
    public string AppInsightsConnectionString => AppInsightsConfig.AppInsightsConnectionString;
    public int AppInsightsMaxTelemetryBufferCapacity => AppInsightsConfig.AppInsightsMaxTelemetryBufferCapacity;
    public int AppInsightsMaxTransmissionBufferCapacity => AppInsightsConfig.AppInsightsMaxTransmissionBufferCapacity;
    public int AppInsightsMaxTransmissionStorageCapacity => AppInsightsConfig.AppInsightsMaxTransmissionStorageCapacity;

    private string _appInsightsStorageDir = string.Empty;

    public string AppInsightsStorageDir
    {
        get
        {
            // On first read the path is built, the directory is created and the path is cached.
            // CreateDirectory does nothing if the folder already exists; a logs directory of
            // "C:\Logs" gives "C:\Logs\TelemetryNC".
            if (string.IsNullOrEmpty(_appInsightsStorageDir))
            {
                _appInsightsStorageDir = Path.Combine(Elrinex.Desktop.Update.Common.UpdateSettings.GetLogsDir(), "TelemetryNC");
                Directory.CreateDirectory(_appInsightsStorageDir);
            }

            return _appInsightsStorageDir;
        }
    }

    /// <summary>
    /// Computed again on every read, not cached.
    /// </summary>
    public ProductEnvironment ProductEnvironment => ProductVersionHelper.GetProductEnvironment();
}
