namespace Elrinex.Desktop.Common.Models.AutoUpdate
{
    /// <summary>
    /// State of the app's auto-update flow, shown by the update banner, the home page and the update toast.
    /// </summary>
    public enum AutoUpdateUiState
    {
        /// <summary>No update pending (also the state after an update completed).</summary>
        Unknown,

        /// <summary>No agent is logged in; auto-update is off.</summary>
        Disabled,

        /// <summary>A version is scheduled for the update window.</summary>
        Scheduled,

        /// <summary>Inside the update window, the installer is being downloaded.</summary>
        Downloading,

        /// <summary>Downloaded; waiting for the update window.</summary>
        DownloadCompletePendingUpdateWindow,

        /// <summary>Downloaded inside the window; waiting for the user to install.</summary>
        DownloadCompletePendingClientRestart,

        /// <summary>Downloaded and past the deferral period; the install is forced shortly.</summary>
        DownloadCompleteClientRestartForced,

        /// <summary>The installer has been started.</summary>
        Installing
    }
}
