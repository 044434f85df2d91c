/*
 * Adds app-level login state on top of the provider service. Initialize must run first with the
 * identity provider connection string. LoginAsync checks the callback protocol registration, runs
 * the browser login, brings the main window back to the front through the messenger, and turns the
 * result into an Auth0UserInfo. LogoutAsync signs out of the provider only when a login happened
 * and a token config is stored, and it clears the logged-in flag whatever the outcome.
 */
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models.Authorization;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl;

public class SingleSignOnService : ISingleSignOnService
{
	private readonly ILogger _logger;
	private readonly IUserContextService _context;
	private readonly ISingleSignOnProviderService _singleSignOnProviderService;
	private readonly ICommonSettings _commonSettings;

	private string _idpConnectionString;

	private bool _initialized;
	private bool _isLoggedIn;

	public SingleSignOnService(ILogger logger, IUserContextService context, IMessenger messenger, ISingleSignOnProviderService singleSignOnProviderService, ICommonSettings commonSettings)
	{
		_logger = logger;
		_context = context;
		_singleSignOnProviderService = singleSignOnProviderService;
		_commonSettings = commonSettings;
		Messenger = messenger;
	}

	public bool IsLoggedIn => _isLoggedIn;
	protected IMessenger Messenger { get; }

	public void Initialize(string idpConnectionString)
	{
		_logger.Information("SingleSignOnService.Initialize()");
		// Once initialized, later calls return here even when given a different connection string.
		if (_initialized)
		{
			return;
		}

		if (string.IsNullOrEmpty(idpConnectionString))
		{
			throw new SingleSignOnFailedException("idpConnectionString is required", false, true);
		}

		_idpConnectionString = idpConnectionString;

		try
		{
			_singleSignOnProviderService.Initialize();
		}
		catch (Exception ex)
		{
			// The flag stays false, so a later call can retry initialization.
			_initialized = false;
			throw new SingleSignOnFailedException(ex.Message, false, false);
		}

		// mark we are initialized
		_initialized = true;
	}

	public async Task LogoutAsync()
	{
		try
		{
			_logger.Information("SingleSignOnService.LogoutAsync()");

			if (!_isLoggedIn)
			{
				return;
			}

			if (_context.Context.Auth0TokenConfig == null)
			{
				_logger.Error("SingleSignOnService.LogoutAsync() stored token config is null");
				return;
			}

			await _singleSignOnProviderService.LogoutAsync();
		}
		catch (Exception ex)
		{
			_logger.Warning($"SingleSignOnService.LogoutAsync() Could not logout of the provider {ex.Message}");
		}
		finally
		{
			// Runs on every path, including the early returns, so a failed or skipped provider
			// logout still marks the service as logged out.
			_isLoggedIn = false;
		}
	}

	public async Task<Auth0UserInfo> LoginAsync()
	{
		_logger.Information("SingleSignOnService.LoginAsync()");

		if (!RegistryHelper.EnsureSignOnCallbackProtocolRegistered(_commonSettings.ProductType, _commonSettings.ProductName))
		{
			throw new ElrinexProtocolNotFoundException("Missing protocol", Auth0Settings.GetAuth0CallbackScheme(_commonSettings.ProductType));
		}

		if (string.IsNullOrEmpty(_idpConnectionString))
		{
			throw new SingleSignOnFailedException("Could not get settings from server", true, true);
		}

		var loginResult = await _singleSignOnProviderService.BeginLoginAsync(_idpConnectionString);
		// Sent before the result is checked, so the window is refocused after failed logins too.
		Messenger.Send(new BringMainWindowToFocusMessage());

		if (loginResult.IsError)
		{
			throw new SingleSignOnFailedException(loginResult.Error, false, false);
		}

		_isLoggedIn = true;

		// create the user info
		var userInfo = Auth0UserInfo.FromLoginResult(loginResult, _commonSettings.Auth0NamespaceUrl);

		_logger.Information($"SingleSignOnService.LoginAsync() Got user:");
		// Falls back from the metadata user id to the profile id, then to an empty string.
		_logger.Information($"  UserId:         {userInfo.Metadata?.UserId ?? userInfo.UserProfile?.ElrinexId ?? string.Empty}");
		_logger.Information($"  User Type:      {userInfo.Metadata?.ElrinexUserType}");
		_logger.Information($"  Team name:      {userInfo.Metadata?.ElrinexTeam}");
		_logger.Information($"  Workspacekey:   {userInfo.Metadata?.ElrinexWorkspaceKey}");
		_logger.Information($"  Auth0Id:        {userInfo.UserProfile?.Auth0UserId}");

		return userInfo;
	}
}
