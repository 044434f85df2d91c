/*
 * Two update models. CheckAutoUpdateResponse maps a PascalCase update-check reply holding version,
 * download address, SHA-256 hash, update window times as strings, a forced-update day count and a
 * throttling speed in kilobits per second. AppUpdateManifest pairs a local installer path with its
 * version.
 */
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.AutoUpdate
{
    public class CheckAutoUpdateResponse
    {
        [JsonPropertyName("Version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("DownloadUrl")]
        public string DownloadUrl { get; set; } = string.Empty;

        [JsonPropertyName("Sha256Hash")]
        public string Sha256Hash { get; set; } = string.Empty;

        [JsonPropertyName("UpdateStartTime")]
        public string StartTime { get; set; } = string.Empty;

        [JsonPropertyName("UpdateEndTime")]
        public string EndTime { get; set; } = string.Empty;

        /// <summary>
        /// The JSON name ForceUpdate maps to a day count, and it is 0 when absent.
        /// </summary>
        [JsonPropertyName("ForceUpdate")]
        public int ForceUpdateDays { get; set; }

        [JsonPropertyName("NetworkThrottlingSpeedInKbps")]
        public int NetworkThrottlingSpeedInKbps { get; set; }
    }

    public class AppUpdateManifest
    {
        public string InstallerPath { get; set; } = string.Empty;

        public string UpdateVersion { get; set; } = string.Empty;
    }
}
