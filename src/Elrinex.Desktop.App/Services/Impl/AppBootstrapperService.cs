/*
 * Runs the app's startup steps as one delegate handed to the thread dispatcher, so they run when
 * that dispatcher runs it and not inside the call to Initialize. The delegate sets two
 * math-library thread variables and starts the audio device and call tracking services. It then
 * fires a test telemetry event if a setting asks for it and turns on the performance counter and
 * power status services. A timing marker is logged after each step, so gaps between markers show
 * how long each step took.
 */
using System;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.App.Services.Impl;

public class AppBootstrapperService : IAppBootstrapperService
{
    private readonly IAudioDeviceService _audioDeviceService;
    private readonly IPowerStatusService _powerStatusService;
    private readonly IPerformanceCounterService _performanceCounterService;
    private readonly ICallTrackingService _callTrackingService;
    private readonly ICommonSettings _commonSettings;
    private readonly ITelemetryService _telemetryService;
    private readonly IAppTimingService _appTimingService;
    private readonly IThreadDispatcher _threadDispatcher;


    private readonly IAppLaunchManagerService _launchManagerService;
    private readonly IAgentActivationService _agentActivationService;

    public AppBootstrapperService(IAudioDeviceService audioDeviceService,
        IPowerStatusService powerStatusService,
        IPerformanceCounterService performanceCounterService,
        ICallTrackingService callTrackingService,
        ITelemetryService telemetryService,
        ICommonSettings commonSettings,
        IAppTimingService appTimingService,
        IThreadDispatcher threadDispatcher,
        IAppLaunchManagerService launchManagerService,
        IAgentActivationService agentActivationService)
    {
        _audioDeviceService = audioDeviceService;
        _powerStatusService = powerStatusService;
        _performanceCounterService = performanceCounterService;
        _callTrackingService = callTrackingService;
        _commonSettings = commonSettings;
        _telemetryService = telemetryService;
        _appTimingService = appTimingService;
        _threadDispatcher = threadDispatcher;
        _launchManagerService = launchManagerService;
        _agentActivationService = agentActivationService;
    }

    /// <summary>
    /// Returns as soon as the delegate is posted, so when the services below actually start depends
    /// on the dispatcher, and callers should not rely on them being ready once this method returns.
    /// </summary>
    public void Initialize()
    {
        // we are yielding the rest of the logic to handle the MVVM layout
        _threadDispatcher.Post(() =>
        {
            _appTimingService.LogMarker("AppBootstrapperService.Initialize()");
            
            // These ask the MKL and BLIS math libraries to use a single thread. They only affect
            // code that reads them after this point in the process, which is why they are set
            // before any service is initialized.
            Environment.SetEnvironmentVariable("MKL_NUM_THREADS", "1");
            Environment.SetEnvironmentVariable("BLIS_NUM_THREADS", "1");
            
            // Audio devices are initialized before call tracking, and both come before the
            // services that are switched on through IsEnabled further down.
            _audioDeviceService.Initialize();
            _appTimingService.LogMarker("AppBootstrapperService.Initialize() -> _audioDeviceService.Initialize()");
            
            
            _callTrackingService.Initialize();
            _appTimingService.LogMarker("AppBootstrapperService.Initialize() -> _callTrackingService.Initialize()");
           

            // The test feedback event is only sent when this setting is true; otherwise no
            // telemetry is logged here.
            if (_commonSettings.FireTestFeedbackAutoUploadEvent)
            {
                _telemetryService.LogEvent(new TestFeedbackAutoUploadEvent());
            }
            

            // Kick off the performance counter service
            _performanceCounterService.IsEnabled = true;
            // Each marker text names the step just finished, so a missing marker shows which step
            // did not complete or threw inside the posted delegate.
            _appTimingService.LogMarker("AppBootstrapperService.Initialize() -> _performanceCounterService.IsEnabled=true");
            
            // Check for laptop battery conditions
            _powerStatusService.IsEnabled = true;
            _appTimingService.LogMarker("AppBootstrapperService.Initialize() -> _powerStatusService.IsEnabled=true");
        });
    }
}
