/*
 * Drives the home page: it keeps the selected microphone and speaker, the outgoing and incoming
 * synthesis switches, the voice gender, active audio sessions and auto-update banners in step with
 * messages from the rest of the app. Device, login, config and session messages arrive through the
 * messenger, and each handler updates bindable properties on the UI dispatcher while device work,
 * pipeline restarts and telemetry are posted to a background thread dispatcher. The two synthesis
 * state methods hold the shared logic: they check availability, set the flags, push them into the
 * audio pipeline, and, for a logged-in agent, persist preferences through the agent service.
 * Turning synthesis off from the UI is a two-step flow: the toggle only hides the page content,
 * and a confirm or cancel command then applies or undoes the change. The agent, workspace key and
 * pending-incoming flag are shared state that login and deactivation set and clear.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CoreAudioLib.Enums;
using Microsoft.Win32;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.App.Services;
using Elrinex.Desktop.App.Views;
using Elrinex.Desktop.Common.Extensions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.AutoUpdate;
using Elrinex.Desktop.Common.Models.Feedback;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Models.UI;
using Elrinex.Desktop.Common.Services;
using Serilog;
using AgentGender = Elrinex.Desktop.Common.Models.AgentGender;
using IDispatcher = Elrinex.Desktop.Common.Services.IDispatcher;

namespace Elrinex.Desktop.App.ViewModels;

[ObservableRecipient]
public partial class HomePageViewModel : ObservableObject,
    IRecipient<InputAudioDevicesChangedMessage>,
    IRecipient<OutputAudioDevicesChangedMessage>,
    IRecipient<WindowsSessionStateChangedMessage>, 
    IRecipient<AudioPipelineErrorMessage>,
    IRecipient<AgentLoginMessage>,
    IRecipient<AgentDeactivateMessage>,
    IRecipient<ToggleSynthesisMessage>,
    IRecipient<AudioSessionChangedMessage>, 
    IRecipient<HideElrinexDisableWarningMessage>,
    IRecipient<ShowElrinexDisabledWarningMessage>,
    IRecipient<AppConfigChangedMessage>,
    IRecipient<AudioSessionCollectionChangedEvent>,
    IRecipient<AutoUpdateToggleUiMessage>
{
    
    

    /// <summary>
    /// Services are injected once in the constructor and never reassigned; the audio pipeline
    /// service is the one most handlers touch, usually through a posted Restart.
    /// </summary>
    private readonly ILogger _logger;
    private readonly ICommonSettings _commonSettings;
    private readonly ITelemetryService _telemetryService;
    private readonly IAudioDeviceService _audioDeviceService;
    private readonly IAudioDiscoveryService _audioDiscoveryService;
    private readonly IAudioPipelineService _audioPipelineService;
    private readonly IModelService _modelService;
    private readonly ISynthesisAvailabilityService _synthesisAvailabilityService;
    private readonly IUserContextService _context;
    private readonly IDispatcher _uiDispatcher;
    private readonly IThreadDispatcher _threadDispatcher;
    private readonly IAgentService _agentService;
    private readonly IHeartbeatService _heartbeatService;
    private readonly ICompatibilityService _compatibilityService;
    private readonly IMachineInfoService _machineInfoService;

    /// <summary>
    /// Replaced in the constructor by the model service's algorithm display text.
    /// </summary>
    [ObservableProperty] private string _synthesisTitle = "Accent Translation";
    
    /// <summary>
    /// Height of the synthesis grid, recomputed by SetSynthesisGridConfig: 108 when voice selection
    /// is shown and synthesis is on, otherwise 48.
    /// </summary>
    [ObservableProperty] private int _synthesisGridHeight = 108;

    /// <summary>
    /// Set to 80 when the agent may toggle synthesis and 65 when the app config removes that
    /// ability, both at login and on config change.
    /// </summary>
    [ObservableProperty] private int _synthesisDisabledWarningHeight = 80;

    /// <summary>
    /// Two comma-separated color stops for the input device label; SetSynthesisGridConfig switches
    /// between two fixed pairs.
    /// </summary>
    [ObservableProperty] private string _inputDeviceLabelGradient = "#151515,#161616";

    [ObservableProperty] private bool _isVoiceSelectionVisible = true;

    /// <summary>
    /// Starts true so a busy indicator shows until CheckAndDisplayHomePageContent runs after the
    /// first gender change has been handled.
    /// </summary>
    [ObservableProperty] private bool _isBusyIndicatorVisible = true;

    [ObservableProperty] private bool _isHomePageContentVisible;

    /// <summary>
    /// Replaced with a new list on each device-change message rather than edited in place, so
    /// bindings see a new reference.
    /// </summary>
    [ObservableProperty] private List<AudioDeviceInfo> _inputDevices = [];

    [ObservableProperty] private AudioDeviceInfo? _selectedInputDevice;

    [ObservableProperty] private List<AudioDeviceInfo> _outputDevices = [];

    [ObservableProperty] private AudioDeviceInfo? _selectedOutputDevice;

    /// <summary>
    /// Outgoing synthesis state as applied, which can differ from what was requested when the
    /// availability service reports synthesis unavailable.
    /// </summary>
    [ObservableProperty] private bool _isSynthesisEnabled;

    /// <summary>
    /// Incoming synthesis state; it only reaches the pipeline combined with
    /// IsIncomingSynthesisAbilityEnabled.
    /// </summary>
    [ObservableProperty] private bool _isIncomingSynthesisEnabled;

    /// <summary>
    /// Exactly two options; the constructor uses Single on this list, so a stored gender outside
    /// these two throws there.
    /// </summary>
    [ObservableProperty] private List<AgentGenderDisplayItem> _genders =
    [
        new(AgentGender.Female),
        new(AgentGender.Male)
    ];

    [ObservableProperty] private AgentGenderDisplayItem? _selectedGender;

    [ObservableProperty] private bool _isAuthenticated;

    [ObservableProperty] private bool _isInputMicrophoneSupported = false;

    /// <summary>
    /// True while a disable is pending confirmation: the toggles set it when switching off, and
    /// confirm, cancel or a missing device clear it.
    /// </summary>
    [ObservableProperty] private bool _hideHomePageContent;

    [ObservableProperty] private bool _showSynthesisDisabledWarning;

    /// <summary>
    /// Descriptions of every NegativeFeedbackType value in the order Enum.GetValues returns them;
    /// the first entry is treated throughout as the "no reason chosen" value.
    /// </summary>
    [ObservableProperty] private List<string> _elrinexDisabledReasons =
        Enum.GetValues(typeof(NegativeFeedbackType))
            .Cast<NegativeFeedbackType>()
            .Select(e => e.GetDescription())
            .ToList();

    /// <summary>
    /// Changing it re-evaluates ConfirmSynthesisDisableCommand, which is only enabled when this
    /// differs from the first entry of the list above.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ConfirmSynthesisDisableCommand))]
    private string _selectedElrinexDisabledReason;

    /// <summary>
    /// Shown when exactly one active audio session exists, together with
    /// SingularAudioSessionDisplay.
    /// </summary>
    [ObservableProperty] private bool _isSingularAudioSessionPresent;

    [ObservableProperty] private bool _isAudioSessionsGridVisible;

    [ObservableProperty] private bool _isAutoUpdateTooltipVisible;

    [ObservableProperty] private bool _isAutoUpdateRestartButtonVisible;

    [ObservableProperty] private bool _isAppHasBeenUpdatedTooltipVisible;

    [ObservableProperty] private string _autoUpdateNotifText = string.Empty;

    [ObservableProperty] private string _hasBeenUpdatedText = string.Empty;

    [ObservableProperty] private string _singularAudioSessionDisplay = string.Empty;

    [ObservableProperty] private Brush _inputDeviceLabelColor = Brushes.White;

    [ObservableProperty] private string _inputDeviceTooltipText = string.Empty;

    [ObservableProperty] private int _audioSessionsCount = 0;

    /// <summary>
    /// Comes from the agent's app config and defaults to true when none is present.
    /// </summary>
    [ObservableProperty] private bool _isSynthesisToggleAbilityEnabled;

    /// <summary>
    /// Comes from the agent's app config and defaults to false, so incoming synthesis stays off
    /// without an explicit config.
    /// </summary>
    [ObservableProperty] private bool _isIncomingSynthesisAbilityEnabled;

    /// <summary>
    /// Holds only sessions whose state was active when the last collection change arrived.
    /// </summary>
    [ObservableProperty] private ObservableCollection<AudioSessionEventsHandler> _concurrentSessions = [];

    //These must be private so that they are not observed.
    private AgentInfo? _currentAgent;
    /// <summary>
    /// Set at login and cleared on deactivation; only passed on to the heartbeat service.
    /// </summary>
    private string _workspaceKey = string.Empty;
    /// <summary>
    /// Marks that the pending disable belongs to incoming synthesis; confirm and cancel read it to
    /// decide which of the two switches to act on, and clear it afterwards.
    /// </summary>
    private bool _incomingSynthesisDisableRequested;

    /// <summary>
    /// Set from outside; used only to close open dropdowns before device lists are replaced, and
    /// null-checked there.
    /// </summary>
    public HomePage? View { get; set; }

    public HomePageViewModel(ILogger logger, IMessenger messenger, ICommonSettings commonSettings,
        IAudioDeviceService audioDeviceService, IAudioDiscoveryService audioDiscoveryService,
        IAudioPipelineService audioPipelineService, IConverterEngine converterEngine,
        IModelLocationService modelLocationService, IAppBootstrapperService appBootstrapperService,
        IModelService modelService, ITelemetryService telemetryService,
        ISynthesisAvailabilityService synthesisAvailabilityService, IAppTimingService appTimingService,
        IDispatcher dispatcher, IThreadDispatcher threadDispatcher, IHeartbeatService heartbeatService,
        IAgentService agentService, IUserContextService userContext, IMachineInfoService machineInfoService,
        ICompatibilityService compatibilityService)
    {
        // Timing markers bracket the constructor so its cost shows up in the app timing log.
        appTimingService.LogMarker("HomePageViewModel()");

        var path = commonSettings.LogsDir;
        // When the logs directory contains non-ASCII characters, the engine is given a fixed ASCII
        // path instead of the configured one.
        if (DirectoryHelper.DoesPathContainNonAscii(path))
        {
            path = @"C:\Elrinex\tmp\Logs\";
        }

        // The converter engine is initialized before anything else so later pipeline restarts find
        // models and a log location ready.
        converterEngine.Initialize(modelLocationService.GetModelsPath(), path, commonSettings.ProductType.ToString());
        _logger = logger;
        Messenger = messenger;
        _commonSettings = commonSettings;
        _audioDeviceService = audioDeviceService;
        _audioDiscoveryService = audioDiscoveryService;
        _audioPipelineService = audioPipelineService;
        _modelService = modelService;
        _telemetryService = telemetryService;
        _synthesisAvailabilityService = synthesisAvailabilityService;
        _uiDispatcher = dispatcher;
        _threadDispatcher = threadDispatcher;
        _agentService = agentService;
        _context = userContext;
        _heartbeatService = heartbeatService;
        _compatibilityService = compatibilityService;
        _machineInfoService = machineInfoService;

        // Starts on the first reason so the confirm command is disabled until the user picks
        // another one.
        _selectedElrinexDisabledReason = ElrinexDisabledReasons.First();

        // Registers for every IRecipient interface above; all services are assigned before this,
        // because messages may arrive as soon as registration completes.
        Messenger.RegisterAll(this);

        SynthesisTitle = modelService.AlgorithmDisplay;
        HideHomePageContent = false;
        
        // Voices with the AccentEnergy specialization hide voice selection, which also shrinks the
        // synthesis grid and suppresses voice preference updates.
        if (modelService.SelectedVoice.Specialization == VoiceProcessingSpecialization.AccentEnergy)
        {
            IsVoiceSelectionVisible = false;
        }

        appBootstrapperService.Initialize();
        // Assigning the gender fires OnSelectedGenderChanged, which restarts the pipeline and
        // finally calls CheckAndDisplayHomePageContent; that is what hides the initial busy
        // indicator.
        SelectedGender = Genders.Single(x => x.Gender == commonSettings.AgentGender);
        // Runs after IsVoiceSelectionVisible is settled so the first grid height matches the voice
        // specialization.
        SetSynthesisGridConfig();
        appTimingService.LogMarker("HomePageViewModel() Post Initialize");
    }

    /// <summary>
    /// Selects an input device and restarts the pipeline for it. Unlike SetOutputDevice, the
    /// background work runs even when the device is unchanged, so a repeated selection still
    /// restarts the pipeline.
    /// </summary>
    public void SetInputDevice(AudioDeviceInfo? device, bool saveDevice, bool isAutoSelected)
    {
        _logger.Information(
            $"SetInputDevice(): {device?.DisplayName}. Save Device: {saveDevice}. Calling AudioPipelineService.Restart()");
        // Captured before the UI update below, so the telemetry check compares against the
        // selection that existed when the call was made.
        var isDeviceChanged = SelectedInputDevice != device;

        // The bound property is changed on the UI thread; the inner check avoids a needless change
        // notification when the device is already selected.
        _uiDispatcher.BeginInvoke(() =>
        {
            if (SelectedInputDevice != device)
            {
                SelectedInputDevice = device;
            }
        });

        // Device switch and restart run on the background thread dispatcher; the compatibility
        // check follows only for a logged-in agent.
        _threadDispatcher.Post(() =>
        {
            _audioDeviceService.SetInputDeviceFromViewModel(device, saveDevice);
            _audioPipelineService.Restart();

            Messenger.Send(new InputDeviceChangedMessage(device));

            if (_currentAgent != null)
            {
                RunCompatibilityCheck();
            }

            // Telemetry is logged only for a real, non-null change, so a repeated selection or a
            // cleared device produces no event.
            if (device != null && isDeviceChanged)
            {
                _telemetryService.LogEvent(new InputDeviceSelectedEvent(device?.DisplayName ?? string.Empty, isAutoSelected));
            }
        });
    }

    /// <summary>
    /// Selects an output device. Everything, including the restart, happens only when the selection
    /// actually changes; the UI-thread lambda decides that and then posts the device work to the
    /// background thread.
    /// </summary>
    public void SetOutputDevice(AudioDeviceInfo? device, bool saveDevice, bool isAutoSelected)
    {
        _logger.Information(
            $"SetOutputDevice(): {device?.DisplayName}. Save Device: {saveDevice}. Calling AudioPipelineService.Restart()");

        _uiDispatcher.BeginInvoke((() =>
        {
            if (SelectedOutputDevice != device)
            {
                SelectedOutputDevice = device;
                _threadDispatcher.Post(() =>
                {
                    _audioDeviceService.SetOutputDeviceFromViewModel(device, saveDevice);
                    _audioPipelineService.Restart();

                    if (device != null)
                    {
                        _telemetryService.LogEvent(new OutputDeviceSelectedEvent(device?.DisplayName ?? string.Empty, isAutoSelected));
                    }
                });
            }
        }));
    }

    /// <summary>
    /// Posts the compatibility run so callers on the UI thread are not blocked; the arguments are
    /// passed through unchanged.
    /// </summary>
    public void RunCompatibilityCheck()
    {
        _threadDispatcher.Post(() =>
        {
            _compatibilityService.Run(true, null);
        });
    }

    /// <summary>
    /// Ends the initial loading state by swapping the busy indicator for the page content.
    /// </summary>
    public void CheckAndDisplayHomePageContent()
    {
        IsBusyIndicatorVisible = false;
        IsHomePageContentVisible = true;
    }

    /// <summary>
    /// Confirm is allowed only when the chosen reason differs, ignoring case, from the first entry.
    /// Example: with the first entry still selected this returns false and the confirm button stays
    /// disabled.
    /// </summary>
    private bool CanExecuteConfirmElrinexDisable() =>
        !string.Equals(SelectedElrinexDisabledReason, ElrinexDisabledReasons.First(),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Undoes a pending disable. The flag decides which switch to restore: without it outgoing
    /// synthesis is turned back on, with it incoming synthesis is, and the flag is cleared.
    /// </summary>
    [RelayCommand]
    private void CancelSynthesisDisable()
    {
        if (!IsSynthesisEnabled && !_incomingSynthesisDisableRequested)
        {
            ToggleSynthesis(true);
            Messenger.Send(new SynthesisToggleChangedMessage(true, IsSynthesisToggleAbilityEnabled, SynthesisContext.UserUiAbort));
        }

        if (!IsIncomingSynthesisEnabled && _incomingSynthesisDisableRequested)
        {
            ToggleIncomingSynthesis(true);
            _incomingSynthesisDisableRequested = false;
            Messenger.Send(new IncomingSynthesisToggleChangedMessage(true, IsIncomingSynthesisAbilityEnabled, SynthesisContext.UserUiAbort));
        }

        // Shows the page content again and resets the reason so the next disable starts from the
        // placeholder entry.
        if (HideHomePageContent)
        {
            HideHomePageContent = false;
        }

        SelectedElrinexDisabledReason = ElrinexDisabledReasons.First();
        // A final toggle message goes out with the current outgoing state in every case, so
        // listeners resync even when nothing was restored.
        Messenger.Send(new SynthesisToggleChangedMessage(IsSynthesisEnabled, IsSynthesisToggleAbilityEnabled, SynthesisContext.UserUiAbort));
    }

    /// <summary>
    /// Derives the session display from ConcurrentSessions. Example: 0 sessions hides the grid; 1
    /// session shows the grid plus that session's process name; 3 sessions show the grid with the
    /// count only and an empty name.
    /// </summary>
    private void ConfigureAudioSessionsForDisplay()
    {
        // The finally block hides the busy indicator on every exit, including the early return
        // below.
        try
        {
            IsBusyIndicatorVisible = true;
            if (ConcurrentSessions == null)
            {
                _logger.Information("HomePageViewModel.ConfigureAudioSessionsForDisplay() No audio sessions found, not an error");
                return;
            }

            AudioSessionsCount = ConcurrentSessions.Count;
            
            IsAudioSessionsGridVisible = AudioSessionsCount != 0;
            if (AudioSessionsCount == 1)
            {
                IsSingularAudioSessionPresent = true;
                SingularAudioSessionDisplay = ConcurrentSessions.First().ProcessName;
            }
            else
            {
                IsSingularAudioSessionPresent = false;
                SingularAudioSessionDisplay = string.Empty;
            }
        }
        finally
        {
            IsBusyIndicatorVisible = false;
        }
    }

    /// <summary>
    /// Applies the outgoing synthesis state. It sets the flag from availability and the request,
    /// pushes it to the pipeline, optionally persists it to the agent's preferences and logs
    /// telemetry, then rebuilds the grid. It is async void, so callers continue before it finishes
    /// and its exceptions are logged rather than rethrown.
    /// </summary>
    private async void SetSynthesisEnabledState(SynthesisContext synthContext, bool requestedState,
        bool logTelemetry, bool updatePreferences)
    {
        var updatedPreferences = false;
        // The reason is captured now because it is reset on the UI thread in the finally block and
        // by UpdateAgentPreferences, while the telemetry below runs later on the background
        // thread.
        var selectedElrinexDisabledReason = SelectedElrinexDisabledReason;
        try
        {
            try
            {
                var validModel = _synthesisAvailabilityService.IsSynthesisAvailable;
                var synthesisInternalState = _synthesisAvailabilityService.GetSynthesisAvailability();
                // When unavailable, the state is still forced off below. Only an enable request
                // blocked by an unauthorized agent stops here, sending a login-expired message
                // instead.
                if (!validModel)
                {
                    _logger.Error("HomePageViewModel.SetSynthesisEnabledState() Synthesis is not available internally, reason: " + synthesisInternalState.GetDescription());
                    if (requestedState && synthesisInternalState == SynthesisAvailability.BlockedByUnauthorizedAgent)
                    {
                        Messenger.Send<AgentLoginExpiredMessage>(new(ExpiryReason.TokenUnavailable));
                        return;
                    }
                }
                // Example: requestedState true but availability false gives false, so the pipeline
                // and the toggle message both see synthesis off.
                IsSynthesisEnabled = validModel && requestedState;
                Messenger.Send(new SynthesisToggleChangedMessage(IsSynthesisEnabled, IsSynthesisToggleAbilityEnabled, synthContext));
                _audioPipelineService.IsSynthesisEnabled = IsSynthesisEnabled;
                // The warning shows when outgoing synthesis is off, or incoming is off while its
                // ability is on, and never while a disable is pending. Example: outgoing on,
                // incoming off, ability on, not pending gives true.
                ShowSynthesisDisabledWarning = (!IsSynthesisEnabled || (!IsIncomingSynthesisEnabled && IsIncomingSynthesisAbilityEnabled)) && !HideHomePageContent;

                if (synthContext == SynthesisContext.UserUi)
                {
                    _logger.Information(
                        $"HomePageViewModel.SetSynthesisEnabledState() User clicked on " +
                        $"{(requestedState ? "enable" : "disable")} Synthesis, " +
                        $"result: {(IsSynthesisEnabled ? "enabled" : "disabled")}");

                    // The disable reason is logged only when the user chose one other than the
                    // first entry.
                    if (!requestedState && CanExecuteConfirmElrinexDisable())
                    {
                        _logger.Information($"HomePageViewModel.SetSynthesisEnabledState() Disable reason: {SelectedElrinexDisabledReason}");
                    }
                }
                else
                {
                    _logger.Information(
                        $"HomePageViewModel.SetSynthesisEnabledState() State: {IsSynthesisEnabled}");
                }

                //update agent prefs
                if (updatePreferences && _currentAgent != null && requestedState == IsSynthesisEnabled)
                {
                    _currentAgent.AgentPreferences.IsSynthesisEnabled = requestedState;
                    _context.UpdateContext(ContextType.SynthesisState, _currentAgent);
                    // updatedPreferences becomes true only if the posted work has finished
                    // UpdateAgentPreferences successfully by the time the finally block runs.
                    await _threadDispatcher.Post(async () =>
                    {
                        Messenger.Send(new AgentUpdatedMessage(_currentAgent));
                        updatedPreferences =
                            await UpdateAgentPreferences(AgentPreferenceAction.ElrinexState, requestedState,
                                synthContext);
                    });
                }
                else
                {
                    _logger.Warning(
                        "HomePageViewModel.SetSynthesisEnabledState() Preferences for user were not updated, not an error.");
                }

                //Log telemetry events
                _threadDispatcher.Post(() =>
                {
                  
                    if (logTelemetry)
                    {
                        if (IsSynthesisEnabled)
                        {
                            EnabledReason enabledReason;
                            switch (synthContext)
                            {
                                // Maps how synthesis was enabled: a UI toggle and an
                                // admin-requested state have their own reasons, while every other
                                // context is logged as NotExist.
                                case SynthesisContext.UserUi:
                                    enabledReason = EnabledReason.UiToggleOn;
                                    break;
                                case SynthesisContext.AdminStatus:
                                    enabledReason = EnabledReason.ByPersistedStateOnLogin;
                                    break;
                                default:
                                    enabledReason = EnabledReason.NotExist;
                                    break;
                            }

                            _telemetryService.LogEvent(new ElrinexEnabledEvent(synthContext, enabledReason, _commonSettings.Specialization));
                        }
                        else
                        {
                            var disabledReason = DisabledReason.NotExist;
                            string elrinexDisableReason = string.Empty;
                            // A missing input device takes priority over the context: it also
                            // raises a user notification, and no disable reason text is attached.
                            if (synthesisInternalState == SynthesisAvailability.BlockedNoInputDeviceAvailable)
                            {
                                Messenger.Send(new NotificationMessage("Input device not found"));
                                disabledReason = DisabledReason.InputDeviceNotFound;
                            }
                            else if (synthContext == SynthesisContext.AdminStatus)
                            {
                                disabledReason = DisabledReason.DisabledByAdmin;
                            }
                            else if (synthContext == SynthesisContext.UserUi)
                            {
                                disabledReason = DisabledReason.UiToggleOff;
                                // A UI disable carries the user's chosen reason, or an empty
                                // string when the first entry was still selected.
                                elrinexDisableReason = !string.Equals(selectedElrinexDisabledReason,
                                    ElrinexDisabledReasons.First(), StringComparison.OrdinalIgnoreCase)
                                    ? selectedElrinexDisabledReason
                                    : string.Empty;
                            }
                            else if (synthContext == SynthesisContext.UserLogin)
                            {
                                disabledReason = DisabledReason.ByPersistedStateOnLogin;
                                elrinexDisableReason = "User preference";
                            }

                            _telemetryService.LogEvent(new ElrinexDisabledEvent(synthContext, disabledReason, elrinexDisableReason));
                        }
                    }
                });
            }
            catch (Exception e)
            {
                _logger.Error("HomePageViewModel.SetSynthesisEnabledState() " + e.Message);
            }
        }
        finally
        {
            // If preferences were not saved, the reason is reset here; when saving succeeded,
            // UpdateAgentPreferences has already reset it.
            if (!updatedPreferences)
            {
                _uiDispatcher.BeginInvoke(() => SelectedElrinexDisabledReason = ElrinexDisabledReasons.First());
            }
            
            // Also runs after the early login-expired return, so the grid always reflects the
            // current flag.
            SetSynthesisGridConfig();
        }
    }
    /// <summary>
    /// Incoming counterpart of SetSynthesisEnabledState with the same flow. In addition, the
    /// pipeline only enables incoming synthesis when the ability is on, and preference saving and
    /// disable telemetry are skipped when the ability is off. It does not rebuild the synthesis
    /// grid.
    /// </summary>
    private async void SetIncomingSynthesisState(SynthesisContext synthContext, bool requestedState,
        bool logTelemetry, bool updatePreferences)
    {
        var updatedPreferences = false;
        var selectedElrinexDisabledReason = SelectedElrinexDisabledReason;
        try
        {
            try
            {
                var validModel = _synthesisAvailabilityService.IsIncomingSynthesisAvailable;
                var synthesisInternalState = _synthesisAvailabilityService.GetIncomingSynthesisAvailability();
                if (!validModel)
                {
                    _logger.Error("HomePageViewModel.SetIncomingSynthesisState() IncomingSynthesis is not available internally, reason: " +
                                  synthesisInternalState.GetDescription());
                    if (requestedState && synthesisInternalState == SynthesisAvailability.BlockedByUnauthorizedAgent)
                    {
                        Messenger.Send<AgentLoginExpiredMessage>(new(ExpiryReason.TokenUnavailable));
                        return;
                    }
                }

                IsIncomingSynthesisEnabled = validModel && requestedState;
                Messenger.Send(new IncomingSynthesisToggleChangedMessage(IsIncomingSynthesisEnabled, IsIncomingSynthesisAbilityEnabled, synthContext));
                // Example: ability off with a requested on state gives false here, while the
                // ability flag is still sent to the pipeline on the next line.
                _audioPipelineService.IsIncomingSynthesisEnabled = IsIncomingSynthesisAbilityEnabled && IsIncomingSynthesisEnabled;
                _audioPipelineService.IsIncomingSynthesisAbilityEnabled = IsIncomingSynthesisAbilityEnabled;
                ShowSynthesisDisabledWarning = (!IsSynthesisEnabled || (!IsIncomingSynthesisEnabled && IsIncomingSynthesisAbilityEnabled)) && !HideHomePageContent;

                if (synthContext == SynthesisContext.UserUi)
                {
                    _logger.Information(
                        $"HomePageViewModel.SetIncomingSynthesisState() User clicked on " +
                        $"{(requestedState ? "enable" : "disable")} Synthesis, " +
                        $"result: {(IsIncomingSynthesisEnabled ? "enabled" : "disabled")}");

                    if (!requestedState && CanExecuteConfirmElrinexDisable())
                    {
                        _logger.Information($"HomePageViewModel.SetIncomingSynthesisState() Disable reason: {selectedElrinexDisabledReason}");
                    }
                }
                else
                {
                    _logger.Information(
                        $"HomePageViewModel.SetIncomingSynthesisState() State: {IsIncomingSynthesisEnabled}");
                }

                //update agent prefs
                if (IsIncomingSynthesisAbilityEnabled && updatePreferences && _currentAgent != null && requestedState == IsIncomingSynthesisEnabled)
                {
                    _currentAgent.AgentPreferences.IsIncomingSynthesisEnabled = requestedState;
                    _context.UpdateContext(ContextType.SynthesisState, _currentAgent);
                    await _threadDispatcher.Post(async () =>
                    {
                        Messenger.Send(new AgentUpdatedMessage(_currentAgent));
                        updatedPreferences =
                            await UpdateAgentPreferences(AgentPreferenceAction.IncomingElrinexState, requestedState,
                                synthContext);
                    });
                }
                else
                {
                    _logger.Warning(
                        "HomePageViewModel.SetIncomingSynthesisState() Preferences for user were not updated, not an error.");
                }

                //Log telemetry events
                _threadDispatcher.Post(() =>
                {

                    if (logTelemetry)
                    {
                        if (IsIncomingSynthesisEnabled)
                        {
                            EnabledIncomingReason enabledReason;
                            switch (synthContext)
                            {
                                case SynthesisContext.UserUi:
                                    enabledReason = EnabledIncomingReason.UiToggleOn;
                                    break;
                                case SynthesisContext.AdminStatus:
                                    enabledReason = EnabledIncomingReason.ByPersistedStateOnLogin;
                                    break;
                                default:
                                    enabledReason = EnabledIncomingReason.NotExist;
                                    break;
                            }

                            _telemetryService.LogEvent(new ElrinexEnabledIncomingEvent(synthContext, enabledReason, _commonSettings.Specialization));
                        }
                        else
                        {
                            var disabledReason = DisabledIncomingReason.NotExist;
                            string elrinexDisableReason = string.Empty;
                            // A missing output device only produces a notification and a reason
                            // when the ability is on; with it off, the reason stays NotExist and
                            // the event below is skipped.
                            if (synthesisInternalState == SynthesisAvailability.BlockedNoOutputDeviceAvailable)
                            {
                                if (IsIncomingSynthesisAbilityEnabled)
                                {
                                    Messenger.Send(new NotificationMessage("Output device not found"));
                                    disabledReason = DisabledIncomingReason.OutputDeviceNotFound;
                                }
                            }
                            else if (synthContext == SynthesisContext.AdminStatus)
                            {
                                disabledReason = DisabledIncomingReason.DisabledByAdmin;
                            }
                            else if (synthContext == SynthesisContext.UserUi)
                            {
                                disabledReason = DisabledIncomingReason.UiToggleOff;
                                elrinexDisableReason = !string.Equals(selectedElrinexDisabledReason,
                                    ElrinexDisabledReasons.First(), StringComparison.OrdinalIgnoreCase)
                                    ? selectedElrinexDisabledReason
                                    : string.Empty;
                            }
                            else if (synthContext == SynthesisContext.UserLogin)
                            {
                                disabledReason = DisabledIncomingReason.ByPersistedStateOnLogin;
                                elrinexDisableReason = "User preference";
                            }

                            if (IsIncomingSynthesisAbilityEnabled)
                            {
                                _telemetryService.LogEvent(new ElrinexDisabledIncomingEvent(synthContext, disabledReason, elrinexDisableReason));
                            }
                        }
                    }
                });
            }
            catch (Exception e)
            {
                _logger.Error("HomePageViewModel.SetIncomingSynthesisState() " + e.Message);
            }
        }
        finally
        {
            // Resets the reason unless the preference update succeeded; there is no grid update
            // here, unlike the outgoing method.
            if (!updatedPreferences)
            {
                _uiDispatcher.BeginInvoke(() => SelectedElrinexDisabledReason = ElrinexDisabledReasons.First());
            }
        }
    }


    /// <summary>
    /// Bound to the outgoing toggle. Turning on applies immediately from the UI context; turning
    /// off only hides the content so a reason can be chosen, and the actual disable waits for
    /// ConfirmSynthesisDisable.
    /// </summary>
    [RelayCommand]
    private void ToggleSynthesis(bool value)
    {
        HideHomePageContent = !value;

        if (value)
        {
            SetSynthesisEnabledState(SynthesisContext.UserUi, true, true, true);
        }
    }

    /// <summary>
    /// Bound to the incoming toggle. Off sets the pending flag so confirm and cancel act on
    /// incoming synthesis instead of outgoing.
    /// </summary>
    [RelayCommand]
    private void ToggleIncomingSynthesis(bool value)
    {
        HideHomePageContent = !value;

        if (value)
        {
            SetIncomingSynthesisState(SynthesisContext.UserUi, true, true, true);
        }
        else 
        {
            _incomingSynthesisDisableRequested = true;
        }
    }
    

    
    /// <summary>
    /// Applies the pending disable with the chosen reason, for incoming synthesis if the flag is
    /// set and for outgoing otherwise. Because the state methods are async void, the flags sent in
    /// these messages are the values set before any of their awaits.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteConfirmElrinexDisable))]
    private void ConfirmSynthesisDisable()
    {
        HideHomePageContent = false;
        if (_incomingSynthesisDisableRequested)
        {
            SetIncomingSynthesisState(SynthesisContext.UserUi, false, true, true);
            _incomingSynthesisDisableRequested = false;
            Messenger.Send(new IncomingSynthesisToggleChangedMessage(IsIncomingSynthesisEnabled, IsIncomingSynthesisAbilityEnabled, SynthesisContext.UserUiAbort));
        }
        else
        {
            SetSynthesisEnabledState(SynthesisContext.UserUi, false, true, true);
            Messenger.Send(new SynthesisToggleChangedMessage(IsSynthesisEnabled, IsSynthesisToggleAbilityEnabled,  SynthesisContext.UserUiAbort));
        }
        // A closing outgoing toggle message is sent in either branch, so listeners resync after
        // the confirmation.
        Messenger.Send(new SynthesisToggleChangedMessage(IsSynthesisEnabled, IsSynthesisToggleAbilityEnabled, SynthesisContext.UserUiAbort));
     
    }

    /// <summary>
    /// Restarts the pipeline on user request; the stopwatch times only this handler's work, and the
    /// dependency record marks success by whether the pipeline is running afterwards.
    /// </summary>
    [RelayCommand]
    private void ManualRestartAudioPipeline()
    {
        _threadDispatcher.Post(() =>
        {
            var manualRestartEvent = new AudioPipelineManualRestartEvent();
            var stopwatch = Stopwatch.StartNew();
            _logger.Information("HomePageViewModelManual.ManualRestartAudioPipeline() RestartAudioPipeline clicked :: Calling AudioPipelineService Restart");
            _telemetryService.LogEvent(manualRestartEvent);
            _audioPipelineService.Restart();
            var isAudioPipelineRunning = _audioPipelineService.IsAudioPipelineRunning;
            
            if (isAudioPipelineRunning)
            {
                // The notification is sent only on success; a failed restart shows up solely as an
                // unsuccessful dependency in telemetry.
                Messenger.Send(new NotificationMessage("HomePageViewModelManual.ManualRestartAudioPipeline() Audio Pipeline restarted"));
            }
            stopwatch.Stop();
            _telemetryService.LogDependency(
                manualRestartEvent,
                string.Empty,
                nameof(ManualRestartAudioPipeline),
                stopwatch.Elapsed,
                isAudioPipelineRunning
            );
        });
    }

    [RelayCommand]
    private void NavigateToFeedback()
    {
        Messenger.Send(new PageNavigationMessage(PageNavigationTarget.Feedback));
    }

    /// <summary>
    /// Hook called by the generated SelectedGender setter whenever the value changes, including the
    /// first assignment in the constructor and the agent's stored voice at login.
    /// </summary>
    partial void OnSelectedGenderChanged(AgentGenderDisplayItem? value)
    {
        if (value == null)
        {
            return;
        }


        _logger.Information("HomePageViewModel.OnSelectedGenderChanged(): " + value.DisplayName +
                            " Calling AudioPipelineService Restart");
        
        _threadDispatcher.Post(() =>
        {
            try
            {
                // The setting is stored before the restart so the restarted pipeline picks up the
                // new gender.
                var gender = value.Gender;
                _commonSettings.AgentGender = gender;
                _audioPipelineService.Restart();
                
                // AccentEnergy voices skip the voice telemetry and preference save, matching the
                // hidden voice selection for them.
                if (_modelService.SelectedVoice.Specialization != VoiceProcessingSpecialization.AccentEnergy)
                {
                    _telemetryService.LogEvent(new VoiceSelectedEvent(gender.ToString()));
                    // The preference save runs without being awaited so it does not block the
                    // thread dispatcher; UserUiAbort means no updatedBy metadata is attached.
                    Task.Run(async () =>
                    {
                        await UpdateAgentPreferences(AgentPreferenceAction.VoicePreference, (int)gender,
                            SynthesisContext.UserUiAbort);
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
            finally
            {
                // Runs whether or not the restart threw, so the page content is always revealed
                // after a gender change.
                _uiDispatcher.BeginInvoke(CheckAndDisplayHomePageContent);
            }
        });
    }

    /// <summary>
    /// Closes a pending disable from outside the page; it does nothing when no disable is pending.
    /// </summary>
    public void Receive(HideElrinexDisableWarningMessage message)
    {
        if (HideHomePageContent)
        {
            CancelSynthesisDisable();
        }
    }

    /// <summary>
    /// Keeps only sessions that are currently active and rebuilds the display on the UI thread.
    /// </summary>
    public void Receive(AudioSessionCollectionChangedEvent message)
    {
        _uiDispatcher.BeginInvoke(() =>
        {
            ConcurrentSessions = new ObservableCollection<AudioSessionEventsHandler>(message.Sessions
                .Where(x => x.State == AudioSessionState.AudioSessionStateActive));
            ConfigureAudioSessionsForDisplay();
        });
    }

    /// <summary>
    /// Opens the disable flow as if the user had switched outgoing synthesis off, unless a disable
    /// is already pending.
    /// </summary>
    public void Receive(ShowElrinexDisabledWarningMessage message)
    {
        if (HideHomePageContent == false)
        {
            ToggleSynthesis(false);
        }
    }

    /// <summary>
    /// Passes call activity and the session's process name to the heartbeat service; it does not
    /// change the displayed session list.
    /// </summary>
    public void Receive(AudioSessionChangedMessage message)
    {
        var isActive = message.State == AudioSessionState.AudioSessionStateActive;
        _heartbeatService.SetCallTrackingInformation(isActive, message.SessionEventsHandler.ProcessName);
    }

    public void Receive(WindowsSessionStateChangedMessage message)
    {
        // Only unlock triggers a restart; other session switch reasons are ignored.
        if (message.Reason == SessionSwitchReason.SessionUnlock)
        {
            _logger.Information(
                "HomePageViewModel.WindowsSessionStateChanged() Restarting audio pipeline due to SessionUnlock notification");
            _threadDispatcher.Post(() => { _audioPipelineService.Restart(); });
        }
    }

    public void Receive(ToggleSynthesisMessage message)
    {
        ToggleSynthesis(message.IsSynthesisEnabled);
    }

    /// <summary>
    /// Sets up the page for a logged-in agent: it stores the agent, logs the login, applies the
    /// stored voice, and applies outgoing and incoming synthesis from preferences or from
    /// admin-requested states, then starts the heartbeat. A null agent is ignored.
    /// </summary>
    public void Receive(AgentLoginMessage message)
    {
        if (message.Agent == null)
        {
            return;
        }

        _logger.Information(
            $"HomePageViewModel.AuthenticationStateChanged() Agent Authenticated: {message.Agent.LoginId} at workspace: {message.WorkspaceKey}");
        _currentAgent = message.Agent;
        _workspaceKey = message.WorkspaceKey;
        IsAuthenticated = true;
        
        // The CPU name is passed through SubstringStart with 150 before being sent.
        _threadDispatcher.Post(() => _telemetryService.LogEvent(new AgentLoginEvent(
            message.ElrinexUniqueId,
            message.Agent.LoginId,
            _machineInfoService.MachineName,
            _machineInfoService.OsVersion,
            _machineInfoService.ProcessorBrand.ToString(),
            _machineInfoService.GetCpuInfo().Name.SubstringStart(150),
            _machineInfoService.GetTotalMemory().ToString() ?? "Unknown",
            _modelService.SelectedVoice.Version,
            _machineInfoService.EngineVersion,
            _modelService.SelectedVoice.FileName,
            _modelService.SelectedVoice.Specialization.ToString(),
            _modelService.SelectedVoice.ModelKey,
            _machineInfoService.AppVersion,
            _machineInfoService.UserName,
            _machineInfoService.UserDomainName,
            message.IsAutoLogin,
            _commonSettings.ProductType,
            message.Auth0UserId)));

            
        var agentVoiceId = _currentAgent.AgentPreferences.AgentVoice;
        // Falls back to the first gender when the stored voice id matches neither option, which
        // again triggers the gender change hook.
        if (SelectedGender?.Id != agentVoiceId)
        {
            SelectedGender =
                Genders.FirstOrDefault(x => (int)x.Gender == agentVoiceId,
                    Genders[0]);
        }

        var appConfig = _currentAgent.AppConfig;
        var synthEnable = _currentAgent.AgentPreferences.IsSynthesisEnabled;
        var reqContext = SynthesisContext.UserLogin;
        // An admin-requested state in the app config overrides the agent's own preference and
        // switches the context to AdminStatus, which changes the telemetry reason and the saved
        // metadata.
        if (appConfig?.RequestedSynthState is { } requestedSynthState)
        {
            synthEnable = requestedSynthState;
            reqContext = SynthesisContext.AdminStatus;
        }

        // The toggle ability is set before the state call so the toggle message it sends carries
        // the right value.
        IsSynthesisToggleAbilityEnabled = appConfig?.IsSynthesisToggleAbilityEnabled ?? true;
        SynthesisDisabledWarningHeight = IsSynthesisToggleAbilityEnabled ? 80 : 65;
        SetSynthesisGridConfig();
        // Cached logins do not write preferences back, since the state came from stored data.
        SetSynthesisEnabledState(reqContext, synthEnable, true, !message.IsCached);
        _context.UpdateContext(ContextType.SynthesisToggleAbilityState, IsSynthesisToggleAbilityEnabled);

        IsIncomingSynthesisAbilityEnabled = appConfig?.IsIncomingSynthesisAbilityEnabled ?? false;
        // Incoming synthesis starts on only when both the ability and the agent's preference are
        // on; an admin-requested incoming state is honoured only while the ability is on.
        var synthIncomingEnable = IsIncomingSynthesisAbilityEnabled && _currentAgent.AgentPreferences.IsIncomingSynthesisEnabled;
        var reqIncomingContext = SynthesisContext.UserLogin;
        if (appConfig?.RequestedIncomingSynthState is { } requestedIncomingSynthState)
        {
            if (IsIncomingSynthesisAbilityEnabled)
            {
                synthIncomingEnable = requestedIncomingSynthState;
                reqIncomingContext = SynthesisContext.AdminStatus;
            }
        }
        SetIncomingSynthesisState(reqIncomingContext, synthIncomingEnable, true, !message.IsCached);
        _context.UpdateContext(ContextType.IncomingSynthesisAbilityState, IsIncomingSynthesisAbilityEnabled);
        
        
        // The heartbeat starts after both synthesis states have been applied.
        _threadDispatcher.Post(() =>
        {
            _heartbeatService.Initialize(_currentAgent, _workspaceKey);
        });
    }
    
    /// <summary>
    /// Turns synthesis off without telemetry or preference writes, then forgets the agent. The
    /// incoming ability is read from the agent's config before _currentAgent is cleared below.
    /// </summary>
    public void Receive(AgentDeactivateMessage message)
    {

        SetSynthesisEnabledState(SynthesisContext.AgentDeactivate, false, false, false);
        if (_currentAgent?.AppConfig?.IsIncomingSynthesisAbilityEnabled ?? false)
        {
            SetIncomingSynthesisState(SynthesisContext.AgentDeactivate, false, false, false);
        }
        IsAuthenticated = false;
        _currentAgent = null;
        _workspaceKey = string.Empty;
        _threadDispatcher.Post(() => { _heartbeatService.ClearHeartbeat(); });
    }

    /// <summary>
    /// Refreshes the input device list and reselects the chosen device. A null selection means no
    /// device, so any pending disable is dropped and the user is told no headsets were found.
    /// </summary>
    public void Receive(InputAudioDevicesChangedMessage message)
    {
        var messageDevice = message.SelectedDeviceInfo;
        if (messageDevice == null)
        {
            HideHomePageContent = false;
            Messenger.Send(new NotificationMessage("No headsets detected"));
        }

        _logger.Information("HomePageViewModel.InputAudioDevicesChanged(): " +
                            JsonSerializer.Serialize(message.AudioDevices));
        // Resets the input level display to zero while devices change.
        Messenger.Send(new InputPeakLevelChangedMessage(0));

        _uiDispatcher.BeginInvoke(() =>
        {
            View?.CloseDropdownControls();
            InputDevices = message.AudioDevices.ToList();
        });

        // Runs the selection and the reapply of the agent's outgoing synthesis state off the
        // caller's thread, with the Heartbeat context and no preference write; the admin-requested
        // state wins when present.
        Task.Run(() =>
        {
            SetInputDevice(messageDevice, false, true);

            if (_currentAgent != null && IsAuthenticated)
            {
                var synthEnable = _currentAgent.AgentPreferences.IsSynthesisEnabled;
                var reqContext = SynthesisContext.Heartbeat;

                if (_currentAgent.AppConfig?.RequestedSynthState is { } requestedSynthState)
                {
                    synthEnable = requestedSynthState;
                    reqContext = SynthesisContext.AdminStatus;
                }

                SetSynthesisEnabledState(reqContext, synthEnable, true, false);
            }
        });

        // The discovery service reports two flags; a message goes out if either is set, carrying
        // only the second.
        _threadDispatcher.Post(() =>
        {
            //Send a message if one of two Elrinex mics is detected
            _audioDiscoveryService.IsElrinexMicrophoneDefaultInputDevice(out var detected, out var isUiMic);
            if (detected || isUiMic)
            {
                Messenger.Send(new ElrinexMicrophoneDefaultChangedMessage(isUiMic));
            }

        });
    }

    /// <summary>
    /// Output counterpart of the input handler: it refreshes the list, selects the device and
    /// reapplies the incoming state. A missing device drops any pending disable but, unlike input,
    /// sends no notification.
    /// </summary>
    public void Receive(OutputAudioDevicesChangedMessage message)
    {
        var messageDevice = message.SelectedDeviceInfo;
        if (messageDevice == null)
        {
            HideHomePageContent = false;
        }

        _logger.Information("HomePageViewModel.OutputAudioDevicesChanged(): " +
                            JsonSerializer.Serialize(message.AudioDevices));
        _uiDispatcher.BeginInvoke(() =>
        {
            View?.CloseDropdownControls();
            OutputDevices = message.AudioDevices.ToList();
        });
        
        Task.Run(() =>
        {
            SetOutputDevice(messageDevice, false, true);

            if (_currentAgent != null && IsAuthenticated)
            {
                // Incoming synthesis is reapplied as on only if both the agent's preference and
                // the config ability are on; an admin-requested state replaces that only while the
                // ability is on.
                var synthEnable = _currentAgent.AgentPreferences.IsIncomingSynthesisEnabled && _currentAgent.AppConfig?.IsIncomingSynthesisAbilityEnabled == true;
                var reqContext = SynthesisContext.Heartbeat;

                if (_currentAgent.AppConfig?.RequestedIncomingSynthState is { } requestedIncomingSynthState)
                {
                    if (_currentAgent.AppConfig.IsIncomingSynthesisAbilityEnabled)
                    {
                        synthEnable = requestedIncomingSynthState;
                        reqContext = SynthesisContext.AdminStatus;
                    }
                }

                SetIncomingSynthesisState(reqContext, synthEnable, true, false);
            }
        });
        
        _threadDispatcher.Post(() =>
        {
            //Send a message if the Elrinex speaker is detected
            _audioDiscoveryService.IsElrinexSpeakerDefaultOutputDevice(out var _, out var elrinexOutputDefault);
            if (elrinexOutputDefault)
            {
                Messenger.Send(new ElrinexSpeakerDefaultChangedMessage(elrinexOutputDefault));
            }
        });
    }

    public void Receive(AudioPipelineErrorMessage message)
    {
        Messenger.Send(new NotificationMessage(message.Message));
    }
    
    /// <summary>
    /// Applies a fresh app config to the logged-in agent. Cached configs and configs arriving with
    /// no agent are ignored.
    /// </summary>
    public void Receive(AppConfigChangedMessage message)
    {
        
        if (_currentAgent == null)
        {
            return;
        }

        if (message.IsCached)
        {
            return;
        }
        
        var appConfig = message.AppConfig;
        _currentAgent.AppConfig = appConfig;
        // The outgoing admin state is applied before the ability flags below are refreshed, so its
        // toggle message carries the old toggle ability; the final message further down resends it
        // with the new one.
        if(appConfig?.RequestedSynthState is {} requestedSynthState)
        {   
            SetSynthesisEnabledState(SynthesisContext.AdminStatus, requestedSynthState, true, true);
        }
        
        IsIncomingSynthesisAbilityEnabled = appConfig?.IsIncomingSynthesisAbilityEnabled ?? false;
        IsSynthesisToggleAbilityEnabled = appConfig?.IsSynthesisToggleAbilityEnabled ?? true;
        
        // Incoming admin state is applied only after the ability has been refreshed, and only
        // while it is on.
        if(IsIncomingSynthesisAbilityEnabled && appConfig?.RequestedIncomingSynthState is {} requestedIncomingSynthState)
        {   
            SetIncomingSynthesisState(SynthesisContext.AdminStatus, requestedIncomingSynthState, true, true);
        }
        
        SynthesisDisabledWarningHeight = IsSynthesisToggleAbilityEnabled ? 80 : 65;
        Messenger.Send(new SynthesisToggleChangedMessage(IsSynthesisEnabled, IsSynthesisToggleAbilityEnabled, SynthesisContext.UserUiAbort));
        _context.UpdateContext(ContextType.SynthesisToggleAbilityState, IsSynthesisToggleAbilityEnabled);
    }

    /// <summary>
    /// Saves one preference through the agent service. Returns false with no request when there is
    /// no agent, the value is null, or a disable has no reason; returns true once the service call
    /// completes, and false when it throws. In every case after the initial guard, the disable
    /// reason is reset.
    /// </summary>
    private async Task<bool> UpdateAgentPreferences(AgentPreferenceAction action, object? value,
        SynthesisContext context)
    {
        if (_currentAgent == null || value == null)
        {
            return false;
        }

        try
        {
            // Only the two synthesis state actions carry a reason; other actions, such as voice,
            // send an empty one.
            var isElrinexStatePrefUpdate =
                action is AgentPreferenceAction.ElrinexState or AgentPreferenceAction.IncomingElrinexState;
            _logger.Information(
                $"HomePageViewModel.UpdateAgentPreferences(): action: {action}, value: {value}, context: {context}, " +
                $"reason: {(isElrinexStatePrefUpdate && !(bool)value ? SelectedElrinexDisabledReason : "none")} ");

            var reason = string.Empty;
            if (isElrinexStatePrefUpdate && value is bool isEnabled)
            {
                // Enabling always has a reason: admin and user get fixed texts, any other context
                // uses its description.
                if (isEnabled)
                {
                    switch (context)
                    {
                        case SynthesisContext.AdminStatus:
                            reason = "Set by Admin";
                            break;
                        case SynthesisContext.UserUi:
                            reason = "Set by User";
                            break;
                        default:
                            reason = context.GetDescription();
                            break;
                    }
                }
                else
                {
                    switch (context)
                    {
                        case SynthesisContext.AdminStatus:
                            reason = "Set by Admin";
                            break;
                        // A UI disable uses the chosen reason only when it differs from the first
                        // entry; otherwise it falls to the default and the reason is empty.
                        case SynthesisContext.UserUi when CanExecuteConfirmElrinexDisable():
                            reason = SelectedElrinexDisabledReason;
                            break;
                        case SynthesisContext.UserLogin:
                        case SynthesisContext.Heartbeat:
                        case SynthesisContext.AgentDeactivate:
                            reason = context.GetDescription();
                            break;
                        default:
                            reason = string.Empty;
                            break;
                    }

                    // Example: the user confirms a disable while the first entry is still
                    // selected, the UserUi case guard fails, reason stays empty, and the method
                    // returns false without calling the service.
                    if (string.IsNullOrEmpty(reason))
                    {
                        _logger.Information(
                            "HomePageViewModel.UpdateAgentPreferences() reason to disable elrinex was not selected, context: " +
                            context.GetDescription());
                        return false;
                    }
                }
            }

            var requestDto = new AgentPreferencesUpdateRequest
            {
                LoginId = _currentAgent.LoginId,
                PreferenceName = action.ToString(),
                NewValue = value,
                Reason = reason,
            };
            // UserUiAbort requests carry no updatedBy metadata; the others are tagged admin for
            // AdminStatus and user otherwise.
            if (context != SynthesisContext.UserUiAbort)
            {
                requestDto.Metadata.Add("updatedBy", context == SynthesisContext.AdminStatus ? "admin" : "user");
            }

            var agentId = _currentAgent.AgentId;
            var result = await _agentService.UpdatePreferencesAsync(agentId, requestDto);
            _logger.Information(
                $"UpdateAgentPreferences(): action: {action}, value: {value}, success : {result?.ActionResult}");
            
            // A disabled agent answer with Forbidden or NotFound forces a sign-out with the
            // matching reason; the method still returns true in these cases.
            if (result is { IsDisabled: true, StatusCode: ResponseCode.Forbidden })
            {
                _logger.Warning($"UpdateAgentPreferences(): action: {action}, agent is forbidden, forcing sign-out...");
                Messenger.Send<AgentLoginExpiredMessage>(new(ExpiryReason.UserDisabled));
            }
            else if (result is { IsDisabled: true, StatusCode: ResponseCode.NotFound })
            {
                _logger.Warning($"UpdateAgentPreferences(): action: {action}, agent is not found, forcing sign-out...");
                Messenger.Send<AgentLoginExpiredMessage>(new(ExpiryReason.UserNotFound));
            }
            return true;
        }
        catch (AgentAuthorizationException ex)
        {
            _logger.Error(ex.Message);
            Messenger.Send(new NotificationMessage(ex.Message));
        }
        catch (Exception ex)
        {
            Messenger.Send(new NotificationMessage(ex.Message));
        }
        finally
        {
            //Revert reason after attempted update. We don't want to persist this in-memory, only the UserPreference value persists
            SelectedElrinexDisabledReason = ElrinexDisabledReasons.First();
        }

        return false;
    }

    /// <summary>
    /// Example: voice selection visible and synthesis on gives the first color pair and height 108;
    /// hiding voice selection or turning synthesis off gives the second pair and 48.
    /// </summary>
    private void SetSynthesisGridConfig()
    {
        var color1 = "#151515";
        var color2 = "#161616";

        if (!IsVoiceSelectionVisible || !IsSynthesisEnabled)
        {
            color1 = "#161616";
            color2 = "#171717";
        }

        InputDeviceLabelGradient = $"{color1},{color2}";

        SynthesisGridHeight = !IsVoiceSelectionVisible ? 48 : IsSynthesisEnabled ? 108 : 48;
    }

    /// <summary>
    /// Only forwards the request; whoever handles the message decides what is shown.
    /// </summary>
    public void DisplayAutoUpdateNotification()
    {
        Messenger.Send<AutoUpdateDisplayNotificationMessage>(new());
    }

    public void AutoUpdateNotificationRestartNow()
    {
        Messenger.Send<AutoUpdateRestartNowMessage>(new());
    }

    /// <summary>
    /// Maps the update state to tooltip text and visibility. The restart button and the "has been
    /// updated" tooltip follow the message flags directly, whatever the state.
    /// </summary>
    public void Receive(AutoUpdateToggleUiMessage message)
    {
        IsAutoUpdateRestartButtonVisible = message.IsRestartRequired;
        IsAppHasBeenUpdatedTooltipVisible = message.AppHasBeenUpdated;
        switch (message.State)
        {
            case AutoUpdateUiState.Unknown:
                // The updated text is only replaced when the app was updated; it mentions a
                // machine restart when one is required.
                if (message.AppHasBeenUpdated)
                {
                    HasBeenUpdatedText = message.IsRestartRequired ?
                    "Elrinex application has been updated to a newer version, please restart your machine" :
                    "Elrinex application has been updated to a newer version.";
                }
                IsAutoUpdateTooltipVisible = false;
                break;
            case AutoUpdateUiState.DownloadCompletePendingClientRestart:
                AutoUpdateNotifText = "New Version Available, Update Now!";
                IsAutoUpdateTooltipVisible = true;
                break;
            case AutoUpdateUiState.Scheduled:
                // Start and end times are inserted with their default string form.
                AutoUpdateNotifText =
                    $"Update Scheduled at {message.StartTime} to {message.EndTime}";
                IsAutoUpdateTooltipVisible = true;
                break;
            case AutoUpdateUiState.DownloadCompleteClientRestartForced:
                AutoUpdateNotifText =
                    $"Elrinex application will force update at {message.StartTime}.";
                IsAutoUpdateTooltipVisible = true;
                break;
            default:
                // Any state not listed above hides the update tooltip.
                IsAutoUpdateTooltipVisible = false;
                break;
        }
    }

    /// <summary>
    /// Hides the "has been updated" tooltip; the next update message can show it again.
    /// </summary>
    public void AppHasBeenUpdatedClose()
    {
        IsAppHasBeenUpdatedTooltipVisible = false;
    }
}
