using System;

namespace Elrinex.Desktop.Common.Models.Rpc
{
    #region Event Arguments
    /// <summary>
    /// Event args for when RPC Messages are received.
    /// </summary>
    public class RpcMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Parameterized constructor for <see cref="RpcMessageReceivedEventArgs"/>.
        /// </summary>
        /// <param name="message"><see cref="string"/></param>
        public RpcMessageReceivedEventArgs(string message)
        {
            // The raw message text is stored unparsed and without a null check. Interpreting it is
            // left to subscribers.
            Message = message;
        }

        /// <summary>
        /// Gets the rpc messages received.
        /// </summary>
        public string Message { get; }
    }

    /// <summary>
    /// Event args for when the update download completes.
    /// </summary>
    public class UpdateDownloadCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// DownloadCompleted event arg constructor.
        /// </summary>
        /// <param name="isCancelled">If the download was cancelled or not.</param>
        /// <param name="errorMessage">Error message if the download did not complete.</param>
        /// <param name="downloadTime">Time of the download.</param>
        public UpdateDownloadCompleteEventArgs(bool isCancelled, string errorMessage, DateTime downloadTime)
        {
            // The cancelled flag and error message are stored independently. A cancelled download
            // may still carry a message, and a null or empty message is accepted.
            IsCancelled = isCancelled;
            ErrorMessage = errorMessage;
            // The DateTime Kind is kept as passed. Handlers comparing it with UTC times must not
            // assume it has been converted.
            DownloadTime = downloadTime;
        }

        /// <summary>
        /// Gets a value indicating whether download was cancelled.
        /// </summary>
        public bool IsCancelled { get; }

        /// <summary>
        /// Gets an error message if the download failed.
        /// </summary>
        public string ErrorMessage { get; }

        /// <summary>
        /// Gets the time of the download.
        /// </summary>
        public DateTime DownloadTime { get; }
    }

    /// <summary>
    /// Event args for when the download percentage for update is updated.
    /// </summary>
    public class UpdateDownloadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Parameterized constructor for <see cref="UpdateDownloadProgressEventArgs"/>.
        /// </summary>
        /// <param name="progressPercentage"><see cref="double"/> percentage of update being downloaded.</param>
        /// <param name="receivedBytesSize">received bytes size.</param>
        public UpdateDownloadProgressEventArgs(double progressPercentage, long receivedBytesSize)
        {
            // Neither value is checked or clamped here, so keeping the percentage within [0,100]
            // and the byte count non-negative is up to the caller. Any handler that scales by the
            // percentage trusts the raised value as given.
            ProgressPercentage = progressPercentage;
            ReceivedBytesSize = receivedBytesSize;
        }

        /// <summary>
        /// Gets percent of update that has been downloaded in the range [0,100].
        /// </summary>
        public double ProgressPercentage { get; }

        /// <summary>
        /// Gets received bytes size.
        /// </summary>
        public long ReceivedBytesSize { get; }
    }

    /// <summary>
    /// Event args for when update starts downloading.
    /// </summary>
    public class UpdateDownloadStartedEventArgs : EventArgs
    {
        /// <summary>
        /// Parameterized constructor for <see cref="UpdateDownloadStartedEventArgs"/>.
        /// </summary>
        /// <param name="fileName">File to be downloaded.</param>
        /// <param name="bytesToReceive">Number of bytes.</param>
        public UpdateDownloadStartedEventArgs(string fileName, long bytesToReceive)
        {
            // The total is stored as given. A value of zero or less is not rejected here, so
            // anything dividing by it must guard for that.
            FileName = fileName;
            BytesToReceive = bytesToReceive;
        }

        /// <summary>
        /// Gets the file name to be downloaded.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// Gets the bytes to receive.
        /// </summary>
        public long BytesToReceive { get; }
    }

    /// <summary>
    /// Event args for when update fails.
    /// </summary>
    public class UpdateFailedEventArgs : EventArgs
    {
        /// <summary>
        /// UpdateFailed event args constructor.
        /// </summary>
        /// <param name="errorMessage">Error message indicating the cause of the error.</param>
        public UpdateFailedEventArgs(string errorMessage)
        {
            // No default is substituted, so a null or empty cause reaches handlers unchanged.
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Gets the error message from when the update failed.
        /// </summary>
        public string ErrorMessage { get; }
    }

    /// <summary>
    /// Event args for when update is starting.
    /// </summary>
    public class UpdateStartingEventArgs : EventArgs
    {
        /// <summary>
        /// Parameterized constructor for <see cref="UpdateStartingEventArgs"/>.
        /// </summary>
        /// <param name="version">Pending update version.</param>
        public UpdateStartingEventArgs(Version version)
        {
            // System.Version is immutable, so holding the caller's instance rather than a copy
            // cannot let later changes alter what handlers see.
            Version = version;
        }

        /// <summary>
        /// Gets the pending version of the update.
        /// </summary>
        public Version Version { get; }
    }
    #endregion
}
