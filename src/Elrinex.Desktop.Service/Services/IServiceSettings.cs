/*
 * Read-only configuration: whether auto-update is enabled, the root, temp, downloads and data
 * paths, the update folder, app, executable and manifest names, the registry value names and
 * subkey, and a scheduler task name.
 */
namespace Elrinex.Desktop.Service.Services;

public interface IServiceSettings
{
    bool IsAutoUpdateEnabled { get; }
    string AppRootPath { get; }
    string DesktopUpdateTempDirectory { get; }
    string DesktopUpdateFolderName { get; }
    string DesktopUpdateAppName { get; }
    string DesktopUpdateExeFileName { get; }
    string DesktopUpdateManifestFileName { get; }
    string DownloadsPath { get; }
    string DataDirectory { get; }
    string ServiceDataRegValueName { get; }
    string RestartRequiredRegValueName { get; }
    string ActivationMechanismRegValueName { get; }
    string RegElrinexSubkey { get; }
    string SchedulerTaskName { get; }
}
