/*
 * Auto-update settings: enabled flag, latest version and last modified time as strings, with value
 * equality over all three.
 */
using System;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AutoUpdateConfig : IEquatable<AutoUpdateConfig>
    {
        [JsonPropertyName("isEnabled")]
        public bool IsEnabled { get; set; }

        [JsonPropertyName("latestVersion")]
        public string LatestVersion { get; set; } = string.Empty;

        [JsonPropertyName("lastModifiedTime")]
        public string LastModifiedTime { get; set; } = string.Empty;

        /// <summary>
        /// Equal only when all three fields match, with strings compared ordinally, so "1.2" and
        /// "1.2.0" differ; a null other gives false.
        /// </summary>
        public bool Equals(AutoUpdateConfig other)
        {
            return other != null && IsEnabled == other.IsEnabled && LatestVersion == other.LatestVersion && LastModifiedTime == other.LastModifiedTime;
        }
    }
}
