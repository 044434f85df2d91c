/*
 * Decides at startup whether this instance, one of the two products AT and NC, should exit in
 * favour of the other. It weighs whether the launch was automatic, the stored product preference,
 * and whether the other product's executable can be found. Executable paths come from the
 * registry: first an AppExecPath value, then the machine-wide Run value with its quotes stripped.
 * TryHandleApplicationLaunchAndExit starts the other product and closes this one if the start
 * succeeds. Every shutdown is queued on the UI dispatcher, so the caller always gets control back
 * before the app actually closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Elrinex.Desktop.Common.Extensions;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;
using Serilog;

namespace Elrinex.Desktop.App.Services.Impl;

public class AppLaunchManagerService : IAppLaunchManagerService
{
    private readonly ICommonSettings _commonSettings;
    private readonly ITelemetryService _telemetryService;
    private readonly IDispatcher _uiDispatcher;
    private readonly ILogger _logger;
    private readonly VoiceProcessingSpecialization _modelSpecialization;
    private readonly string _appName = string.Empty;
    private readonly ProductType _currentProduct;
    /// <summary>
    /// Stays false until Initialize runs, so IsAutoLaunched only reports the real value after that
    /// call.
    /// </summary>
    private bool _isAutoLaunched = false;

    public AppLaunchManagerService(ICommonSettings commonSettings, ITelemetryService telemetryService, 
         IDispatcher dispatcher, ILogger logger)
    {
        _commonSettings = commonSettings;
        _telemetryService = telemetryService;
        _uiDispatcher = dispatcher;
        _logger = logger;
        // Specialization, product name and product type are read once here, while
        // AgentProductPreference is read from _commonSettings each time it is used, so a
        // preference changed at runtime is seen.
        _modelSpecialization = commonSettings.Specialization;
        _appName = commonSettings.ProductName;
        _currentProduct = commonSettings.ProductType;
    }

    public string CurrentApplication => _appName;

    /// <summary>
    /// Returns true only when a shutdown was queued. For example, NC auto-launched with no
    /// preference and an existing AT executable gives true; AT auto-launched with preference NC and
    /// an NC executable found also gives true. isInstallerLaunch is only logged.
    /// </summary>
    public bool Initialize(bool autoLaunch, bool isInstallerLaunch)
    {
        bool shouldShutdown = false;
        _isAutoLaunched = autoLaunch;
        _logger.Information($"{nameof(AppLaunchManagerService)}.{nameof(Initialize)}() AutoLaunch: {autoLaunch} InstallerLaunch:{isInstallerLaunch}");

        // A manual launch, an empty product name or an Unknown product always lets the app run, so
        // only auto-launches can end in a shutdown.
        if (string.IsNullOrEmpty(_appName) || _currentProduct == ProductType.Unknown || !autoLaunch)
        {
            _logger.Error($"{nameof(AppLaunchManagerService)}.{nameof(Initialize)}() User may proceed.");
            return shouldShutdown;
        }
        
        // Resolved once and reused by the branches below; GetOtherProduct maps AT to NC and NC to
        // AT.
        var otherProductPath = GetApplicationExecutablePath(GetOtherProduct(_currentProduct));
        bool otherProductExists = !string.IsNullOrEmpty(otherProductPath) && File.Exists(otherProductPath);
        
        if (_commonSettings.AgentProductPreference == ProductType.Unknown)
        {
            _logger.Information($"{nameof(AppLaunchManagerService)}.{nameof(Initialize)}() PreferredProduct is invalid.");
            
            //at app launch, the app will check if AT exists (file location) present on the system
            if (_currentProduct == ProductType.NC)
            {
                if (otherProductExists)
                {
                    var atPath = GetApplicationExecutablePath(ProductType.AT);
                    if (!string.IsNullOrEmpty(atPath) && File.Exists(atPath))
                    {
                        _logger.Information($"{nameof(AppLaunchManagerService)}.{nameof(Initialize)}() NC app will shutdown " +
                                            $"since AT exists on the system, and NC was auto-launched.");
                        shouldShutdown = true;
                    }
                }
            }
        }
        else if (!IsCurrentProductPreferred())
        {
            if (otherProductExists)
            {
                _logger.Warning($"{nameof(AppLaunchManagerService)}.{nameof(Initialize)}() Current product is `{_currentProduct}`, preferred product is `{_commonSettings.AgentProductPreference}`"
                                +$" and detected an auto-launch from the OS. App will terminate.");
                shouldShutdown = true;
            }
            else
            {
                _logger.Warning($"{nameof(AppLaunchManagerService)}.{nameof(Initialize)}() Current product `{_currentProduct}` is not the preferred product, " +
                               $"and the preferred `{_commonSettings.AgentProductPreference}` product is not installed.");
            }
           
        }
        else
        {
            _logger.Warning($"{nameof(AppLaunchManagerService)}.{nameof(Initialize)}() Current product is the preferred product, user may proceed.");
        }

        if (shouldShutdown)
        {
            _logger.Information($"{nameof(AppLaunchManagerService)}.{nameof(Initialize)}() Calling Shutdown()");
            Shutdown();
        }

        return shouldShutdown;
    }

    public bool IsAutoLaunched() => _isAutoLaunched;

    /// <summary>
    /// If the other product cannot be found or fails to start, this does nothing and the app keeps
    /// running; for an Unknown product the lookup yields an empty path, so nothing starts.
    /// </summary>
    public void TryHandleApplicationLaunchAndExit() 
    {
        _logger.Information($"{nameof(AppLaunchManagerService)}.{nameof(TryHandleApplicationLaunchAndExit)}() Current Product: {_currentProduct}");
        
        var productToCheck = GetOtherProduct(_currentProduct);
        _logger.Information($"{nameof(AppLaunchManagerService)}.{nameof(TryHandleApplicationLaunchAndExit)}() " +
                            $"Checking if `{productToCheck}` app exists...");
        
        if(LaunchApp(productToCheck))
        {
            _logger.Information($"{nameof(AppLaunchManagerService)}.{nameof(TryHandleApplicationLaunchAndExit)}() Success. App will terminate.");
            Shutdown();
        }
    }

    #region private_methods

    /// <summary>
    /// A product counts as installed only when a path resolves and that file exists, so a stale
    /// registry entry pointing at a deleted file reads as not installed.
    /// </summary>
    public bool IsApplicationInstalled(ProductType productType)
    {
        var appPath = GetApplicationExecutablePath(productType);

        return !string.IsNullOrEmpty(appPath) && File.Exists(appPath);
    }
    
    /// <summary>
    /// The Run value is looked up by the product's display name and returned raw, which may include
    /// quotes and arguments.
    /// </summary>
    private static string GetAppPathFromRunKey(ProductType productType)
    {
        //use the run key approach
        return RegSettings.GetHklmRunValue(GetProductNameFromProductType(productType));
    }
    
    private static string GetAppPathFromRegistryEntry(string productName)
    {
        return RegSettings.GetHklmValue(string.Empty, "AppExecPath", productName);
    }

    /// <summary>
    /// Any product other than AT or NC maps to Unknown, which makes every path lookup return an
    /// empty string.
    /// </summary>
    private static ProductType GetOtherProduct(ProductType currentProduct)
    {
        switch (currentProduct)
        {
            case ProductType.AT:
                return ProductType.NC;
            case ProductType.NC:
                return ProductType.AT;
            default:
                return ProductType.Unknown;
        }
    }
    
    /// <summary>
    /// These names are the registry key and value names both path lookups depend on, so changing
    /// them breaks discovery of installed products.
    /// </summary>
    private static string GetProductNameFromProductType(ProductType productType)
    {
        switch (productType)
        {
            case ProductType.AT:
                return "Elrinex Accent Translator";
            case ProductType.NC:
                return "Elrinex Noise Cancellation";
            default:
                return string.Empty;
        }
    }
    
    private static string GetAppExecutableNameFromProductType(ProductType productType)
    {
        switch (productType)
        {
            case ProductType.AT:
                return "Elrinex.AccentTranslator.exe";
            case ProductType.NC:
                return "Elrinex.NoiseCancellation.exe";
            default:
                return string.Empty;
        }
    }
    
    /// <summary>
    /// Called only after Initialize has ruled out an Unknown preference.
    /// </summary>
    private bool IsCurrentProductPreferred()
    {
        return _commonSettings.AgentProductPreference == _currentProduct;
    }
    
    /// <summary>
    /// Launches the executable of the given product if it is installed.
    /// </summary>
    /// <param name="productToLaunch">the product to launch</param>
    private bool LaunchApp(ProductType productToLaunch)
    {
        // Any exception from the path lookup or from Process.Start is logged and turned into
        // false, so callers then skip the shutdown.
        try
        {
            var appPath = GetApplicationExecutablePath(productToLaunch);
            if (!string.IsNullOrEmpty(appPath) && File.Exists(appPath))
            {
                _logger.Information(
                    $"{nameof(AppLaunchManagerService)}.{nameof(LaunchApp)}() Launching `{appPath}`...");
                // Returns true as soon as the process is started, without waiting for it to
                // initialize.
                Process.Start(appPath);
                
                return true;
            }
        }
        catch (Exception e)
        {
            _logger.Error($"{nameof(AppLaunchManagerService)}.{nameof(LaunchApp)}() error: {e.Message}");
        }

        return false;
    }
    
    private string GetApplicationExecutablePath(ProductType productType)
    {
        try
        {
            string appExecutablePath = string.Empty; 
            // Unknown returns an empty path before any registry access.
            if (productType == ProductType.Unknown)
            {
                return appExecutablePath;
            }
            
            //primary approach is reg entry `AppExecPath` under HKLM Software Elrinex.ai\`ProductName`
            //ProductName is translated from productType using GetProductNameFromProductType()
            appExecutablePath = GetAppPathFromRegistryEntry(GetProductNameFromProductType(productType));
            // An empty or whitespace-only AppExecPath counts as missing and falls through to the
            // Run key.
            if (!string.IsNullOrWhiteSpace(appExecutablePath))
            {
                _logger.Information($"{nameof(AppLaunchManagerService)}.{nameof(GetApplicationExecutablePath)}() AppPath for `{productType}` found -> {appExecutablePath}");
            }
            else
            {
                _logger.Warning($"{nameof(AppLaunchManagerService)}.{nameof(GetApplicationExecutablePath)}() AppPath for `{productType}` from" +
                                $" `HKLM\\Software\\Elrinex.ai` returned was empty or whitespace. Checking HKLM `Run` key...");
                //if AppExecPath entry not found/empty, then respond to what's specified in the `Run` key
                appExecutablePath = GetAppPathFromRunKey(productType);
                // Example: the value "C:\a\b.exe" --x, with the path in double quotes, has its
                // last quote at index 11, so Substring(1, 10) gives C:\a\b.exe. A value with no
                // double quote makes the length negative, so Substring throws and the catch below
                // returns an empty string.
                if (!string.IsNullOrWhiteSpace(appExecutablePath) && appExecutablePath.Length > 1)
                {
                    //for Run key, the path is in the form of `"path\to\app.exe"` - trim first double quote and captures till the last double quote
                    appExecutablePath = appExecutablePath.Substring(1, appExecutablePath.LastIndexOf('\"') - 1);
                    _logger.Information(
                        $"{nameof(AppLaunchManagerService)}.{nameof(GetApplicationExecutablePath)}() AppPath for `{productType}` found -> {appExecutablePath}");
                }
                else
                {
                    _logger.Warning($"{nameof(AppLaunchManagerService)}.{nameof(GetApplicationExecutablePath)}() AppPath for `{productType}` from" +
                                " `Run` returned was empty or whitespace. ");
                }
            }

            // Empty when neither registry source gave a usable value.
            return appExecutablePath;
        }
        catch (Exception e)
        {
            // Lookup errors are only logged; callers see an empty path and treat the product as
            // not installed.
            _logger.Error($"{nameof(AppLaunchManagerService)}.GetAppPath() error: {e}");
        }

        return string.Empty;
    }
    
    private void Shutdown()
    {
        // WPF requires Application.Shutdown to run on the thread that owns the application, so it
        // is queued with BeginInvoke, which also returns before the shutdown runs.
        _uiDispatcher.BeginInvoke(() =>
        {
            Application.Current.Shutdown();
        });
    }

    #endregion
}
