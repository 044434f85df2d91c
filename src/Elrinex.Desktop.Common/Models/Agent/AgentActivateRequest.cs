/*
 * Carries the fields sent to activate an agent: license key, machine and version, how and by which
 * installer activation happens, the OS user context and an Auth0 user id. Clear resets only some
 * of these.
 */
using Elrinex.Desktop.Common.Services;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentActivateRequest
    {
        public string LicenseKey { get; set; } = string.Empty;

        public string MachineName { get; set; } = string.Empty;

        public string AppVersion { get; set; } = string.Empty;
        /// <summary>
        /// This is a plain string, not the ActivationMechanism enum, so whatever text is set is
        /// sent unchanged.
        /// </summary>
        public string ActivationMechanism {get;set;} = string.Empty;

        public string InstallerId {get;set;} = string.Empty;

        public string SysUsername { get; set; } = string.Empty;

        public string SysDomainName { get; set; } = string.Empty;

        public string SysUserProfileType { get; set; } = string.Empty;

        public bool SkipLastLoginCheck { get; set; }

        public string Auth0UserId { get; set; }

        /// <summary>
        /// The license key, activation mechanism, installer id and system user fields also survive
        /// this reset.
        /// </summary>
        public void Clear()
        {
            MachineName = string.Empty;
            AppVersion = string.Empty;
            SkipLastLoginCheck = false; 
            // don't reset Auth0UserId because we want to keep it for the reactivation request
        }

    }
}
