namespace Windows.Win32.UI.WindowsAndMessaging
{
    /// <summary>
    ///  Open a window in maximized, minimized, or normal state.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal enum SHOW_WINDOW_CMD : int
    {
        /// <summary>
        ///  Hides the window and activates another window.
        /// </summary>
        SW_HIDE = 0,
        /// <summary>
        ///  Activates and displays a window. If the window is minimized, maximized, or arranged,
        ///  the system restores it to its original size and position. An application should specify
        ///  this flag when displaying the window for the first time.
        /// </summary>
        SW_SHOWNORMAL = 1,
        /// <summary>
        ///  Activates and displays a window. If the window is minimized, maximized, or arranged,
        ///  the system restores it to its original size and position. An application should specify
        ///  this flag when displaying the window for the first time.
        /// </summary>
        SW_NORMAL = 1,
        /// <summary>
        ///  Activates the window and displays it as a minimized window.
        /// </summary>
        SW_SHOWMINIMIZED = 2,
        /// <summary>
        ///  Activates the window and displays it as a maximized window.
        /// </summary>
        SW_SHOWMAXIMIZED = 3,
        /// <summary>
        ///  Activates and displays a window. If the window is minimized, maximized, or arranged,
        ///  the system restores it to its original size and position. An application should specify
        ///  this flag when displaying the window for the first time.
        /// </summary>
        SW_MAXIMIZE = 3,
        /// <summary>
        ///  Displays a window in its most recent size and position. This value is similar to
        ///  `SHOW_WINDOW_CMD.SW_SHOWNORMAL`, except that the window is not activated.
        /// </summary>
        SW_SHOWNOACTIVATE = 4,
        /// <summary>
        ///  Activates the window and displays it in its current size and position.
        /// </summary>
        SW_SHOW = 5,
        /// <summary>
        ///  Minimizes the specified window and activates the next top-level window in the Z order.
        /// </summary>
        SW_MINIMIZE = 6,
        /// <summary>
        ///  Displays the window as a minimized window. This value is similar to `SHOW_WINDOW_CMD.SW_SHOWMINIMIZED`,
        ///  except the window is not activated.
        /// </summary>
        SW_SHOWMINNOACTIVE = 7,
        /// <summary>
        ///  Displays the window in its current size and position. This value is similar to `SHOW_WINDOW_CMD.SW_SHOW`,
        ///  except that the window is not activated.
        /// </summary>
        SW_SHOWNA = 8,
        /// <summary>
        ///  Activates and displays the window. If the window is minimized, maximized, or arranged,
        ///  the system restores it to its original size and position. An application should specify
        ///  this flag when restoring a minimized window.
        /// </summary>
        SW_RESTORE = 9,
        /// <summary>
        ///  Sets the show state based on the SW_* value specified in the STARTUPINFO structure passed
        ///  to the CreateProcess function by the program that started the application. An application
        ///  should call ShowWindow with this flag to set the initial show state of its main window.
        /// </summary>
        SW_SHOWDEFAULT = 10,
        /// <summary>
        ///  Minimizes a window, even if the thread that owns the window is not responding. This
        ///  flag should only be used when minimizing windows from a different thread.
        /// </summary>
        SW_FORCEMINIMIZE = 11,
        /// <summary>
        ///  Displays a window.
        /// </summary>
        SW_MAX = 11,
    }
}
