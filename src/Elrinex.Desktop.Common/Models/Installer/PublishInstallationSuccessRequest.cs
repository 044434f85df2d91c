/*
 * Reports a machine name and whether its installation succeeded.
 */
namespace Elrinex.Desktop.Common.Models.Installer;

public class PublishInstallationSuccessRequest
{
    public string MachineName { get; set; } = string.Empty;
    public bool IsInstallationSuccessful { get; set; }
}
