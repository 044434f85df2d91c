/*
 * Supplies the service's fixed registry value names and update file names. Its folders are derived
 * from two roots: the install directory and a per-machine data directory under the common
 * application data folder.
 */
using Microsoft.Win32.TaskScheduler;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;

namespace Elrinex.Desktop.Service.Services.Impl;

public class ServiceSettings : IServiceSettings
{
    public string AppRootPath
    {
        get
        {
            // if env var is set (for testing against a different install location), use that instead
            var debugEnv = Environment.GetEnvironmentVariable("BUILD_ROOT");
            // When BUILD_ROOT is unset, empty or only whitespace, the path falls back to the
            // folder the running assembly was loaded from.
            if (!string.IsNullOrWhiteSpace(debugEnv))
            {
                return debugEnv;
            }
            return AppContext.BaseDirectory;
        }
    }
    public static string GetLogsDir()
    {
        // single shared location for ALL logs (service and app and update)
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrinex.ai", "Logs");
    }

    public string DataDirectory => Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrinex.ai"));

    /// <summary>
    /// Reads a machine-wide registry flag, passing true as the default value.
    /// </summary>
    public bool IsAutoUpdateEnabled => RegSettings.GetHklmBoolValue(defaultValue: true, "IsAutoUpdateEnabled");

    public string DesktopUpdateAppName => "Elrinex.Desktop.Update"; // app name should match that on osx

    /// <summary>
    /// Appends .exe to the update app name above.
    /// </summary>
    public string DesktopUpdateExeFileName => DesktopUpdateAppName + ".exe";

    public string DesktopUpdateManifestFileName => "DesktopUpdateManifest.json";

    public string DesktopUpdateFolderName => "DesktopUpdate";

    public string RestartRequiredRegValueName => "RestartRequired";

    public string ActivationMechanismRegValueName => "ActivationMechanism";

    public string ServiceDataRegValueName => "ServiceState";

    public string RegElrinexSubkey => "SOFTWARE\\Elrinex.ai\\Elrinex Noise Cancellation";

    /// <summary>
    /// Temporary update files live under the data directory, while DesktopUpdateDirectory below
    /// sits beside the installed binaries. GetFullPath turns both into absolute paths.
    /// </summary>
    public string DesktopUpdateTempDirectory => Path.GetFullPath(Path.Combine(DataDirectory, DesktopUpdateFolderName, "NC"));

    public string DownloadsPath => Path.Combine(DataDirectory, "downloads", "NC");

    public string DesktopUpdateDirectory => Path.GetFullPath(Path.Combine(AppRootPath, DesktopUpdateFolderName));

    public string SchedulerTaskName => "Elrinex.Auto.Update";
}
