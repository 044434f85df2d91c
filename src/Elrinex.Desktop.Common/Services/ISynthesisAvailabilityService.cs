/*
 * Defines whether voice synthesis may run for the outgoing and incoming flows, and the reason when
 * it is blocked. The service exposes a boolean availability for each flow and a settable
 * user-activation flag. Its Get methods return a SynthesisAvailability value that names the
 * reason. SynthesisContext lists what caused a synthesis toggle. Both enums carry Description
 * attributes with readable text for each member.
 */
using System.ComponentModel;

namespace Elrinex.Desktop.Common.Services
{
    public interface ISynthesisAvailabilityService
    {
        /// <summary>
        /// IsSynthesisAvailable - synthesis is available for the outgoing flow
        /// </summary>
        bool IsSynthesisAvailable { get; }
        bool IsIncomingSynthesisAvailable { get; }
        bool IsUserActivated { get; set; }
        SynthesisAvailability GetSynthesisAvailability();
        SynthesisAvailability GetIncomingSynthesisAvailability();
    }

    /// <summary>
    /// Represents reason why synthesis is enabled or disabled (blocked)
    /// </summary>
    public enum SynthesisAvailability
    {
        [Description("Available")]
        Available,

        [Description("User is not activated")]
        BlockedByUnauthorizedAgent,

        [Description("No input device found")]
        BlockedNoInputDeviceAvailable,

        [Description("No output device found")]
        BlockedNoOutputDeviceAvailable
    }

    public enum SynthesisContext
    {
        [Description("Toggled by the user")]
        UserUi,

        [Description("Toggled based on the user's preference")]
        UserLogin,

        [Description("Toggled by Administrator")]
        AdminStatus,

        [Description("Toggled due to application state")]
        Heartbeat,

        [Description("Toggled from cache")]
        Cache,

        [Description("User deactivated")]
        AgentDeactivate,

        /// <summary>
        /// Undefined carries an empty description, so any text built from it is blank.
        /// </summary>
        [Description("")]
        Undefined,

        [Description("Toggle aborted by the user")]
        UserUiAbort,

        [Description("Synthesis not toggled")]
        NoSynthesisToggled
    }
}
