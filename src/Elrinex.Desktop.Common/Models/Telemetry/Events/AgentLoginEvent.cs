/*
 * Immutable telemetry record describing a login with machine, model, app and user details.
 */
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Common.Models.Telemetry.Events
{
    /// <summary>
    /// Every field is a string except AutoLogin, a bool, and ProductType.
    /// </summary>
    public sealed record AgentLoginEvent(string ElrinexId, string LoginId, string MachineName, string OSVersion, string ProcessorBrand, 
        string CPUModel, string AvailableMemory, string ModelVersion, string EngineVersion, string ModelFileName, string ModelSpecialization,
        string ModelKey, string AppVersion, string Username, string UserDomainName, bool AutoLogin, ProductType ProductType, string Auth0UserId)
    {
    }
}
