using System.Diagnostics;
using System.Windows;
using Elrinex.Desktop.Common.Models.Compatibility.Benchmarks;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Elrinex.Desktop.Common.Helpers.Api;

/// <summary>
/// Start-up of the desktop app: single-instance mutexes, handing over to the instance already running, and the OS gate.
/// </summary>
public static class AppStartupHelper
{
    private const string AlreadyRunningMessage = "Elrinex is already running.";

    /// <summary>
    /// Takes ownership of the named mutex without waiting. Returns the owned mutex (the caller releases it),
    /// or null when another instance holds it or it can't be opened.
    /// </summary>
    public static Mutex? TryAcquireMutex(string name)
    {
        Mutex mutex;
        try
        {
            // Not initially owned: ownership is taken only by the zero-timeout wait below, so an
            // existing mutex is never waited on.
            mutex = new Mutex(false, name);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            // held by an instance of another user, or the name is taken by another kind of object
            return null;
        }

        try
        {
            // A zero timeout returns at once; false means another instance owns the mutex.
            if (mutex.WaitOne(0))
            {
                return mutex;
            }
        }
        catch (AbandonedMutexException)
        {
            // the instance that held it ended without releasing it: ownership passes to this one
            return mutex;
        }

        // The mutex is not owned here, so only this handle is closed, and the owner keeps the
        // mutex.
        mutex.Dispose();
        return null;
    }

    /// <summary>
    /// Brings the main window of the instance already running in this session to the front. A message tells the user
    /// when that window can't be brought forward (e.g. it is hidden), and when this instance was launched by the installer.
    /// </summary>
    public static void BringExistingAppToFrontOrShowMessage(bool isInstallerLaunched)
    {
        var broughtToFront = false;

        using var currentProcess = Process.GetCurrentProcess();
        // This looks for another process with the same name in the same session. A process whose
        // main window is hidden has a zero handle and is skipped, which leads to the message
        // below.
        var runningProcess = Process.GetProcessesByName(currentProcess.ProcessName).FirstOrDefault(p =>
            p.Id != currentProcess.Id && p.SessionId == currentProcess.SessionId && p.MainWindowHandle != IntPtr.Zero);

        if (runningProcess != null)
        {
            var mainWindow = (HWND)runningProcess.MainWindowHandle;
            // The window is restored first, so a minimized window is shown before it is made
            // foreground.
            PInvoke.ShowWindow(mainWindow, SHOW_WINDOW_CMD.SW_RESTORE);
            broughtToFront = PInvoke.SetForegroundWindow(mainWindow);
        }

        // An installer launch always shows the message, even when the window came to the front.
        if (!broughtToFront || isInstallerLaunched)
        {
            MessageBox.Show(AlreadyRunningMessage, "Information", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// True when Windows meets the minimum version the app supports (the compatibility benchmark's default);
    /// otherwise tells the user and returns false.
    /// </summary>
    public static bool HandleOSVersionCheck()
    {
        var minimum = new OperatingSystemBenchmark();
        if (OperatingSystem.IsOSPlatformVersionAtLeast(minimum.Platform, minimum.MajorVersion, minimum.MinorVersion, minimum.BuildVersion))
        {
            return true;
        }

        MessageBox.Show(
            $"Elrinex requires {minimum.Platform} {minimum.MajorVersion}.{minimum.MinorVersion} build {minimum.BuildVersion} or later.",
            "Unsupported operating system", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }
}
