/*
 * Holds fixed names, registry locations and retry limits for the updater. It implements
 * IUpdateSettings with a ten-minute installer budget polled every five seconds.
 */
namespace Elrinex.Desktop.Update.Common;

public class UpdateSettings : IUpdateSettings
{
    public static readonly string SchedulerTaskName = "Elrinex.Auto.Update";
    public static readonly string ToastNotifierAppName = "Elrinex.Desktop.Update";
    public static readonly string ToastNotifierAppId = "Elrinex update monitor";
    public static readonly double ToastNotificationExpirationTimeMin = 2;
    public static readonly string ProductType = "NC";

    public static readonly string RegElrinexSubkey = @"SOFTWARE\Elrinex.ai\Elrinex Noise Cancellation";
    public static readonly string RegAppExecPathValueName = "AppExecPath";
    public static readonly string RestartRequiredValueName = "RestartRequired";

    public static readonly string RegReinstallAttemptCountValueName = "ReinstallAttemptCount";
    public static readonly string RegReinstallUpdateVersionValueName = "ReinstallUpdateVersion";
    public static readonly uint ReinstallAttemptsMax = 3;
    public static readonly int NextAttemptDelayMs = 2000;

    /// <summary>
    /// UpdateRunner uses this value as the total deadline and
    /// UpdateRunnerWaitForProcessExitTimeSpan as the length of each wait. Their ratio, 600 s / 5 s,
    /// gives about 120 polling rounds.
    /// </summary>
    public TimeSpan UpdateRunnerProcessExecutionTimeSpan => TimeSpan.FromMinutes(10);

    public TimeSpan UpdateRunnerWaitForProcessExitTimeSpan => TimeSpan.FromSeconds(5);

    public static string GetLogsDir()
    {
        // CommonApplicationData is a machine-wide folder shared by all users. This method only
        // builds the path and does not create the directory.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Elrinex.ai",
            "Logs");
    }
}
