/*
 * Keeps the signed-in user's context in memory and stores it in the Windows PasswordVault in two
 * formats at once. The current format holds the whole UserContext as JSON, protected with DPAPI
 * for the current Windows user and Base64-encoded, in one entry per product. The older format
 * holds each key as a separate plain entry named elrinex.app.<key>. Initialize loads the
 * current-format entry, migrating old-format entries first when none exists; UpdateContext sets
 * one property and rewrites both formats, and ClearContext removes entries. A single lock
 * serializes these calls, and because Monitor locks are reentrant, Initialize can call
 * ClearContext while holding it.
 */
using System.Collections.Generic;
using static System.Convert;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.UserContext;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl;

public class UserContextService : IUserContextService
{
    /// <summary>
    /// Vault resource names for the current format; GetApplicationIdentifier picks one by product
    /// type, and any other product maps to an empty string.
    /// </summary>
    private const string ApplicationIdentifierAT = "sanasv3.at";
    private const string ApplicationIdentifierNC = "sanasv3.nc";
    /// <summary>
    /// Prefix of old-format entries, each stored as this prefix, a dot and a key, e.g.
    /// elrinex.app.AccessToken.
    /// </summary>
    private const string ApplicationPreviousSchemeIdentifier = "elrinex.app";
    /// <summary>
    /// Old-format keys that belong on AgentTokenConfig rather than on UserContext itself, so
    /// migration collects them into a separate token object.
    /// </summary>
    private readonly List<string> _prevSchemeTokenCredentials = ["AccessToken", "RefreshToken", "AccessTokenExpiry", "RefreshTokenExpiry"];

    private readonly string _userName;
    /// <summary>
    /// Resource name used for reads and writes; empty for products other than AT and NC, which
    /// makes UpdateContext refuse to persist.
    /// </summary>
    private readonly string _applicationIdentifier;
    private readonly ProductType _currentProduct;
    private readonly ILogger _logger;
    private readonly ICommonSettings _commonSettings;
    private readonly Windows.Security.Credentials.PasswordVault _passwordVault;
    private readonly ProductEnvironment _environment;
    /// <summary>
    /// Guards _context and the vault entries; taken by UpdateContext, Initialize and ClearContext.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Replaced by a new instance in Initialize and ClearContext, so a reference obtained earlier
    /// through Context keeps the old object.
    /// </summary>
    private UserContext _context;

    public UserContextService(ILogger logger, IMachineInfoService machineInfoService, ICommonSettings commonSettings)
    {
        _logger = logger;
        _passwordVault = new Windows.Security.Credentials.PasswordVault();
        _userName = machineInfoService.UserName;
        _currentProduct = commonSettings.ProductType;
        _applicationIdentifier = GetApplicationIdentifier(_currentProduct);
        _commonSettings = commonSettings;
        _environment = commonSettings.ProductEnvironment;

        // Starts empty but tagged with the configured environment, which Initialize compares
        // against the stored context.
        _context = new UserContext { ProductEnvironment = _environment };
    }

    public UserContext Context => _context;

    public bool IsAccessTokenValid()
    {
        var dateTimeNow = DateTime.UtcNow;
        var accessTokenExpiryTime = _context.AgentTokenConfig?.AccessTokenExpiry;
        // Inclusive comparison against UtcNow with no Kind conversion, so the expiry is treated as
        // UTC; a missing token config or expiry counts as invalid.
        return accessTokenExpiryTime != null && dateTimeNow <= accessTokenExpiryTime;
    }

    public bool IsRefreshTokenValid()
    {
        var dateTimeNow = DateTime.UtcNow;
        var refreshTokenExpiryTime = _context.AgentTokenConfig?.RefreshTokenExpiry;
        return refreshTokenExpiryTime != null && dateTimeNow <= refreshTokenExpiryTime;
    }

    public void UpdateContext<T>(ContextType key, T value, bool isProductTypeMismatch = false /* on app launch only */, bool persistContext = true)
    {
        lock (_lock)
        {
            try
            {
                /*
                 *  SAN-6107: On Apple we do NOT store them per user;
                 *  UserName is used to avoid prompting the user to approve access to cache 
                 *  on multi-user systems or cases where a single user context exists but the user
                 *  has switched.
                 */
                string applicationIdentifier = isProductTypeMismatch ? GetProductTypeMismatchIdentifier(_commonSettings.ProductType) : _applicationIdentifier;

                // When isProductTypeMismatch is set, the write goes to the other product's
                // resource (AT and NC swapped); an empty identifier in either case stops the
                // update before the in-memory context changes.
                if (string.IsNullOrEmpty(applicationIdentifier))
                {
                    _logger.Error("UserContextService.UpdateContext() Invalid _applicationIdentifier");
                    return;
                }

                _logger.Information($"UserContextService.UpdateContext() key: {key} user: {_userName}");

                // ContextType member names must match UserContext property names exactly, because
                // the key is resolved by name through reflection.
                var property = typeof(UserContext).GetProperty(key.ToString()) 
                    ?? throw new InvalidOperationException($"property `{key}` does not exist");

                // The check uses the static type T, not the runtime value: T must be the property
                // type or derive from it, so an AgentInfo passed as object is rejected.
                if (!property.PropertyType.IsAssignableFrom(typeof(T)))
                {
                    throw new ArgumentException($"Type mismatch for `{key}`; expected {property.PropertyType}`, got `{typeof(T)}`", nameof(value));
                }
                // A null value passes the check and clears the property; the context is still
                // persisted, while the old-format write below rejects null and only logs.
                property.SetValue(_context, value);
                // With persistContext false only memory changes, and the vault keeps the previous
                // context until a later persisting call.
                if (!persistContext)
                    return;

                // The whole context is serialized, not just this key, so changes made earlier with
                // persistContext false are written here too.
                WriteCurrentUserContextToCredentialManager(applicationIdentifier);
                // Runs after the current-format write; its own failures are logged inside it and
                // do not undo that write.
                EnsureOldSchemeCredentialIsUpToDate(key, value);
            }
            catch (Exception ex)
            {
                // Exceptions, including the lookup and type-mismatch errors thrown above, are
                // logged and swallowed, so callers never see them.
                _logger.Error("UserContextService.UpdateContext() " + ex.Message);
            }
        }
    }

    public void Initialize(string userName)
    {
        lock (_lock)
        {
            _logger.Information($"UserContextService.Initialize() Windows user: {userName}, product: {_currentProduct}");

            try
            {
                // Migration runs only when no current-format entry exists for this product, under
                // any user name.
                var savedCredentials = GetCredentialsFromVault();
                if (savedCredentials == null || savedCredentials.Count == 0)
                {
                    EnsureBackwardCompatiblityWithOldScheme();
                }

                // Only logged; execution continues to the vault lookup below.
                if (string.IsNullOrEmpty(_applicationIdentifier))
                {
                    _logger.Error("UserContextService.Initialize() Invalid _applicationIdentifier");
                }

                // A context already populated by the migration above is kept; the vault is read
                // only while no Agent is set.
                if (_context.Agent == null)
                {
                    // Looked up by the userName argument, whereas writes use the user name from
                    // IMachineInfoService; a missing entry ends up in the COMException handler
                    // below.
                    var credential = _passwordVault.Retrieve(_applicationIdentifier, userName);

                    credential.RetrievePassword(); 
                    var encryptedString = credential.Password;
                    // The stored password is Base64 of DPAPI output, so it can only be decoded and
                    // unprotected under the Windows user that wrote it.
                    var decryptedString = Convert.FromBase64String(encryptedString);
                    var decryptedText = UnprotectString(decryptedString);

                    var deserializedContext = JsonSerializer.Deserialize<UserContext>(decryptedText);

                    // Clear stale context from a different environment to avoid token/claims conflicts
                    if (deserializedContext?.ProductEnvironment != _environment)
                    {
                        // A null deserialization result also lands here, because its environment
                        // reads as null and never equals _environment.
                        _logger.Warning($"UserContextService.Initialize() Clearing cached context from a different environment: `{deserializedContext?.ProductEnvironment}`");
                        ClearContext();
                        return;
                    }

                    _context = deserializedContext ?? new UserContext { ProductEnvironment = _environment };
                }
            }
            catch (COMException)
            {
                // A missing vault or entry is expected on first launch and leaves the empty
                // context in place.
                _logger.Warning("UserContextService.Initialize() No credentials vault found, likely a first launch, or cleared by the user");
            }
            catch (Exception ex)
            {
                _logger.Error("UserContextService.Initialize() " + ex.Message);
                // Bad Base64, DPAPI or JSON data removes the stored entries, so the next launch
                // starts from an empty context instead of failing again.
                ClearContext();
            }
        }
    }

    public void ClearContext(bool forceClearOldScheme = false)
    {
        lock (_lock)
        {
            _logger.Information("UserContextService.ClearContext()");

            /*
             *  Clear both new scheme and old scheme
             */
            var credentials = GetCredentialsFromVault();
            // Removes every current-format entry for this product, whatever its user name; a
            // failed removal is logged and the loop continues.
            foreach (var credential in credentials)
            {
                try
                {
                    _passwordVault.Remove(credential);
                }
                catch (Exception ex)
                {
                    _logger.Error("UserContextService.ClearContext() Failed to remove item: " + ex.Message);
                }
            }

            /* SAN-5629 fallback to migrate credentials from old scheme */
            // SAN-6102: We now allow the caller to tell us when we MUST clear the old storage for all cases
            // where a new context is written to
            if (forceClearOldScheme || 
                // SAN-6102: Agent now has no choice, we MUST clear old scheme since it doesn't understand this new storage
                _commonSettings.ProductType == _commonSettings.AgentProductPreference ||
                // SAN-6102: SSO context is ALWAYS written to new storage
                _context.ActivationMechanism == ActivationMechanism.OktaSSO)
            {
                // The old format is removed only when forced, when the product type equals the
                // agent preference, or when the current context uses OktaSSO; that last test reads
                // _context, so it must run before the reset below.
                var schemeCredentials = GetPreviousSchemeCredentialsFromVault();
                foreach (var credential in schemeCredentials)
                {
                    try
                    {
                        _passwordVault.Remove(credential);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("UserContextService.ClearContext() Failed to remove item: " + ex.Message);
                    }
                }
            }

            // Replaces the context with an empty one tagged with the configured environment; this
            // comes last because the OktaSSO test above needs the old context.
            _context = new UserContext { ProductEnvironment = _environment };
            _logger.Information("UserContextService.ClearContext() Cached context cleared successfully");
        }
    }

    /* SAN-5629 fallback to migrate credentials from old scheme */
    private void EnsureBackwardCompatiblityWithOldScheme()
    {
        /* Try reading and writing to old scheme */
        var originalCredentials = GetPreviousSchemeCredentialsFromVault();
        _logger.Information($"UserContextService.EnsureBackwardCompatiblityWithOldScheme() Previous scheme count {originalCredentials.Count}");
        // With nothing to migrate, no current-format entry is written here, and Initialize goes on
        // to its own vault lookup.
        if (originalCredentials.Count == 0)
        {
            _logger.Information("UserContextService.EnsureBackwardCompatiblityWithOldScheme() No previous scheme found");
            return;
        }
        try
        {
            /* Must handle SAN-6102: agent migrating to V3 and Dynamics in SSO mode */
            AgentTokenConfig? tokenConfig = null;

            /* First retrieve the existing AgentToken data from the old scheme */
            foreach (var oldCredential in originalCredentials)
            {
                // Credentials from RetrieveAll come without their password, and RetrievePassword
                // fills in Password before it is read.
                oldCredential.RetrievePassword();

                /*
                 *  Key extractor: split by '.'
                 *  index: 0 = elrinex
                 *         1 = app
                 *         2 = key
                 */
                var key = oldCredential.Resource.Split('.')[2];
                // Index 2 of the dotted resource is the key, e.g. elrinex.app.RefreshToken gives
                // RefreshToken; a key that contains further dots is cut at the first of them.
                PropertyInfo? propertyInfo = null;

                /* Check context type, and use the appropriate context */
                var isTokenConfigProperty = false;
                // Token keys go to an AgentTokenConfig created on first need; any other key is
                // matched against UserContext properties, and names with no matching property are
                // skipped.
                if (_prevSchemeTokenCredentials.Contains(key))
                {
                    tokenConfig ??= new AgentTokenConfig();
                    propertyInfo = tokenConfig.GetType().GetProperty(key);
                    isTokenConfigProperty = true;
                }
                else
                {
                    propertyInfo = _context.GetType().GetProperty(key);
                }

                if (propertyInfo != null)
                {
                    // Conversion is chosen by property type; a failed enum parse or an unsupported
                    // type leaves this null, logs a warning, and null is still assigned.
                    object? value = null;

                    /* Main context leaf properties are often strings, dates, AgentInfo or Enum */
                    if (propertyInfo.PropertyType == typeof(string))
                    {
                        value = oldCredential.Password;
                    }
                    else if (propertyInfo.PropertyType == typeof(ActivationMechanism) &&
                             Enum.TryParse<ActivationMechanism>(oldCredential.Password, true, out var activationMechanism))
                    {
                        value = activationMechanism;
                    }
                    else if (propertyInfo.PropertyType == typeof(AgentInfo))
                    {
                        value = JsonSerializer.Deserialize<AgentInfo>(oldCredential.Password);
                    }
                    else if (propertyInfo.PropertyType == typeof(DateTime?))
                    {
                        // DateTime.TryParse uses the current culture, matching the
                        // culture-dependent ToString used when token values are written to the old
                        // format.
                        value = DateTime.TryParse(oldCredential.Password, out var time) ? time : null;
                    }
                    else
                    {
                        _logger.Warning($"UserContextService.EnsureBackwardCompatiblityWithOldScheme() " +
                                        $"property.Name: {propertyInfo.Name} property.PropertyType: {propertyInfo.PropertyType} not converted correctly");
                    }

                    if (isTokenConfigProperty)
                    {
                        propertyInfo.SetValue(tokenConfig, value);
                    }
                    else
                    {
                        propertyInfo.SetValue(_context, value);
                    }
                    _logger.Information($"UserContextService.EnsureBackwardCompatiblityWithOldScheme() Migrated item: `{key}` to new scheme");
                }
            }

            // Assigned even when null, so a context whose old-format entries hold no token keys
            // ends up with no token config.
            _context.AgentTokenConfig = tokenConfig;

            // Persists the migrated context in the current format; the old entries are left in
            // place.
            WriteCurrentUserContextToCredentialManager(_applicationIdentifier);
        }
        catch (COMException)
        {
            _logger.Warning("UserContextService.EnsureBackwardCompatiblityWithOldScheme() No vault found, likely a first launch, or cleared by the user");
        }
        catch (Exception ex)
        {
            _logger.Error("UserContextService.EnsureBackwardCompatiblityWithOldScheme() " + ex.Message);
        }
    }

    private static byte[] ProtectString(string plainText)
    {
        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
        // CurrentUser scope with no extra entropy: only the same Windows user account can
        // unprotect the data.
        var encryptedData = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
        return encryptedData;
    }

    private static string UnprotectString(byte[] protectedData)
    {
        var unprotectedData = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(unprotectedData);
    }

    private static string GetApplicationIdentifier(ProductType productType)
    {
        return productType switch
        {
            ProductType.AT => ApplicationIdentifierAT,
            ProductType.NC => ApplicationIdentifierNC,
            _ => string.Empty,
        };
    }

    /*
     *  DEBUG allows the same binary to exist and switch various modes of operation
     *  We do not want to cross account but could happily overwrite since this is a local 
     *  user context issue.
     *  WARNING: the caller must ensure that ElrinexCommonSettings has determined _overrideProductType
     */
    private static string GetProductTypeMismatchIdentifier(ProductType currentProduct)
    {
        // Swaps AT and NC so a context can be written under the other product's entry; any other
        // product gives an empty string, which UpdateContext rejects.
        return currentProduct switch
        {
            ProductType.AT => ApplicationIdentifierNC,
            ProductType.NC => ApplicationIdentifierAT,
            _ => string.Empty,
        };
    }

    private List<Windows.Security.Credentials.PasswordCredential> GetCredentialsFromVault()
    {
        // Exact, case-insensitive resource match; entries for every user name are returned.
        return _passwordVault.RetrieveAll().Where(c => c.Resource.Equals(_applicationIdentifier, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /*  SAN-5629 previous elrinex.app.* entries */
    private List<Windows.Security.Credentials.PasswordCredential> GetPreviousSchemeCredentialsFromVault()
    {
        // Prefix match that includes the dot, so a resource named exactly elrinex.app is excluded;
        // the comparison is case-sensitive and culture-sensitive.
        return _passwordVault.RetrieveAll().Where(c => c.Resource.StartsWith($"{ApplicationPreviousSchemeIdentifier}.")).ToList();
    }

    private void WriteCurrentUserContextToCredentialManager(string identifier)
    {
        try
        {
            /*  sanasv3.at or sanasv3.nc entry */
            var contextJson = JsonSerializer.Serialize(_context);
            // Base64 turns the DPAPI bytes into text because vault passwords are strings; the
            // entry is keyed by this resource and the machine user name.
            var encryptedToken = ToBase64String(ProtectString(contextJson));
            _passwordVault.Add(new Windows.Security.Credentials.PasswordCredential(identifier, _userName, encryptedToken));
        }
        catch (Exception ex)
        {
            _logger.Error("UserContextService.WriteCurrentUserContextToCredentialManager() error " + ex.Message);
        }
    }

    /*  SAN-5629 write to old scheme */
    private void EnsureOldSchemeCredentialIsUpToDate<T>(ContextType contextType, T value)
    {
        try
        {
            /* Special handling for given context types */
            ArgumentNullException.ThrowIfNull(value, nameof(value));

            // Agent is stored as JSON, AgentTokenConfig as one entry per property, and
            // Auth0TokenConfig is not written; any other member X is stored as elrinex.app.X
            // holding the value's ToString text.
            switch (contextType)
            {
                case ContextType.Agent:
                    WriteOldSchemeCredentialToCredentialManager("Agent", JsonSerializer.Serialize(value));
                    break;

                // The 'as' cast yields null for any other runtime type, and the null check inside
                // the helper then logs an error.
                case ContextType.AgentTokenConfig:
                    /* Now unpack the (non-hierarchical) keys from the AgentTokenConfig object */
                    UnpackAndStoreAgentTokenConfigInOldSchemeCredential(value as AgentTokenConfig);
                    break;

                case ContextType.Auth0TokenConfig:
                    /* Auth0 is not required */
                    _logger.Warning("UserContextService.EnsureOldSchemeCredentialIsUpToDate() Auth0TokenConfig will not be written to old scheme as it's not required, not an error");
                    break;

                default:
                    WriteOldSchemeCredentialToCredentialManager(contextType.ToString(), value?.ToString() ?? string.Empty);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.Error("UserContextService.WriteCurrentUserContextToCredentialManager() failed to save old scheme credential, " + ex.Message);
        }
    }

    private void UnpackAndStoreAgentTokenConfigInOldSchemeCredential(AgentTokenConfig? tokenConfig)
    {
        /* See SV3 UserContext::UpdateUserContext */
        try
        {
            ArgumentNullException.ThrowIfNull(tokenConfig, nameof(tokenConfig));

            // Every public property of the runtime type is written under its own name, the same
            // name migration looks up on AgentTokenConfig when reading the entry back.
            var properties = tokenConfig.GetType().GetProperties();
            foreach (var propertyInfo in properties)
            {
                var value = propertyInfo.GetValue(tokenConfig);
                var name = propertyInfo.Name;
                // Null values become empty strings, which the writer refuses: that property is
                // skipped with a logged error and the loop continues.
                WriteOldSchemeCredentialToCredentialManager(name, value?.ToString() ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("UserContextService.UnpackAndStoreAgentTokenConfigInOldSchemeCredential() error " + ex.Message);
        }
    }

    private void WriteOldSchemeCredentialToCredentialManager(string key, string value)
    {
        try
        {
            // Empty keys or values are not stored; the exception is caught just below, so this
            // only logs.
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            // For example, key Agent gives resource elrinex.app.Agent, stored as plain text with
            // the machine user name, unlike the DPAPI-protected current format.
            var identifier = $"{ApplicationPreviousSchemeIdentifier}.{key}";
            _passwordVault.Add(new Windows.Security.Credentials.PasswordCredential(identifier, _userName, value));
        }
        catch (Exception ex)
        {
            _logger.Error("UserContextService.WriteOldSchemeCredentialToCredentialManager() error " + ex.Message);
        }
    }
}
