/*
 * Resolves the workspace key, activation mechanism and identity-provider connection string for
 * this installation. Initialize reads installer id, workspace key and activation mechanism from
 * HKLM registry values. The async getters then call the installer verify endpoint, and the server
 * result overrides the registry values and is pushed into the user context; a changed activation
 * mechanism is also written back to the registry through the RPC connection manager.
 * _installerIdValidityStatus acts as a settle flag: once it leaves Unknown, the getters return
 * cached fields without calling the server. Initialize has to run first, or the empty installer id
 * makes verification mark the id Invalid.
 */
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Installer;
using Serilog;
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using static Elrinex.Desktop.Common.Helpers.ApiVersionHelper;

namespace Elrinex.Desktop.Common.Services.Impl;

public class AgentWorkspaceConfigurationHelper : IAgentWorkspaceConfigurationHelper
{
    private readonly ICommonSettings _commonSettings;
    private readonly IRestApiClient _apiClient;
    private readonly ILogger _logger;
    private readonly IUserContextService _context;
    private readonly IRpcConnectionManager _rpcConnectionManager;

    /// <summary>
    /// Stays Unknown until a verify call reaches a verdict; Valid or Invalid turns both getters
    /// into cached reads. A 2xx reply with an empty body leaves it Unknown, so the next getter call
    /// contacts the server again.
    /// </summary>
    private InstallerIdValidityStatus _installerIdValidityStatus = InstallerIdValidityStatus.Unknown;

    /// <summary>
    /// These start empty so failed registry reads leave a defined value. Verification replaces each
    /// one only with a non-empty server value.
    /// </summary>
    private string _idpConnectionString = string.Empty;
    private string _workspaceKey = string.Empty;
    private string _installerId = string.Empty;

    /// <summary>
    /// Unknown means "not found". GetActivationMechanismAsync prefers the server value and falls
    /// back to the registry one.
    /// </summary>
    private ActivationMechanism _activationMechanismFromServer = ActivationMechanism.Unknown;
    private ActivationMechanism _activationMechanismFromRegistry = ActivationMechanism.Unknown;

    public AgentWorkspaceConfigurationHelper(IUserContextService context, ICommonSettings commonSettings, IRestApiClient apiClient, ILogger logger, IRpcConnectionManager rpcConnectionManager)
    {
        _context = context;
        _apiClient = apiClient;
        _commonSettings = commonSettings;
        _logger = logger;
        _rpcConnectionManager = rpcConnectionManager;
    }

    public InstallerIdValidityStatus InstallerIdValidityStatus => _installerIdValidityStatus;

    public string IdpConnectionString => _idpConnectionString;

    public ActivationMechanism ActivationMechanismFromRegistry => _activationMechanismFromRegistry;

    /// <summary>
    /// The three reads are independent. Each one logs its own failure and keeps its default, so one
    /// missing value does not stop the others.
    /// </summary>
    public void Initialize()
    {
        InitializeInstallerIdFromRegistry();
        InitializeWorkspaceKeyFromRegistry();
        InitializeActivationMechanismFromRegistry();
    }

    private void InitializeInstallerIdFromRegistry()
    {
        try
        {
            // Trimmed because the id is placed directly into the verify URL path.
            _installerId = RegSettings.GetHklmValue(string.Empty, "InstallerId", AppStringConstants.AppName).Trim();
        }
        catch (Exception e)
        {
            _logger.Warning("WorkspaceConfigurationHelperService.InitializeInstallerIdFromRegistry() error " + e.Message);
        }
    }

    private void InitializeWorkspaceKeyFromRegistry()
    {
        try
        {
            _workspaceKey = RegSettings.GetHklmValue(string.Empty, "AgentWorkspaceKey", AppStringConstants.AppName);
            // The placeholder check ignores case. A matching value is cleared to empty, so only a
            // server-supplied key can fill it later.
            if (_workspaceKey.Contains("[AgentWorkspaceKey]", StringComparison.OrdinalIgnoreCase))
            {
                // Indicates installation provisioning has not yet been completed with a valid workspace key.
                _logger.Warning("WorkspaceConfigurationHelperService.InitializeWorkspaceKeyFromRegistry() Installation provisioning not completed, workspaceKey is " + _workspaceKey);
                _workspaceKey = string.Empty;
            }
        }
        catch (Exception e)
        {
            _logger.Warning("WorkspaceConfigurationHelperService.InitializeWorkspaceKeyFromRegistry() error " + e.Message);
        }
    }

    private void InitializeActivationMechanismFromRegistry()
    {
        try
        {
            var activationMechanism = RegSettings.GetHklmValue(string.Empty, "ActivationMechanism", AppStringConstants.AppName);
            // An empty value is thrown and caught just below, which logs it as an error and sets
            // the mechanism to Unknown.
            if (string.IsNullOrEmpty(activationMechanism))
            {
                throw new InvalidActivationMechanismException("could not find value in registry");
            }

            // Parsing ignores case. A name that does not parse leaves the field unchanged and is
            // not logged.
            if (Enum.TryParse<ActivationMechanism>(activationMechanism, true, out var parsedActivationMechanism))
            {
                _activationMechanismFromRegistry = parsedActivationMechanism;
            }
        }
        catch (Exception e)
        {
            _logger.Error("WorkspaceConfigurationHelperService.InitializeActivationMechanismFromRegistry() Fetching activation mechanism from registry failed. Message: " + e.Message + ". Callstack: " + e.StackTrace);
            _activationMechanismFromRegistry = ActivationMechanism.Unknown;
        }
    }

    /// <summary>
    /// Once validity is settled, returns the cached key. Otherwise it verifies, which already
    /// stores any non-empty server key in _workspaceKey. It returns the server key when non-empty,
    /// or else the current field, which may still hold the registry value or be empty. Network and
    /// other errors rethrown by verification are logged here and the field is returned instead.
    /// </summary>
    public async Task<string> GetWorkspaceKeyAsync()
    {
        if (_installerIdValidityStatus != InstallerIdValidityStatus.Unknown)
        {
            return _workspaceKey;
        }

        try
        {
            var response = await VerifyInstallerIdAndGetSettingsAsync();
            var workspaceKey = response?.WorkspaceKey;
            if (!string.IsNullOrEmpty(workspaceKey) && workspaceKey != _workspaceKey)
            {
                _logger.Warning($"Workspace key changed from {_workspaceKey} to {workspaceKey}");
                _workspaceKey = workspaceKey;
            }
            return !string.IsNullOrEmpty(workspaceKey) ? workspaceKey : _workspaceKey;
        }
        catch (Exception e)
        {
            _logger.Error("WorkspaceConfigurationHelperService.GetWorkspaceKeyAsync() Failed to get WorkspaceKey. Message: " + e.Message + ". Callstack: " + e.StackTrace);
            return _workspaceKey;
        }
    }

    /// <summary>
    /// Once validity is settled, returns _activationMechanismFromRegistry; verification overwrites
    /// it with any differing server value, so it reflects the server choice when one arrived.
    /// Otherwise it verifies and returns a known server value. Failing that, it falls back to the
    /// registry value, and throws InvalidActivationMechanismException when both are Unknown.
    /// Example: server Unknown and registry parsed to a known value returns the registry value.
    /// </summary>
    public async Task<ActivationMechanism> GetActivationMechanismAsync()
    {
        if (_installerIdValidityStatus != InstallerIdValidityStatus.Unknown)
        {
            return _activationMechanismFromRegistry;
        }

        try
        {
            var response = await VerifyInstallerIdAndGetSettingsAsync();
            _activationMechanismFromServer = response?.ActivationMechanism ?? ActivationMechanism.Unknown;
            if (_activationMechanismFromServer != ActivationMechanism.Unknown)
            {
                return _activationMechanismFromServer;
            }
        }
        catch (InvalidInstallerIdException e)
        {
            _logger.Error("WorkspaceConfigurationHelperService.GetActivationMechanismAsync() Failed to fetch activation mechanism. Message: " + e.Message + " ");
            _installerIdValidityStatus = InstallerIdValidityStatus.Invalid;
        }
        catch (Exception e)
        {
            _logger.Error("WorkspaceConfigurationHelperService.GetActivationMechanismAsync() Failed to fetch activation mechanism. Message: " + e.Message + ". Callstack: " + e.StackTrace);
        }

        // Reached after a failed or empty verification. Errors other than the throw below have
        // already been logged and swallowed.
        if (_activationMechanismFromServer == ActivationMechanism.Unknown && _activationMechanismFromRegistry == ActivationMechanism.Unknown)
        {
            throw new InvalidActivationMechanismException("Activate Mechanism not found");
        }

        return _activationMechanismFromServer == ActivationMechanism.Unknown ? _activationMechanismFromRegistry : _activationMechanismFromServer;
    }

    /// <summary>
    /// Gets connection string from server against installer ID to populate <c>_idpConnectionString</c>  field.
    /// </summary>
    private async Task<InstallerIdValidationResponse?> VerifyInstallerIdAndGetSettingsAsync()
    {
        // Rejects an empty installer id, then GETs the verify endpoint with the API key. A 404 or
        // IsInstallerIdValid == false marks the id invalid. Otherwise each non-empty server
        // setting is copied into its field and the user context, and the id is marked Valid.
        // Invalid-id failures are swallowed here, setting status Invalid and returning null;
        // network and other errors are logged and rethrown.
        _logger.Information("WorkspaceConfigurationHelperService.VerifyInstallerIdAndGetSettingsAsync() called");
        try
        {
            if (string.IsNullOrEmpty(_installerId))
            {
                _logger.Error("WorkspaceConfigurationHelperService.VerifyInstallerIdAndGetSettingsAsync() Installer Id not found in registry.");
                throw new InvalidInstallerIdException("InstallerId was not found in the registry");
            }

            var response = await _apiClient.GetAsyncWithoutResponseAuth<InstallerIdValidationResponse>(
                    $"/api/installers/{_installerId}/verify?api-version={nameof(VerifyInstallerIdAndGetSettingsAsync).GetApiVersion()}",
                    true,
                    RequestAuthenticationType.ApiKey);
            // 404 is the only status checked. Other statuses fall through to body parsing.
            if (response.StatusCode == (int)HttpStatusCode.NotFound)
            {
                _logger.Error($"WorkspaceConfigurationHelperService.VerifyInstallerIdAndGetSettingsAsync() InstallerId is invalid, status: {response.StatusCode}");
                throw new InvalidInstallerIdException("InstallerId is invalid");
            }

            // With an empty body, everything below is skipped and null is returned without
            // changing the validity status.
            if (!string.IsNullOrEmpty(response.Content))
            {
                var installerIdValidationResponse = JsonSerializer.Deserialize<InstallerIdValidationResponse>(response.Content);
                // Compared with false so a null deserialization result or a null flag is not
                // treated as invalid.
                if (installerIdValidationResponse?.IsInstallerIdValid == false)
                {
                    _logger.Error($"WorkspaceConfigurationHelperService() InstallerId is invalid, status: {response.StatusCode}");
                    throw new InvalidInstallerIdException("InstallerId is Invalid");
                }

                var idpConnectionString = installerIdValidationResponse?.IdpConnectionString;
                if (!string.IsNullOrEmpty(idpConnectionString))
                {
                    _idpConnectionString = idpConnectionString;
                    _context.UpdateContext(ContextType.ProviderConnectionString, idpConnectionString);
                }

                var activationMechanismFromResponse = installerIdValidationResponse?.ActivationMechanism ?? ActivationMechanism.Unknown;
                if (activationMechanismFromResponse != ActivationMechanism.Unknown)
                {
                    _activationMechanismFromServer = activationMechanismFromResponse;
                    _context.UpdateContext(ContextType.ActivationMechanism, activationMechanismFromResponse);
                    // Only a differing value is written back to the registry, so repeated
                    // verifications with the same mechanism do not rewrite it.
                    if (activationMechanismFromResponse != _activationMechanismFromRegistry)
                    {
                        // ActivationMechanism defined in the server overrides the one from registry if exist
                        _activationMechanismFromRegistry = activationMechanismFromResponse;
                        _rpcConnectionManager.WriteActivationMechanismToRegistryAsync(activationMechanismFromResponse.ToString());
                    }
                }

                var workspaceKey = installerIdValidationResponse?.WorkspaceKey;
                if (!string.IsNullOrEmpty(workspaceKey))
                {
                    _workspaceKey = workspaceKey;
                    _context.UpdateContext(ContextType.WorkspaceKey, workspaceKey);
                }

                // Set only after all settings have been applied; from here both getters serve
                // cached values.
                _installerIdValidityStatus = InstallerIdValidityStatus.Valid;
                return installerIdValidationResponse;
            }
        }
        catch (InvalidInstallerIdException e)
        {
            _logger.Error("WorkspaceConfigurationHelperService.VerifyInstallerIdAndGetSettingsAsync() Failed to fetch Installer Id response: " + e.Message + ". Callstack: " + e.StackTrace);
            _installerIdValidityStatus = InstallerIdValidityStatus.Invalid;
        }
        catch (HttpRequestException e)
        {
            _logger.Error("WorkspaceConfigurationHelperService.VerifyInstallerIdAndGetSettingsAsync() Failed to fetch Installer Id response: " + e.Message + ". Callstack: " + e.StackTrace);
            throw;
        }
        catch (Exception e)
        {
            _logger.Error("WorkspaceConfigurationHelperService.VerifyInstallerIdAndGetSettingsAsync() Failed to fetch Installer Id response: " + e.Message + ". Callstack: " + e.StackTrace);
            throw;
        }

        return null;
    }
}
