namespace Elrinex.Desktop.Common.Models.Installer;

/// <summary>
/// Stage of the first-run installation provisioning. Persisted as a number in
/// <see cref="InstallationProvisioningStageInfo"/> (shared by the service and the app): keep the values.
/// </summary>
public enum InstallationProvisioningStage
{
    /// <summary>Nothing done yet.</summary>
    Pending = 0,
    /// <summary>
    /// The values are stored as numbers, so renumbering these members would misread stages saved by
    /// an earlier run.
    /// </summary>
    InstallerIdValidationPending = 1,
    PublishingEventToAppInsightsPending = 2,
    PublishingInstallationStatusPending = 3,
    /// <summary>
    /// Means provisioning completed in this run, unlike ProvisioningAlreadyDone, which covers
    /// missing info or an earlier run.
    /// </summary>
    ProvisioningCompleted = 4,

    /// <summary>No provisioning info was found, or it was completed on an earlier run.</summary>
    ProvisioningAlreadyDone = 5
}
