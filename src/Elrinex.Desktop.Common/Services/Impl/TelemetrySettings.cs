/*
 * Supplies Application Insights settings: the connection string and buffer capacities come
 * straight from AppInsightsConfig, and the storage directory is resolved once and then cached.
 */
using Elrinex.Desktop.Common.Helpers;
using System.IO;

namespace Elrinex.Desktop.Common.Services.Impl;

public class TelemetrySettings : ITelemetrySettings
{
    private readonly ICommonSettings _commonSettings;
    private string _appInsightsStorageDir = string.Empty;

    public TelemetrySettings(ICommonSettings commonSettings)
    {
        _commonSettings = commonSettings;
    }


    public string AppInsightsConnectionString => AppInsightsConfig.AppInsightsConnectionString;
    public int AppInsightsMaxTelemetryBufferCapacity => AppInsightsConfig.AppInsightsMaxTelemetryBufferCapacity;
    public int AppInsightsMaxTransmissionBufferCapacity => AppInsightsConfig.AppInsightsMaxTransmissionBufferCapacity;
    public int AppInsightsMaxTransmissionStorageCapacity => AppInsightsConfig.AppInsightsMaxTransmissionStorageCapacity;

    public string AppInsightsStorageDir
    {
        get
        {
            // Empty means not yet resolved. The TELEMETRY_STORAGE_DIR_PATH variable wins;
            // otherwise a Telemetry folder under the logs directory is created and written back to
            // the process environment, so later lookups in this process find the same path.
            if (string.IsNullOrEmpty(_appInsightsStorageDir))
            {
                var dir = Environment.GetEnvironmentVariable("TELEMETRY_STORAGE_DIR_PATH");

                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(CommonSettings.GetLogsDir(), "Telemetry");
                    Directory.CreateDirectory(dir);
                    Environment.SetEnvironmentVariable("TELEMETRY_STORAGE_DIR_PATH", dir, EnvironmentVariableTarget.Process);
                }
                _appInsightsStorageDir = dir;
            }
            return _appInsightsStorageDir;
        }
    }

	/// <summary>
	/// Recomputed through ProductVersionHelper on every read, not cached.
	/// </summary>
	public ProductEnvironment ProductEnvironment => ProductVersionHelper.GetProductEnvironment();
}
