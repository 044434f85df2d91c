/*
 * Wraps the agent REST endpoints (login check, key activation, auto-activation, token
 * reactivation, logout, preferences, heartbeat and compatibility report) and turns their results
 * into AgentStatus values. Most calls that use the access token first run
 * ValidateOrRequestNewAuthorizationTokens. When the access token has lapsed, that method calls
 * ReactivateTokensAsync with the refresh token. Activation-style responses go through
 * ValidateActivationResponse, which uses PopulateAuthResponses to read the concrete response type.
 * It then writes agent info, login id and any tokens into the shared user context, and the product
 * preference into common settings. PATCH results are mapped by GetAgentStatusFromApiResult, which
 * marks the agent disabled on 403 or 404.
 */
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Serilog;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using static Elrinex.Desktop.Common.Helpers.ApiVersionHelper;
using static Elrinex.Desktop.Common.Helpers.Crypto;

namespace Elrinex.Desktop.Common.Services.Impl;

/// <summary>
/// Service to interact with the agent API
/// </summary>
public class AgentService : IAgentService
{
    private readonly ILogger _logger;
    private readonly IRestApiClient _apiClient;
    /// <summary>
    /// Shared user context: read for token validity, login id and workspace key, and written with
    /// agent info, login id and tokens after an accepted activation response.
    /// </summary>
    private readonly IUserContextService _context;

    /// <summary>
    /// Read for the configured product type and product name, and written with the product
    /// preference reported by the server.
    /// </summary>
    private readonly ICommonSettings _commonSettings;

    public AgentService(ILogger logger, IUserContextService userContext,
        IRestApiClient apiClient, ICommonSettings commonSettings, IOfflineActivationCachingService localStorageService)
    {
        _logger = logger;
        _context = userContext;
        _apiClient = apiClient;
        _commonSettings = commonSettings;
    }

    /// <summary>
    /// Posts the request to the isloggedin endpoint and copies the HTTP status code onto the
    /// deserialized body, so callers get both in one object. A missing body is returned as null
    /// without a status code. Any exception is logged and rethrown.
    /// </summary>
    public async Task<IsAgentLoggedInResponse?> IsAgentActivatedAsync(IsAgentLoggedInRequest request)
    {
        _logger.Information("AgentService.IsAgentActivatedAsync() called.");

        try
        {
            // The api-version query value is looked up from the method name string through
            // GetApiVersion, so renaming the method changes the lookup key.
            var response = await _apiClient.PostAsync<IsAgentLoggedInRequest, IsAgentLoggedInResponse>(
                $"/api/Agents/isloggedin?api-version={nameof(IsAgentActivatedAsync).GetApiVersion()}", request);

            var responseObject = response.ResponseData;
            if (responseObject != null)
            {
                responseObject.StatusCode = response.StatusCode;
            }

            return responseObject;
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
            throw;
        }
    }

    /// <summary>
    /// Makes sure the tokens are usable, then posts to the agent's autologin endpoint with the
    /// access token. The response is validated with skipLastLoginCheck set to true, so a product
    /// mismatch throws. Product mismatch and InvalidOperationException always propagate. Any other
    /// failure is logged and yields null, except the AgentAuthorizationException described below.
    /// </summary>
    public async Task<AgentStatus?> AutoActivateAsync(int agentId, AgentAutoAuthenticateRequest request)
    {
        _logger.Information("AgentService.AutoActivateAsync() called.");

        AgentStatus? agentStatus = null;
        try
        {
            await ValidateOrRequestNewAuthorizationTokens(); // added for retriggering incase for the scenario where customer backup file didn't get deleted post revocation

            var response = await _apiClient.PostAsync<AgentAutoAuthenticateRequest, AgentAutoAuthenticateResponse>(
                $"/api/Agents/{agentId}/autologin?api-version={nameof(AutoActivateAsync).GetApiVersion()}",
                request,
                true,
                RequestAuthenticationType.AccessToken);

            agentStatus = ValidateActivationResponse(response, true);
        }
        catch (ProductTypeMismatchException)
        {
            throw;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (AgentAuthorizationException e)
        {
            // This exact text is the one ValidateOrRequestNewAuthorizationTokens throws when both
            // tokens are invalid, and changing either string breaks this routing. The other
            // message it throws ("Unable to reach server") falls to the ignore branch and the
            // method returns null.
            if (e.Message == "Activate user again")
            {
                throw; // This should take user to the activate again. workflow. needed for new installation
            }
            else
            {
                _logger.Debug("AgentService.AutoActivateAsync Ignoring AgentAuthorizationException with " + e.Message);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
        }

        return agentStatus;
    }

    /// <summary>
    /// Posts the activation key with only the path and body. Unlike the other activation paths, it
    /// forwards the request's own SkipLastLoginCheck, so the product mismatch check runs only when
    /// the caller asks for it. Every exception is rethrown; HttpRequestException and
    /// ProductTypeMismatchException are rethrown without logging. Null comes back only when the
    /// client returns no result object.
    /// </summary>
    public async Task<AgentStatus?> ActivateKeyAsync(AgentActivateRequest request)
    {
        _logger.Information("AgentService.ActivateKeyAsync() called.");

        try
        {
            var response = await _apiClient.PostAsync<AgentActivateRequest, AgentActivateResponse>(
                $"/api/Agents/authenticate?api-version={nameof(ActivateKeyAsync).GetApiVersion()}",
                request);

            if (response != null)
            {
                return ValidateActivationResponse(response, request.SkipLastLoginCheck);
            }
        }
        catch (HttpRequestException)
        {
            throw; // Network issue, request key activation again
        }
        catch (ProductTypeMismatchException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
            throw;
        }

        return null;
    }

    /// <summary>
    /// Posts to reauthenticate using the refresh token. When the response reports Success,
    /// ValidateActivationResponse stores the new token set in the context. This method does not
    /// check tokens itself, so being called from ValidateOrRequestNewAuthorizationTokens cannot
    /// loop. Exceptions are logged and rethrown to that caller's caller.
    /// </summary>
    public async Task<AgentStatus?> ReactivateTokensAsync(AgentReactivateRequest request)
    {
        _logger.Information("AgentService.ReactivateTokensAsync() called.");

        try
        {
            var response = await _apiClient.PostAsync<AgentReactivateRequest, AgentReactivateResponse>(
                $"/api/Agents/reauthenticate?api-version={nameof(ReactivateTokensAsync).GetApiVersion()}",
                request,
                true,
                RequestAuthenticationType.RefreshToken);

            if (response != null)
            {
                return ValidateActivationResponse(response, true);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
            throw;
        }

        return null;
    }

    /// <summary>
    /// Sends a PATCH to the logout endpoint with the access token and maps the boolean result
    /// through GetAgentStatusFromApiResult. Unlike the preferences, heartbeat and report calls, it
    /// does not run ValidateOrRequestNewAuthorizationTokens first. Failures are logged and give
    /// null.
    /// </summary>
    public async Task<AgentStatus?> DeactivateAsync(int agentId, AgentDeactivateRequest request)
    {
        _logger.Information("AgentService.DeactivateAsync() called.");

        try
        {
            var response = await _apiClient.PatchAsyncWithoutResponseAuth<AgentDeactivateRequest, bool>(
                $"/api/Agents/{agentId}/logout?api-version={nameof(DeactivateAsync).GetApiVersion()}",
                request,
                true, RequestAuthenticationType.AccessToken);

            _logger.Information("AgentService.DeactivateAsync() success.");
            return GetAgentStatusFromApiResult(response);
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message);
        }
        finally
        {
            // Runs on success and on failure alike, after the return value or exception has been
            // decided.
            _logger.Information("AgentService.DeactivateAsync(), deactivating the session.");
        }

        return null;
    }

    /// <summary>
    /// Refreshes tokens if needed, then PATCHes the preferences. The token step sits inside the
    /// try, so an AgentAuthorizationException from it is also caught, and every error becomes a
    /// logged null rather than an exception.
    /// </summary>
    public async Task<AgentStatus?> UpdatePreferencesAsync(int agentId, AgentPreferencesUpdateRequest request)
    {
        _logger.Information("AgentService.UpdatePreferencesAsync() called");
        try
        {
            await ValidateOrRequestNewAuthorizationTokens();
            var response = await _apiClient.PatchAsyncWithoutResponseAuth<AgentPreferencesUpdateRequest, bool>(
                $"/api/Agents/{agentId}/preferences?api-version={nameof(UpdatePreferencesAsync).GetApiVersion()}",
                request,
                true, RequestAuthenticationType.AccessToken);

            return GetAgentStatusFromApiResult(response);
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
        }

        return null;
    }

    /// <summary>
    /// Network failures (HttpRequestException), including those raised during token reactivation,
    /// propagate so the caller can tell an unreachable server from other problems. Every other
    /// error, including AgentAuthorizationException from the token step, is logged and returns
    /// null.
    /// </summary>
    public async Task<AgentStatus?> HeartbeatAsync(int agentId, AgentHeartbeatRequest request)
    {
        _logger.Information("AgentService.HeartbeatAsync() called");

        try
        {
            // Re-trigger to avoid HB API failure even if reactivate was successful in worker.
            await ValidateOrRequestNewAuthorizationTokens();
            var response = await _apiClient.PostAsync<AgentHeartbeatRequest, AgentHeartbeatResponse>(
                $"/api/Agents/{agentId}/heartbeat?api-version={nameof(HeartbeatAsync).GetApiVersion()}",
                request,
                true,
                RequestAuthenticationType.AccessToken);

            return ValidateHeartbeatResponse(response);
        }
        catch (HttpRequestException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
        }

        return null;
    }

    /// <summary>
    /// A null report is rejected before any token work or request. Otherwise the report is PATCHed
    /// with the access token and mapped like the other PATCH calls. Every exception, network ones
    /// included, is logged and turns into null, so nothing reaches the caller.
    /// </summary>
    public async Task<AgentStatus?> UpdateCompatibilityReportAsync(int agentId, OverallCompatibilityReport report)
    {
        try
        {
            if (report == null)
            {
                _logger.Error("AgentService.UpdateCompatibilityReportAsync() Unable to send compatibility report because it is null");
                return null;
            }

            await ValidateOrRequestNewAuthorizationTokens();
            var response = await _apiClient.PatchAsyncWithoutResponseAuth<OverallCompatibilityReport, RestApiResult>(
                $"/api/agents/{agentId}/icp?api-version={nameof(UpdateCompatibilityReportAsync).GetApiVersion()}", report, true, RequestAuthenticationType.AccessToken);
            return GetAgentStatusFromApiResult(response);
        }
        catch (HttpRequestException ex)
        {
            _logger.Error(ex.Message ?? "");
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message ?? "");
        }

        return null;
    }

    /// <summary>
    /// Returns at once while the access token is valid. When only the refresh token is valid, it
    /// builds a reactivation request from the context's LoginId and WorkspaceKey and calls
    /// ReactivateTokensAsync, which stores the new tokens. A null status there throws "Unable to
    /// reach server"; with both tokens invalid it throws "Activate user again". Exceptions from
    /// ReactivateTokensAsync pass through unchanged.
    /// </summary>
    public async Task ValidateOrRequestNewAuthorizationTokens()
    {
        if (_context.IsAccessTokenValid())
        {
            return;
        }

        if (_context.IsRefreshTokenValid())
        {
            _logger.Information("AgentService.ValidateOrRequestNewAuthorizationTokens() Access token is expired, requesting re-authorization...");
            var request = new AgentReactivateRequest
            {
                LoginId = _context.Context.LoginId!,
                WorkspaceKey = _context.Context.WorkspaceKey,
            };

            var status = await ReactivateTokensAsync(request);
            if (status == null)
            {
                _logger.Error("AgentService.ValidateOrRequestNewAuthorizationTokens() Failed to re-authorize, sign-in again");
                throw new AgentAuthorizationException("Unable to reach server", false);
            }
        }
        else
        {
            _logger.Error("AgentService.ValidateOrRequestNewAuthorizationTokens() All tokens expired, sign-in again");
            throw new AgentAuthorizationException("Activate user again", false);
        }
    }

    /// <summary>
    /// Starts from an enabled, successful status and downgrades it. Any non-success result clears
    /// ActionResult, and 403 or 404 also sets IsDisabled. Example: a 500 result gives ActionResult
    /// false and IsDisabled false; a 404 gives ActionResult false and IsDisabled true; a 200 keeps
    /// both defaults.
    /// </summary>
    internal AgentStatus GetAgentStatusFromApiResult(RestApiResult result)
    {
        var status = new AgentStatus
        {
            IsDisabled = false,
            ActionResult = true
        };

        // Converted from the raw integer before the success check, so the status code is set on
        // every path.
        status.StatusCode = IRestApiClient.GetHttpResponseCode(result.StatusCode);
        if (!result.IsSuccess)
        {
            status.ActionResult = false;
            if (result.StatusCode is 403 or 404)
            {
                status.IsDisabled = true;
                _logger.Information($"status code from backend is {result.StatusCode}, logging out user.");
            }
        }

        return status;
    }

    /// <summary>
    /// Maps the heartbeat body to an AgentStatus by copying IsDisabled and AppConfig, with
    /// ActionResult taking the response's IsLoginExpired value. A null body or any exception during
    /// mapping yields null.
    /// </summary>
    internal AgentStatus? ValidateHeartbeatResponse(AuthenticatedApiResult<AgentHeartbeatResponse> responseObject)
    {
        try
        {
            var response = responseObject.ResponseData;
            if (response == null)
            {
                return null;
            }

            var jsonString = Crypto.SerializeInOrder(response);
            var data = System.Text.Encoding.UTF8.GetBytes(jsonString);

            return new AgentStatus
            {
                IsDisabled = response.IsDisabled,
                AppConfig = response.AppConfig!,
                ActionResult = response.IsLoginExpired,
            };
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
        }

        return null;
    }

    /// <summary>
    /// validates if product type received is the same as the the one set to be used by agent.
    /// </summary>
    private AgentStatus? ValidateActivationResponse<T>(AuthenticatedApiResult<T> response, bool skipLastLoginCheck)
    {
        // Works in a fixed order. It extracts the fields, then returns a bare status when there is
        // no AgentInfo, or a disabled status when the server disabled the agent. Otherwise it
        // saves the product preference, decides the mismatch, stores agent info, login id and
        // tokens in the context, and only then throws on a mismatch. So the context is updated
        // even for a rejected key, with the mismatch flag passed along to UpdateContext.
        try
        {
            var responseData = response.ResponseData;
            bool responseContainsTokens = false;
            bool isLoggedIn = false;
            bool isSessionCheck = false;
            ProductType productType = ProductType.Unknown;
            string? lastMachineUsed = null;
            AgentInfo? agentInfo = null;
            bool? isAutoUserNew = null;

            // Fills these locals by ref from whichever concrete response type arrived. An
            // unrecognised type leaves every default, so agentInfo stays null and the bare-status
            // branch below is taken.
            PopulateAuthResponses(responseData, ref responseContainsTokens, ref isLoggedIn, ref isSessionCheck, ref productType, ref lastMachineUsed, ref agentInfo, ref isAutoUserNew);

            // Only the status code is carried back; IsDisabled, ActionResult and the other flags
            // keep the AgentStatus defaults.
            if (agentInfo == null)
            {
                return new AgentStatus
                {
                    StatusCode = response.StatusCode
                };
            }

            var agentStatus = new AgentStatus
            {
                IsDisabled = true, // By default disable agent 
                ActionResult = true, // Success by default
                LastMachineUsed = lastMachineUsed,
                IsSessionCheck = isSessionCheck,
                IsLoggedIn = isLoggedIn,
                ProductType = productType,
                StatusCode = response.StatusCode
            };

            // A server-disabled agent returns before anything is stored, keeping IsDisabled true
            // and Agent unset.
            if (agentInfo.IsDisabled)
            {
                return agentStatus;
            }

            var productTypeMismatch = false;
            // An Unknown product type leaves any previously saved preference in place.
            if (productType != ProductType.Unknown)
            {
                _commonSettings.AgentProductPreference = productType;
            }

            // Only checked when skipLastLoginCheck is true. AutoActivateAsync and
            // ReactivateTokensAsync always pass true, and ActivateKeyAsync passes the request
            // flag. Example: settings say product A, the response says B, and the flag is true, so
            // this is a mismatch. An Unknown response also differs from a known configured type
            // and counts as a mismatch.
            if (skipLastLoginCheck && productType != _commonSettings.ProductType)
            {
                productTypeMismatch = true;
            }

            // store agent info to context and registry
            _context.UpdateContext(ContextType.Agent, agentInfo, productTypeMismatch);
            _context.UpdateContext(ContextType.LoginId, agentInfo.LoginId, productTypeMismatch);

            // Set only when an activate or reactivate response reported Success. The as-cast gives
            // null for a response that is not an AgentReactivateResponse, and then all four token
            // fields are null.
            if (responseContainsTokens)
            {
                var tokenResponse = responseData as AgentReactivateResponse;
                var tokenConfig = new AgentTokenConfig
                {
                    AccessToken = tokenResponse?.AccessToken,
                    AccessTokenExpiry = tokenResponse?.AccessTokenExpiry,
                    RefreshToken = tokenResponse?.RefreshToken,
                    RefreshTokenExpiry = tokenResponse?.RefreshTokenExpiry
                };

                _context.UpdateContext(ContextType.AgentTokenConfig, tokenConfig, productTypeMismatch);
            }

            _logger.Information($"AgentService.ValidateActivationResponse() Credentials were stored for agent: `{agentInfo.LoginId}`, ProductType: `{productType}`");

            if (productTypeMismatch)
            {
                _logger.Error("AgentService.ValidateActivationResponse() ProductType mismatch. User key is not valid for current product: `" + _commonSettings.ProductName + "`");
                throw new ProductTypeMismatchException("Activation key invalid for this product");
            }

            // Reached only after the context has been updated with no mismatch, so the agent is
            // reported enabled and attached.
            agentStatus.IsDisabled = false;
            agentStatus.Agent = agentInfo;
            return agentStatus;
        }
        catch (ProductTypeMismatchException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.Error("AgentService.ValidateActivationResponse() " + e.Message);
            throw;
        }
    }

    /// <summary>
    /// Dispatches on the runtime type of the response. Activate and reactivate responses always
    /// copy product type and agent info. They copy session-check, logged-in and last-machine
    /// details only when Success is false, and mark tokens present otherwise; activate also records
    /// isAutoUserNew. Auto-authenticate responses supply only agent info and product type, so no
    /// tokens are stored from them. Any other type leaves every ref unchanged.
    /// </summary>
    private void PopulateAuthResponses<T>(
          T responseData,
          ref bool responseContainsTokens,
          ref bool isLoggedIn,
          ref bool isSessionCheck,
          ref ProductType productType,
          ref string? lastMachineUsed,
          ref AgentInfo? agentInfo,
          ref bool? isAutoUserNew
        )
    {
        switch (responseData)
        {
            case AgentActivateResponse key:
                productType = key.ModelType;
                agentInfo = key.AgentInfo;
                if (key.Success == false)
                {
                    isSessionCheck = key.IsSessionCheck;
                    isLoggedIn = key.IsLoggedIn;
                    lastMachineUsed = key.LastMachine;
                    isAutoUserNew = key.IsAutoUserNew;
                    _logger.Information($"Is this Auto User new: {isAutoUserNew}");
                }
                else
                {
                    responseContainsTokens = true;
                }

                break;
            case AgentReactivateResponse agent:
                productType = agent.ModelType;
                agentInfo = agent.AgentInfo;
                if (agent.Success == false)
                {
                    isSessionCheck = agent.IsSessionCheck;
                    isLoggedIn = agent.IsLoggedIn;
                    lastMachineUsed = agent.LastMachine;
                }
                else
                {
                    responseContainsTokens = true;
                }

                break;
            case AgentAutoAuthenticateResponse auto:
                agentInfo = auto.AgentInfo;
                productType = auto.ModelType;

                break;
            default:
                return;
        }
    }
}
