/*
 * Server reply to an installer-id check: a validity flag, workspace key, activation mechanism,
 * model type and an optional connection string. All wire names are camel case.
 */
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models.Activation;
using Elrinex.Desktop.Common.Services;
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models.Installer;

public class InstallerIdValidationResponse
{
    [JsonPropertyName("isInstallerIdValid")]
    public bool IsInstallerIdValid { get; set; }

    [JsonPropertyName("workspaceKey")]
    public string WorkspaceKey { get; set; } = string.Empty;

    /// <summary>
    /// ActivationMechanismConverter reads and writes this value instead of the default enum
    /// handling.
    /// </summary>
    [JsonPropertyName("activationMechanism")]
    [JsonConverter(typeof(ActivationMechanismConverter))]
    public ActivationMechanism ActivationMechanism { get; set; }
    
    [JsonPropertyName("modelType")]
    public string ModelType { get; set; } = string.Empty;
    
    /// <summary>
    /// Nullable, so a reply without this field leaves it null.
    /// </summary>
    [JsonPropertyName("idpConnectionString")]
    public string? IdpConnectionString { get; set; }
}
