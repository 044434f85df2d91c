/*
 * Runs an OpenID Connect login against the configured Auth0 tenant using the system browser and a
 * local callback listener. Initialize builds one OidcClient with DPoP; it must run before
 * BeginLoginAsync or LogoutAsync, which otherwise fail on a null client. BeginLoginAsync prepares
 * the authorize request and keeps its state in a field, then opens the start URL. It then waits
 * for SingleSignOnCallbackHelper to hand back the redirect URL, which is exchanged for tokens
 * using that same state. Login errors come back as an error LoginResult rather than being thrown.
 */
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models.Authorization;
using Serilog;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.DPoP;
using System.Diagnostics;

namespace Elrinex.Desktop.Common.Services.Impl;

public class SingleSignOnProviderService : ISingleSignOnProviderService
{
    private readonly ILogger _logger;
    private readonly ICommonSettings _commonSettings;

    private OidcClient? _oidcClient;
    /// <summary>
    /// Links a login start to its callback; it is cleared on failure and on logout.
    /// </summary>
    private AuthorizeState? _authorizeState;

    /// <summary>
    /// Makes Initialize run once; later calls keep the first client even if the settings have
    /// changed.
    /// </summary>
    private bool _initialized = false;

    public SingleSignOnProviderService(ILogger logger, ICommonSettings commonSettings)
    {
        _logger = logger;
        _commonSettings = commonSettings;
    }

    public void Initialize()
    {
        _logger.Information("SingleSingOnProviderService.Initialize()");

        if (_initialized)
            return;

        // get the config for the current environment
        Auth0EnvironmentConfig config = Auth0Settings.GetAuth0Config(_commonSettings.ProductEnvironment);

        // create the options
        OidcClientOptions options = new OidcClientOptions
        {
            Authority = config.Auth0Domain,
            ClientId = config.Auth0ClientId,
            Scope = config.Auth0Scope,
            RedirectUri = Auth0Settings.GetAuth0RedirectScheme(_commonSettings.ProductType),
            LoadProfile = true
        };

        // configure dpop
        var jwk = JsonWebKeys.CreateRsaJson("PS256");
        options.ConfigureDPoP(jwk);

        // create the client
        _oidcClient = new OidcClient(options);

        _logger.Information($"SingleSingOnProviderService.Initialize() client configured, DPoP: {!string.IsNullOrEmpty(jwk)}");

        _initialized = true;
    }

    public async Task<LoginResult> BeginLoginAsync(string idpConnectionString)
    {
        try
        {
            _logger.Information($"SingleSingOnProviderService.BeginLoginAsync(providerString: {idpConnectionString})");

            if (_oidcClient is null)
                throw new InvalidOperationException("client is null");

            var parameters = new Parameters();
            // The connection parameter is passed through to the authorize request to select the
            // identity provider connection.
            parameters.Add("connection", idpConnectionString);

            _authorizeState = await _oidcClient.PrepareLoginAsync(parameters, CancellationToken.None);

            // launch the browser to get to the SSO sign in page
            _logger.Information("SingleSignOnProviderService.BeginLoginAsync() Launching browser...");
            await LaunchBrowser(_authorizeState.StartUrl);

            // receive the callback and wait for result
            return await ReceiveSignInCallbackAsync();
        }
        catch (Exception ex)
        {
            // Any failure, including a missing client, becomes an error result carrying the
            // exception message, and the half-started state is dropped.
            _logger.Error($"SingleSignOnProviderService.BeginLoginAsync() error {ex.Message}");
            _authorizeState = null;
            return new LoginResult(ex.Message);
        }
    }

    public async Task LogoutAsync()
    {
        try
        {
            _logger.Information("SingleSingOnProviderService.LogoutAsync()");

            if (_oidcClient is null)
                throw new InvalidOperationException("client is null");

            await _oidcClient.LogoutAsync();
        }
        catch (Exception ex)
        {
            _logger.Error($"SingleSignOnProviderService.LogoutAsync() error {ex.Message}");
        }
        finally
        {
            _authorizeState = null;
        }
    }

    /// <summary>
    /// Waits until the helper's server returns. An empty URL becomes an error result; otherwise the
    /// response is validated against the state saved by BeginLoginAsync.
    /// </summary>
    private async Task<LoginResult> ReceiveSignInCallbackAsync()
    {
        _logger.Information("SingleSingOnProviderService.ReceiveSignInCallbackAsync()");

        if (_authorizeState is null || _oidcClient is null)
            throw new InvalidOperationException("_authorizeState or _oidClient is null");

        _logger.Information($"SingleSignOnProviderService.ReceiveSignInCallbackAsync() Initializing Callback, state: {_authorizeState.State}");

        // start the server that listens for a callback
        var singleSignOnCallbackHelper = new SingleSignOnCallbackHelper(_logger, _commonSettings.ProductType);
        string callbackUrl = await singleSignOnCallbackHelper.RunServer();

        // process the URL callback
        if (!string.IsNullOrEmpty(callbackUrl))
        {
            return await _oidcClient.ProcessResponseAsync(callbackUrl, _authorizeState);
        }
        else
        {
            return new LoginResult("callback is empty");
        }
    }

    /// <summary>
    /// Opens the URL with the shell's default handler. Failures are only logged, so BeginLoginAsync
    /// still goes on to wait for a callback.
    /// </summary>
    private Task LaunchBrowser(string url)
    {
        try
        {
            _logger.Information("SingleSingOnProviderService.LaunchBrowser()");

            var psi = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            _logger.Error($"SingleSignOnProviderService.LaunchBrowser() error {ex.Message}");
        }

        return Task.CompletedTask;
    }
}
