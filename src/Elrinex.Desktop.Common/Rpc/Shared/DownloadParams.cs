/*
 * Carries the values of a download request to the server through StartDownloadAsync; the string
 * fields default to empty rather than null.
 */
using System;

namespace Elrinex.Desktop.Common.Rpc.Shared
{
    public class DownloadParams
    {
        public string Version { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string Sha256Hash { get; set; } = string.Empty;
        public int MaxBytesPerSec { get; set; }
        public bool WithinScheduledPeriod { get; set; }
    }
}
