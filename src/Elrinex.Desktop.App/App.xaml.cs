/*
 * Boots the WPF desktop application: a static generic host registers the services, windows and
 * view models, and OnStartup drives launch through startup-argument handling, single-instance
 * enforcement, host start, telemetry and showing the main window. Named global mutexes allow one
 * main instance, one sign-on callback forwarder and one duplicate-instance dialog at a time. A
 * sign-on callback launch forwards the authorization response to the running process and then
 * exits. Services come from the host through the static GetService helpers and are cached in
 * fields that OnExit, the exception handlers and the background shutdown listener read later.
 * OnExit unwinds startup: it releases the instance mutex, reports exit telemetry, queues audio and
 * telemetry cleanup, then stops and disposes the host.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Duende.IdentityModel.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Elrinex.Desktop.App.Helpers;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.App.Services;
using Elrinex.Desktop.App.Services.Impl;
using Elrinex.Desktop.App.ViewModels;
using Elrinex.Desktop.App.Views;
using Elrinex.Desktop.Common;
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Extensions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Helpers.Api;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models.Compatibility.Checkers;
using Elrinex.Desktop.Common.Models.Installer;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Rpc.Client;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Elrinex.Desktop.App
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// The Global\ prefix puts these kernel object names in the machine-wide namespace, so the
        /// mutexes and the shutdown event are shared by processes in every Windows session.
        /// </summary>
        private const string AppStarterHelpMutexName = "Global\\Elrinex_fc94132a6b434d798b113963ea82f9a2";
        private const string AppErrorDialogMutexName = "Global\\Elrinex_fc94132a6b434d798b113963ea82f000";
        private const string GracefulShutdownEventName = "Global\\GracefulShutdownEvent_fc94132a6b434d798b113963ea82f955";
        private const string CallbackInstanceMutexName = "Global\\Elrinex_8b106f9a-e68d-4812-bb73-2ed501942f36";
        /// <summary>
        /// Arguments matching any of these, compared case-insensitively, make the instance print
        /// version JSON to an attached console and exit without showing a window.
        /// </summary>
        private static readonly string[] _commandLineFlags = { "version", "--version", "-v" };
        /// <summary>
        /// Held for the life of the main instance; a second launch that fails to acquire it takes
        /// the duplicate-instance path in OnStartup and shuts down.
        /// </summary>
        private Mutex? _elrinexAppInstanceMutex;
        /// <summary>
        /// Held only while a sign-on callback launch forwards its URI, so two callback launches
        /// cannot forward at once.
        /// </summary>
        private Mutex? _elrinexCallbackInstanceMutex;
        /// <summary>
        /// Lets only one duplicate launch show the already-running message or bring the existing
        /// window forward.
        /// </summary>
        private Mutex? _dialogMutex;

        private Thread? _shutdownListener;

        /// <summary>
        /// Set only when the main instance mutex could not be acquired; OnExit reads it so a
        /// duplicate instance does not unplug audio devices that the running instance owns.
        /// </summary>
        private bool _hasSingleInstanceAppMutexInitFailed;
        /// <summary>
        /// Set by OnSessionEnding or OnExit so that a single ApplicationExitEvent is logged per
        /// run.
        /// </summary>
        private bool _hasSubmittedAppExitEvent;
        /// <summary>
        /// True when the --installer argument was passed; it changes the duplicate-instance
        /// handling and suppresses the dispatcher error dialog.
        /// </summary>
        private bool _isInstallerLaunched;
        private ILogger? _logger;
        private ITelemetryService? _telemetryService;
        private ITelemetrySession? _appRunTelemetrySession;
        private IThreadDispatcher? _threadDispatcher;
        private IAudioDiscoveryService? _audioDiscoveryService;
        private IAudioDeviceConfigurationManager? _audioDeviceConfigurationManager;
        private IAgentActivationService? _agentActivationService;
        private ICommonSettings? _commonSettings;
        
        /// <summary>
        /// Maps each provisioning stage to the user-facing notification text, including the
        /// retry-on-next-startup messages for stages that are still pending.
        /// </summary>
        private static readonly Dictionary<InstallationProvisioningStage, string> _provisioningStageNotificationMessages = new()
        {
            { InstallationProvisioningStage.Pending, "Installation provisioning still in progress. Retrying on next app startup" },
            { InstallationProvisioningStage.ProvisioningCompleted, "Installation provisioning completed" },
            { InstallationProvisioningStage.InstallerIdValidationPending, "Installer Id validation pending. Retrying on next app startup" },
            { InstallationProvisioningStage.PublishingEventToAppInsightsPending, "Publishing event to application insights pending. Retrying on next app startup" },
            { InstallationProvisioningStage.PublishingInstallationStatusPending, "Publishing installation status pending. Retrying on next app startup" },
        };

        /// <summary>
        /// Built once in the static initializer, so every static GetService call resolves from this
        /// single container; services are only started later, by StartAsync in OnStartup.
        /// </summary>
        private static readonly IHost _host = Host
        .CreateDefaultBuilder()
        .UseContentRoot(AppContext.BaseDirectory)
        .ConfigureServices((context, services) =>
        {
            services.AddSingleton<MainWindow>();
            services.AddSingleton<MainWindowViewModel>();
            services.AddTransient<NpsSurveyWindow>();
            services.AddTransient<NpsSurveyViewModel>();

            services.AddSingleton<ICommonSettings, CommonSettings>();
            // The factory runs at first resolution, after _host has been assigned, so the
            // GetService call inside InitializeApplicationLogger can reach the container.
            services.AddSingleton(serviceProvider => InitializeApplicationLogger());
            services.AddSingleton<ITelemetryService, AppInsightsTelemetryService>();
            services.AddSingleton<IMessenger, StrongReferenceMessenger>();
            services.AddSingleton<IAgentService, AgentService>();
            services.AddSingleton<INpsSurveyManagerService, NpsSurveyManagerService>();
            services.AddSingleton<IWindowFactory, WindowFactory>();
            services.AddSingleton<IUserContextService, UserContextService>();
            services.AddSingleton<IAgentActivationService, AgentActivationService>();
            services.AddSingleton<IOfflineActivationCachingService, OfflineActivationCachingService>();
            services.AddSingleton<IOfflineActivationTimerService, OfflineActivationTimerService>();
            services.AddSingleton<IAudioDeviceService, AudioDeviceService>();
            services.AddSingleton<IAudioPipelineService, AudioPipelineService>();
            services.AddSingleton<IAppBootstrapperService, AppBootstrapperService>();
            services.AddSingleton<IModelLocationService, ModelLocationService>();
            services.AddSingleton<IModelService, ModelService>();
            services.AddSingleton<IDateTimeService, DateTimeService>();
            services.AddSingleton<IMachineInfoService, MachineInfoService>();
            services.AddSingleton<IAudioDiscoveryService, AudioDiscoveryService>();
            services.AddSingleton<IWindowsSessionService, WindowsSessionService>();
            services.AddSingleton<ISynthesisAvailabilityService, SynthesisAvailabilityService>();
            services.AddSingleton<ICallTrackingService, CallTrackingService>();
            services.AddSingleton<IPowerStatusService, PowerStatusService>();
            services.AddSingleton<IPerformanceCounterService, PerformanceCounterService>();
            services.AddSingleton<IProcessSamplesMonitor, ProcessSamplesMonitor>();
            services.AddSingleton<IConverterEngine, ConverterEngine>();
            services.AddSingleton<IFeedbackService, FeedbackService>();
            services.AddSingleton<IFeedbackFileService, FeedbackFileService>();
            services.AddSingleton<IRestApiClient, RestApiClient>();
            services.AddSingleton<ITelemetryFeedbackService, TelemetryFeedbackService>();
            services.AddSingleton<IAppTimingService, AppTimingService>();
            services.AddSingleton<IProcessFactory, ProcessFactory>();
            // The telemetry session is created lazily: StartSession runs on the first resolution
            // of ITelemetrySession, which happens in OnStartup just before the start event is
            // logged, and the same session is reused afterwards.
            services.AddSingleton(serviceProvider => serviceProvider.GetRequiredService<ITelemetryService>().StartSession("Application Start", null));
            services.AddSingleton<ITelemetrySettings, TelemetrySettings>();
            services.AddSingleton<IDispatcher, ApplicationDispatcher>();
            services.AddSingleton<IThreadDispatcher, ThreadDispatcher>();
            services.AddSingleton<IHeartbeatService, HeartbeatService>();
            services.AddSingleton<IWindowsUserProfileService, WindowsUserProfileService>();
            services.AddSingleton<IAgentWorkspaceConfigurationHelper, AgentWorkspaceConfigurationHelper>();
            services.AddSingleton<ISingleSignOnProviderService, SingleSignOnProviderService>();
            services.AddSingleton<ISingleSignOnService, SingleSignOnService>();
            services.AddSingleton<IAudioDeviceConfigurationManager, DeviceAutoConfigurationManager>();
            services.AddSingleton<IAppLaunchManagerService, AppLaunchManagerService>();
            services.AddSingleton<IRpcClientFactory, RpcClientFactory>();
            services.AddSingleton<IRpcConnectionManager, RpcConnectionManager>();
            services.AddSingleton<IAutoUpdateClient, AutoUpdateClient>();
            // A single HttpClient instance is shared by every service that depends on HttpClient.
            services.AddSingleton(new HttpClient());
            services.AddSingleton<AppInsightsClient>();
            services.AddSingleton<InstallationProvisioningClient>();
            services.AddSingleton<IInstallationProvisioningManager, InstallationProvisioningManager>();

            // Compatibility Services
            services.AddTransient<IMMNotificationClientWrapper, MMNotificationClientWrapper>();
            services.AddTransient<HeadsetChecker>();
            services.AddTransient<DefaultMicChecker>();
            services.AddTransient<OperatingSystemChecker>();
            services.AddTransient<CpuManufacturerAndModelChecker>();
            services.AddTransient<ClockSpeedChecker>();
            services.AddTransient<CpuCoresChecker>();
            services.AddTransient<CpuGenerationChecker>();
            services.AddTransient<SystemMemoryChecker>();
            services.AddTransient<AudioProcessingAppChecker>();
            services.AddTransient<AudioSessionsAppChecker>();
            // The checkers are resolved as transients and passed as one array, so the
            // compatibility service receives them in the order written here.
            services.AddSingleton<ICompatibilityCheckerService>(serviceProvider => new CompatibilityCheckerService(
            [
                serviceProvider.GetRequiredService<HeadsetChecker>(),
                serviceProvider.GetRequiredService<DefaultMicChecker>(),
                serviceProvider.GetRequiredService<OperatingSystemChecker>(),
                serviceProvider.GetRequiredService<CpuManufacturerAndModelChecker>(),
                serviceProvider.GetRequiredService<ClockSpeedChecker>(),
                serviceProvider.GetRequiredService<CpuCoresChecker>(),
                serviceProvider.GetRequiredService<CpuGenerationChecker>(),
                serviceProvider.GetRequiredService<SystemMemoryChecker>(),
                serviceProvider.GetRequiredService<AudioProcessingAppChecker>(),
                serviceProvider.GetRequiredService<AudioSessionsAppChecker>(),
            ]));
            
            services.AddSingleton<ICompatibilityService, CompatibilityService>();

            // View models
            services.AddSingleton<AuthenticationPageViewModel>();
            services.AddSingleton<CompatibilityPageViewModel>();
            services.AddSingleton<DeactivatePageViewModel>();
            services.AddSingleton<HomePageViewModel>();
            services.AddSingleton<AboutPageViewModel>();
            services.AddSingleton<FeedbackPageViewModel>();
            services.AddSingleton<HelpPageViewModel>();
            services.AddSingleton<DebugPageViewModel>();
            services.AddSingleton<UpdatePageViewModel>();
            services.AddTransient<AutoUpdateToastWindow>();
            services.AddTransient<AutoUpdateToastViewModel>();
        })
        .Build();

        /// <summary>
        /// Returns null when the type is not registered or the resolved object cannot be cast to T;
        /// most callers here apply the null-forgiving operator and assume registration.
        /// </summary>
        public static T? GetService<T>()
            where T : class
        {
            return _host.Services.GetService(typeof(T)) as T;
        }

        public static object? GetService(Type t)
        {
            return _host.Services.GetService(t);
        }

        /// <summary>
        /// Called only from the ILogger factory registration; it reads the product type from the
        /// settings to tag the log, and on failure shows an error dialog before rethrowing, because
        /// no logger exists yet to record the error.
        /// </summary>
        private static ILogger InitializeApplicationLogger()
        {
            try
            {
                var commonSettings = GetService<ICommonSettings>()!;
                return LoggerFactory.CreateLogger(CommonSettings.GetLogsDir(), "DesktopApp", commonSettings.ProductType.ToString(), false);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowErrorDialog(nameof(InitializeApplicationLogger),ex);
                throw;
            }
            
        }
        
        /// <summary>
        /// A null result from the helper counts as failure; the flag it sets later stops OnExit
        /// from unplugging devices.
        /// </summary>
        private bool TryAcquireMutexForApp()
        {
            _elrinexAppInstanceMutex = AppStartupHelper.TryAcquireMutex(AppStarterHelpMutexName);
            
            if (_elrinexAppInstanceMutex is null)
            {
                _hasSingleInstanceAppMutexInitFailed = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false when another callback instance already holds the mutex.
        /// </summary>
        private bool TryAcquireMutexForCallbackInstance()
        {
            _elrinexCallbackInstanceMutex = AppStartupHelper.TryAcquireMutex(CallbackInstanceMutexName);
            return _elrinexCallbackInstanceMutex is not null;
        }
        
        /// <summary>
        /// Returns false when another duplicate instance is already showing the dialog.
        /// </summary>
        private bool TryAcquireMutexForErrorDialog()
        {
            _dialogMutex = AppStartupHelper.TryAcquireMutex(AppErrorDialogMutexName);
            return _dialogMutex is not null;
        }

        /// <summary>
        /// When UI login flow started by App, after successfully authenticating, browser will go through a loopback redirect to the local process.
        /// This loopback redirect will land here with the authorization code, state and session from the same or different app instances.
        /// Client will attempt to connect to existing RPC server with the "callback" instance id which commonly will be the same as product name.
        /// </summary>
        private async Task<bool> SendSingleSignOnCallbackToMainProcess(string uri)
        {
            // Every failure path returns false so that the caller goes on with a normal startup;
            // true comes only from a successful RunClient.
            try
            {
                _logger?.Information($"~CallbackInstance~{nameof(App)}.SendCallbackToMainProcess()");
                // AuthorizeResponse parses the query or fragment parameters of the redirect URI
                // into Code, State and Error fields.
                var response = new AuthorizeResponse(uri);
                if (response.IsError)
                {
                    _logger?.Error($"~CallbackInstance~{nameof(App)}.SendCallbackToMainProcess() Callback failed, error: {response.Error} {response.ErrorDescription}");
                    return false;
                }
                // Both state and code must be present; a response with only one of them is
                // rejected without contacting the main process.
                if (!string.IsNullOrEmpty(response.State) && !string.IsNullOrEmpty(response.Code))
                {
                    _logger?.Error($"~CallbackInstance~{nameof(App)}.SendCallbackToMainProcess() Sending callback with state {response.State}");
                    var clientCallback = new SingleSignOnCallbackHelper(_logger, _commonSettings?.ProductType ?? ProductType.Unknown);

                    try
                    {
                        var result = await clientCallback.RunClient(uri);
                        if (result)
                        {
                            _logger?.Information($"~CallbackInstance~{nameof(App)}.SendCallbackToMainProcess() Success, code sent, shutting down...");
                        }
                        else
                        {
                            _logger?.Warning($"~CallbackInstance~{nameof(App)}.SendCallbackToMainProcess() Failed to send callback, app will attempt to startup normally");
                        }

                        // The inner catch logs the exception and falls through to the final return
                        // false instead of letting it escape.
                        return result;
                    }
                    catch (Exception exception)
                    {
                        _logger?.Information($"~CallbackInstance~{nameof(App)}.SendCallbackToMainProcess() error {exception.Message}");
                    }
                }
                else
                {
                    _logger?.Error($"~CallbackInstance~{nameof(App)}.SendCallbackToMainProcess() Callback failed, empty state or code");
                }
            }
            catch (Exception exception)
            {
                _logger?.Error($"~CallbackInstance~{nameof(App)}.SendCallbackToMainProcess() error {exception.Message}");
            }
            return false;
        }

        /// <summary>
        /// Precondition: args has at least one element, which the caller checks. A true result
        /// tells OnStartup to shut this instance down. Only args[0] is tested for a callback URI
        /// scheme; otherwise the launch flags go to the launch manager.
        /// </summary>
        private async Task<bool> HandleAndShouldShutdownDueToStartupArgs(string[] args)
        {
            if (args[0].StartsWith("sanasat://", StringComparison.OrdinalIgnoreCase) ||
                args[0].StartsWith("sanasnc://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // When the callback mutex is held elsewhere, the method falls through and
                    // returns false, and this instance starts up normally.
                    if (TryAcquireMutexForCallbackInstance())
                    {
                        _logger?.Information($"~CallbackInstance~{nameof(App)}.HandleStartupArgs() Callback size {args.Length}");
                        _commonSettings = GetService<ICommonSettings>();
                        // new callback
                        var isAccentTools = args[0].StartsWith("sanasat://", StringComparison.OrdinalIgnoreCase);
                        var isNvc = args[0].StartsWith("sanasnc://", StringComparison.OrdinalIgnoreCase);
                        // && binds tighter than ||, so the check reads (isAccentTools and AT) or
                        // (isNvc and NC); a URI whose scheme does not match the configured product
                        // type returns true and the instance shuts down.
                        if (isAccentTools && _commonSettings.ProductType == ProductType.AT ||
                            isNvc && _commonSettings.ProductType == ProductType.NC)
                        {
                            try
                            {
                                // The forwarding result becomes the shutdown decision: success
                                // closes this instance, failure lets it take over as the main app.
                                return await SendSingleSignOnCallbackToMainProcess(args[0]);
                            }
                            catch (Exception exception)
                            {
                                _logger?.Error($"~CallbackInstance~{nameof(App)}.HandleStartupArgs() Failed to send callback, error: {exception.Message}");
                                // Unable to shutdown main process, allow current instance to takeover
                            }
                        }
                        else
                        {
                            _logger?.Error($"~CallbackInstance~{nameof(App)}.HandleStartupArgs() Invalid callback, expected `{_commonSettings.ProductType}`");
                            return true;
                        }
                    }
                    else
                    {
                        _logger?.Error($"{nameof(App)}.HandleStartupArgs() Failed to acquire mutex, another callback instance holds it");
                        // Could not acquire callback mutex, attempt to startup normally
                    }
                }
                catch (Exception exception)
                {
                    _logger?.Error($"{nameof(App)}.HandleStartupArgs() error {exception.Message}");
                    // Unable to shutdown main process, allow current instance to take over
                }
                finally
                {
                    // Release the mutex if the single signon callback succeeded
                    TryReleaseCallbackInstanceMutex();
                }

                // Reached after a failed forward, a busy callback mutex or an exception, meaning
                // normal startup continues. The finally block has already released the callback
                // mutex; when the mutex was never acquired the null-conditional call does nothing.
                return false;
            }

            // Flag matching is exact and case-sensitive, and a flag can appear in any argument
            // position.
            _isInstallerLaunched = Array.Exists(args, parameter => parameter == "--installer");
            var autoLaunch = Array.Exists(args, parameter => parameter == "--autolaunch");
            try
            {
                var appLaunchManager = GetService<IAppLaunchManagerService>()!;
                // For a non-callback launch, the launch manager's return value alone decides
                // whether this instance shuts down.
                return appLaunchManager.Initialize(autoLaunch, _isInstallerLaunched);
            }
            catch (Exception e)
            {
                // Only the message of the original exception is carried into
                // ApplicationStartFailedException.
                throw new ApplicationStartFailedException(e.Message);
            }
        }

        /// <summary>
        /// An async void event handler, so exceptions thrown after an await surface on the WPF
        /// dispatcher. The order matters: startup arguments, then the instance mutex, then the
        /// version flag, then host start, the OS check and showing the window.
        /// </summary>
        private async void OnStartup(object sender, StartupEventArgs e)
        {
            try
            {
                // These three services are resolved first because every later step logs or records
                // telemetry through them.
                _logger = GetService<ILogger>()!;
                _telemetryService = GetService<ITelemetryService>()!;
                _agentActivationService = GetService<IAgentActivationService>()!;
                _logger.Information($"{nameof(App)}.{nameof(OnStartup)}() Required services initialized");
            }
            catch (Exception exception)
            {
                _logger?.Error($"{nameof(App)}.{nameof(OnStartup)}() failed to initialize service : {exception.Message}, {exception.StackTrace}");
                throw new ApplicationStartFailedException("Failed to start required services");
            }

            try
            {
                
                // Release second instance before entering main App.xaml.cs Startup logic, not waiting till wpf init
                // release as soon as the app startup occurs - this way we unblock.
                // we also need to release mutexs as we're forcefully relaunching the app - root cause of SASADA-1881 issue
                if (e.Args.Length > 0)
                {
                    if (await HandleAndShouldShutdownDueToStartupArgs(e.Args))
                    {
                        Shutdown();
                        return;
                    }
                }
                
                // The field is null on this first pass, so acquisition is attempted once; failure
                // means another main instance holds the mutex.
                if (_elrinexAppInstanceMutex is null && !TryAcquireMutexForApp())
                {
                    // Only the duplicate that wins the dialog mutex reacts, so several
                    // simultaneous launches produce a single message or bring-to-front.
                    if (_dialogMutex is not null || TryAcquireMutexForErrorDialog())
                    {
                        // The message box appears only when the running process has a different
                        // file description and this launch did not come from the installer;
                        // otherwise the existing window is brought forward, and the installer flag
                        // is passed through for an update notification.
                        if (!(IsCurrentAppSameAsRunningApp() || _isInstallerLaunched))
                        {
                            MessageBox.Show("An instance of Elrinex is already running, please close and start the right application", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                         //Bring the first instance of Elrinex application to the foreground, also pass the installer launch flag to trigger a notification if it's an update flow
                            AppStartupHelper.BringExistingAppToFrontOrShowMessage(_isInstallerLaunched);
                        }
                    }

                   
                    // lets release the second instance immediately in the case that the user is running a new version of Accent Tools
                    Shutdown();
                    return;
                }
            }
            catch (Exception exception)
            {
                _logger?.Error($"{nameof(App)}.{nameof(OnStartup)}() failed with  {exception.Message} , {exception.StackTrace}");
                throw new ApplicationStartFailedException(exception.Message);
            }

            // The duplicate-instance path above always returns after Shutdown, so reaching this
            // point without the mutex means acquisition failed in a way that was not handled.
            if (_elrinexAppInstanceMutex is null)
            {
                // If we are here we lost all options. The first call to AcquireMutexForMainApp already failed.
                // The second call failed. something might be wrong. Don't try to raise the dialog.
                throw new ApplicationStartFailedException("could not acquire primary mutex");
            }

            _threadDispatcher = GetService<IThreadDispatcher>()!;
            _audioDiscoveryService = GetService<IAudioDiscoveryService>()!;
            _audioDeviceConfigurationManager = GetService<IAudioDeviceConfigurationManager>()!;
            _commonSettings = GetService<ICommonSettings>()!;
            var appTimingService = GetService<IAppTimingService>()!;
            var stopwatch = Stopwatch.StartNew();

            // IntersectBy keeps the arguments that match a flag regardless of case, for example
            // "--Version" matches "--version". This runs only after the main mutex is held, so a
            // version request made while another instance runs is handled by the
            // duplicate-instance path instead.
            var args = e.Args.IntersectBy(_commandLineFlags, s => s, StringComparer.OrdinalIgnoreCase);
            if (args.Any())
            {
                // Version JSON is written only when a console could be attached; either way, this
                // instance shuts down right after.
                if (ConsoleHelper.Attach())
                {
                    Console.WriteLine(
                        VersionInfoProvider.GetVersionInfoAsJson(new LoggerConfiguration()
                            .MinimumLevel
                            .Verbose()
                            .CreateLogger()));
                }

                // we don't need anything else in this instance, exit now after the version is shown.
                Shutdown();
                return;
            }

            // Product-wide display strings are set from the product name before any window is
            // created, with a fixed fallback name when no settings are available.
            AppStringConstants.Configure(_commonSettings?.ProductName ?? "Elrinex Desktop App V3");
            // A background thread does not keep the process alive, so this listener, blocked
            // forever on the shutdown event, never delays a normal exit.
            _shutdownListener = new Thread(ListenForShutdown) { IsBackground = true };
            _shutdownListener.Start();

            // Hosted services start here, after the duplicate-instance and version checks have had
            // a chance to end the process.
            await _host.StartAsync();
            appTimingService.LogMarker("App.Xaml::OnStartup() :: LogMarker ::");

            // An unsupported OS throws ApplicationStartFailedException instead of shutting down
            // quietly.
            if (!AppStartupHelper.HandleOSVersionCheck())
            {
                _logger.Warning(
                    $"App.Xaml::{nameof(OnStartup)}() App shutting down since OS is older than minimum supported version");
                throw new ApplicationStartFailedException("unsupported OS");
            }

            // The domain-level handler is attached only from this point, so exceptions raised
            // earlier in startup are not routed to it.
            AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;

            RegistryHelper.CleanupWindowsLocalUserAutoRunKey();
            appTimingService.LogMarker("App.Xaml::OnStartup() :: Cleanup local registry autorun-key Marker ::");
            try
            {
                // Complete the installation provisioning, if installation just completed.
                GetService<IInstallationProvisioningManager>()!.CheckAndCompleteInstallationProvisioning();
                // The values read here feed both the start event and the fixed-format startup log
                // lines below.
                var machineInfoService = GetService<IMachineInfoService>()!;
                var instanceCultureInfo = Thread.CurrentThread.CurrentCulture.IetfLanguageTag;
                var instanceUiCultureInfo = Thread.CurrentThread.CurrentUICulture.IetfLanguageTag;
                var mainWindowStartEvent = new ApplicationStartEvent(
                    machineInfoService.UserName,
                    machineInfoService.DeviceId,
                    machineInfoService.UserDomainName,
                    machineInfoService.OsVersion,
                    machineInfoService.ProcessorBrand.ToString(),
                    machineInfoService.GetCpuInfo().Name.SubstringStart(150),
                    machineInfoService.GetTotalMemory().ToString() ?? "Unknown",
                    instanceCultureInfo,
                    instanceUiCultureInfo);

                // The first resolution runs the factory registered for ITelemetrySession, which
                // starts the "Application Start" session; the instance is kept so that OnExit can
                // stop it.
                _appRunTelemetrySession = GetService<ITelemetrySession>();
                appTimingService.LogMarker("App.Xaml::OnStartup() :: MainWindow telemetry session started Marker ::");

                _telemetryService.LogEvent(mainWindowStartEvent);
                appTimingService.LogMarker("App.Xaml::OnStartup() :: MainWindow 'ApplicationStartEvent' fired Marker ::");

                var appType = _commonSettings?.ProductAssemblyName ?? "Elrinex Desktop App V3";

                // better for Portal to read off the assembly Name (which excludes the version script)
                // DO NOT CHANGE THIS FORMAT.
                _logger.Information($"Starting up {AppStringConstants.AppName}");
                _logger.Information($"  App Type:         {appType}");
                _logger.Information($"  Version:          {machineInfoService.AppVersion}");
                _logger.Information($"  DeviceName:       {machineInfoService.DeviceName}");
                _logger.Information($"  UserName:         {machineInfoService.UserName}");
                _logger.Information($"  Culture:          {instanceCultureInfo}, UI Culture: {instanceUiCultureInfo}");

                // MainWindow is a singleton, so this resolves the same window that the container
                // builds with its view model.
                var mainWindow = GetService<MainWindow>()!;
                appTimingService.LogMarker("App.Xaml::OnStartup() :: MainWindow GetService() Complete Marker ::");

                // Through reflection, this sets a private static switch on a WindowsBase type of
                // one assembly version; when that type or field is not found, the null-conditional
                // calls turn the whole step into a no-op.
                RevertItemControlAutomationBehavior();
                mainWindow.Show();
                appTimingService.LogMarker("App.Xaml::OnStartup() :: MainWindow Show() Complete Marker ::");

                // The elapsed time covers startup from service resolution up to showing the
                // window, measured by the stopwatch started before the version check.
                _telemetryService.LogDependency(mainWindowStartEvent,
                    nameof(MainWindowViewModel), "OnStartup()", stopwatch.Elapsed, true);

                // Start the timer only after the window handle is initialized
                var sessionService = GetService<IWindowsSessionService>()!;
                sessionService.Start();
                // Changing the activation state AFTER the MainWindow shows
                _agentActivationService.ChangeState(ActivationState.CheckAndAllowOfflineActivationState);

                appTimingService.LogMarker("App.Xaml::OnStartup() :: ChangeState -> CheckAndAllowOfflineActivationState after MainWindow Show() Complete Marker ::");

                // Tells the authentication page to show its busy indicator with empty text while
                // activation proceeds.
                GetService<IMessenger>()!
                    .Send(new AuthenticationPageBusyIndicatorStateMessage(true, ""));
            }
            catch (Exception ex)
            {
                // Any failure from provisioning to window display ends here: it is logged,
                // reported to telemetry with the elapsed time, shown in an error dialog, and the
                // app shuts down.
                _logger?.Error(ex.Message);
                var appStartupException = new ApplicationStartFailedException(ex.Message);
                _telemetryService?.LogExceptionEvent(appStartupException, ex, false, nameof(OnStartup));
                _telemetryService?.LogDependency(appStartupException, ex.Message, 
                    "OnStartup()", stopwatch.Elapsed, false);
                DialogHelper.ShowErrorDialog("AppLaunch", ex);
                Shutdown();
                return;
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// The messenger is resolved on the calling thread, but Send runs later on the UI
        /// dispatcher through BeginInvoke, so callers on any thread do not block.
        /// </summary>
        private static void SendNotificationMessage(string text)
        {
            var messenger = GetService<IMessenger>();
            GetService<IDispatcher>()!
                .BeginInvoke(() => { return messenger!.Send(new NotificationMessage(text)); });
        }

        private static void RevertItemControlAutomationBehavior()
        {
            var windowsBaseAssemblyType = Type.GetType("System.Windows.AccessibilitySwitches, WindowsBase, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

            //Revert back to the previous behavior of item controls even it's not exported to user.
            windowsBaseAssemblyType?.GetField("_ItemsControlDoesNotSupportAutomation", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.NonPublic)?.SetValue(null, 1);
        }

        /// <summary>
        /// Method to check is same App running within the session. 
        /// </summary>
        private bool IsCurrentAppSameAsRunningApp()
        {
            try
            {
                // Finds another process with the same process name in the same Windows session,
                // then compares file descriptions case-insensitively; no such process, or an
                // exception while reading MainModule, yields false.
                var currentProcess = Process.GetCurrentProcess();
                var runningProcess = Process.GetProcessesByName(currentProcess.ProcessName)
                    .FirstOrDefault(p => p.SessionId == currentProcess.SessionId && p.Id != currentProcess.Id);

                if (currentProcess != null && runningProcess != null)
                {
                    //We are using process FileDescription to check the uniquiness of App , instaed of Assembly name as assembly name will have version number.
                    //Elrinex Piling up of accent setup have the same product name as accent tools. Hence consdiering the full name
                    return string.Compare(currentProcess?.MainModule?.FileVersionInfo.FileDescription, runningProcess?.MainModule?.FileVersionInfo.FileDescription, StringComparison.OrdinalIgnoreCase) == 0;
                }

            }
            catch (Exception ex)
            {
                _logger?.Information($"Error in {nameof(App)}.{nameof(IsCurrentAppSameAsRunningApp)}() checking if current app same as running app. Exception Message: {ex.Message}.");
            }
            return false;
        }

        private void ReleaseAppInstanceMutex()
        {
            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex; that
                // exception is logged and swallowed so that exit continues.
                _elrinexAppInstanceMutex?.ReleaseMutex();
            }
            catch (Exception exception)
            {
                _logger?.Information($"App.Xaml::{nameof(ReleaseAppInstanceMutex)}() error : {exception.Message}");
            }
        }

        private void TryReleaseCallbackInstanceMutex()
        {
            try
            {
                _elrinexCallbackInstanceMutex?.ReleaseMutex();
            }
            catch (Exception exception)
            {
                _logger?.Information($"App.Xaml::{nameof(TryReleaseCallbackInstanceMutex)}() error : {exception.Message}");
            }
        }
        
        /// <summary>
        /// Runs once on application exit. The instance mutex is released first so that a relaunch
        /// can acquire it at once. Cleanup that touches audio and telemetry is queued on the thread
        /// dispatcher; the host is stopped synchronously afterwards.
        /// </summary>
        private void OnExit(object sender, ExitEventArgs e)
        {
            _logger?.Information("App.Xaml::OnExit()");
            ReleaseAppInstanceMutex();
            // Skipped when OnSessionEnding has already logged an exit event with the
            // session-ending reason.
            if (!_hasSubmittedAppExitEvent)
            {
                _telemetryService?.LogEvent(new ApplicationExitEvent(TerminationReason.Normal));
                _hasSubmittedAppExitEvent = true;
            }
            _telemetryService?.FlushTelemetryAsync();
            // The queued cleanup unplugs devices only for the instance that held the main mutex,
            // then disposes the timer and the device manager and ends the telemetry session; any
            // exception is logged as a single error.
            _threadDispatcher?.Post(() => 
                {
                    try
                    {
                        if (!_hasSingleInstanceAppMutexInitFailed)
                        {
                            //Plugging out Elrinex audio device while closing the app if it wasnt able to acquire the mutex of default mic and Elrinex devices.
                            _audioDeviceConfigurationManager?.PlugOutElrinexDevices();
                        }
                        GetService<IOfflineActivationTimerService>()?.Dispose();
                        _audioDeviceConfigurationManager?.Dispose();
                        _telemetryService?.StopSession(_appRunTelemetrySession);
                        _telemetryService?.ShutdownAsync();
                        GetService<IAudioPipelineService>()?.Stop();
                    }
                    catch
                    {
                        _logger?.Error($"App.Xaml::OnExit() Could not shutdown telemetry service");
                    }
                });
            try
            {
                // Releasing this mutex when it is not owned throws; the exception is only logged.
                _elrinexCallbackInstanceMutex?.ReleaseMutex();
            }
            catch (Exception exception)
            {
                _logger?.Information($"App.Xaml::OnExit() error : {exception.Message}");
                //ignore
            }

            try
            {
                // If stopping the host throws, the thread dispatcher, the dialog mutex and the
                // host are left undisposed in this pass, because they share one try block.
                _host.StopAsync().GetAwaiter().GetResult();
                _threadDispatcher?.Dispose();
                _dialogMutex?.ReleaseMutex();
                _host.Dispose();
            }
            catch (Exception exception)
            {
                _logger?.Information($"App.Xaml::OnExit() error : {exception.Message}");
                // ignore
            }
        }

        /// <summary>
        /// Records the Windows session end as the exit reason and sets the flag so that OnExit does
        /// not log a second, normal exit event.
        /// </summary>
        private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            _logger?.Information($"App.Xaml::{nameof(OnSessionEnding)}()");
            _telemetryService?.LogEvent(new ApplicationExitEvent(TerminationReason.WindowsSessionEnding));
            _hasSubmittedAppExitEvent = true;
        }

        /// <summary>
        /// Marking the exception handled stops WPF from crashing the process; the app then shuts
        /// down through the normal exit path. The error dialog is suppressed for installer
        /// launches.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _logger?.Error(e.Exception, e.Exception.Message);
            _telemetryService?.LogExceptionEvent(new AppUnhandledExceptionEvent(), e.Exception, true,
                nameof(OnDispatcherUnhandledException));
            if (!_isInstallerLaunched)
            {
                DialogHelper.ShowErrorDialog("Dispatcher", e.Exception);
            }

            e.Handled = true;
            Shutdown();
        }

        private void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The cast assumes the thrown object is an Exception.
            var exception = (Exception)e.ExceptionObject;
            _logger?.Error(exception, $"{nameof(OnCurrentDomainUnhandledException)}: {exception.Message}");
            _telemetryService?.LogExceptionEvent(new AppUnhandledExceptionEvent(), exception, true,
                nameof(OnCurrentDomainUnhandledException));
            // The dialog is shown and the process ended with code 1 only for terminating
            // exceptions; Invoke blocks until the dialog closes on the UI thread.
            if (e.IsTerminating)
            {
                Current.Dispatcher.Invoke(() =>
                {
                    DialogHelper.ShowErrorDialog("Domain", exception);
                });
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Runs on the background listener thread. The event name ends with the product type, for
        /// example a name ending in "AT" for ProductType.AT, so each product waits for its own
        /// signal. The auto-reset event blocks until another process sets it, then the window is
        /// closed and the app shut down on the UI thread.
        /// </summary>
        private void ListenForShutdown()
        {
            try
            {
                // NVC-168 NVC-175 This is shared code between BB and AT.  What we do here is listen for a shut down event so the app can quit on uninstall.
                var productType = _commonSettings?.ProductType ?? ProductType.Unknown;
                // _commonSettings is assigned before this thread starts, so the suffix reflects
                // the configured product; Unknown is used only when no settings were resolved.
                using (var shutdownEvent =
                       new EventWaitHandle(false, EventResetMode.AutoReset, GracefulShutdownEventName+productType.ToString()))
                {
                    shutdownEvent.WaitOne();
                    _logger?.Information("Shutdown signal received. Closing...");
                    Dispatcher.Invoke(() =>
                    {
                        MainWindow?.Close();
                        Shutdown();
                    });
                }
            }
            catch (Exception ex)
            {
                _logger?.Error($"Error in shutdown listener: {ex.Message}");
            }
        }
    }
}
