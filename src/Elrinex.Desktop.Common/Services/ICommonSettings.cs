/*
 * Declares the settings the app reads through one interface. Product identity and environment are
 * read-only. Agent preferences and the primary and secondary input and output devices are
 * read-write. Paths, the API URLs and the feedback and heartbeat values are read-only, except for
 * DebugMode and the last feedback time.
 */
using Elrinex.Desktop.Common.Models;
using System;

namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Product and agent settings, read from the product assembly and the registry.
    /// </summary>
    public interface ICommonSettings
    {
        ProductType ProductType { get; }
        string ProductAssemblyName { get; }
        string ProductName { get; }
        ProductEnvironment ProductEnvironment { get; }
        VoiceProcessingSpecialization Specialization { get; }

        /// <summary>
        /// The agent preferences are settable, unlike the product members above.
        /// </summary>
        AgentGender AgentGender { get; set; }
        ProductType AgentProductPreference { get; set; }
        AgentVad AgentVad { get; set; }
        AgentTao AgentTao { get; set; }
        bool AgentALC { get; set; }
        AgentVolumeGain AgentVolumeGain { get; set; }

        /// <summary>
        /// Each direction has both a primary and a secondary device.
        /// </summary>
        AudioDeviceInfo InputDevicePrimary { get; set; }
        AudioDeviceInfo InputDeviceSecondary { get; set; }
        AudioDeviceInfo OutputDevicePrimary { get; set; }
        AudioDeviceInfo OutputDeviceSecondary { get; set; }

        /// <summary>
        /// A conversion method, not a stored setting; it maps one specialization type to the other.
        /// </summary>
        VoiceProcessingSpecializationDisplay SpecializationToFilenameDisplay(VoiceProcessingSpecialization specialization);

        bool DebugMode { get; set; }
        bool EnableLatencyMonitor { get; }

        string ApiUrl { get; }
        string Auth0NamespaceUrl { get; }
        string LogsDir { get; }
        string AppRootPath { get; }
        string ModelsPath { get; }

        bool EnableAutoFeedback { get; }
        DateTime? TelemetryFeedbackLastSubmitTimeUtc { get; set; }
        /// <summary>
        /// Plain int values; their names give minutes as the unit.
        /// </summary>
        int TelemetryFeedbackBlockDeltaMinutes { get; }
        bool FireTestFeedbackAutoUploadEvent { get; }
        int FireHeartbeatDurationMinutes { get; }
    }
}
