/*
 * Gives the WPF process a console for text output, reusing the parent process's console if it has
 * one.
 */
using Microsoft.Win32.SafeHandles;
using Windows.Win32;

namespace Elrinex.Desktop.App.Helpers;

public static class ConsoleHelper
{
    #region Public Methods

    /// <summary>
    /// Attaches console to WPF application.
    /// </summary>
    public static bool Attach()
    {
        // uint.MaxValue is ATTACH_PARENT_PROCESS. If attaching fails, a new console is allocated
        // instead.
        if (PInvoke.AttachConsole(uint.MaxValue) || PInvoke.AllocConsole())
        {
            return true;
        }
        
        return false;
    }

    #endregion
}
