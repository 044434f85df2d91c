/*
 * Drives the main window: it keeps the navigation list and the current page, a small notification
 * queue, the taskbar and compatibility indicators, the synthesis toggle state, the auto-update
 * banner and the about box. Most input arrives as messenger messages handled by the Receive
 * methods, which set observable properties the view binds to. Work that touches the UI is queued
 * through the UI dispatcher, and compatibility checks run through the thread dispatcher.
 * Compatibility reports from CompatibilityCheckMessage are cached, then reread each time a
 * HandleIcpVisibilityConfigMessage is handled; many handlers send that message so the tooltip,
 * border colour, indicator and grid refresh together. Login state gates navigation, and logging
 * out restores the authentication page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.App.Views;
using Elrinex.Desktop.Common.Extensions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.AutoUpdate;
using Elrinex.Desktop.Common.Models.Compatibility;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Services;
using Serilog;
using Telerik.Windows.Controls;

namespace Elrinex.Desktop.App.ViewModels
{
    [ObservableRecipient]
    public partial class MainWindowViewModel : ObservableObject,
                                               IRecipient<PageNavigationMessage>,
                                               IRecipient<UpdateTaskbarIndicatorMessage>,
                                               IRecipient<NotificationMessage>,
                                               IRecipient<AgentLoginMessage>,
                                               IRecipient<AgentDeactivateMessage>,
                                               IRecipient<InputPeakLevelChangedMessage>,
                                               IRecipient<SynthesisToggleChangedMessage>,
                                               IRecipient<IncomingSynthesisToggleChangedMessage>,
                                               IRecipient<AgentUpdatedMessage>,
                                               IRecipient<CompatibilityStateChangedMessage>,
                                               IRecipient<DisplayCompatibilityPageMessage>,
                                               IRecipient<ShowDeactivatePageMessage>,
                                               IRecipient<FlushNotificationQueueItemFromBottom>,
                                               IRecipient<AutoUpdateToggleUiMessage>,
                                               IRecipient<AutoUpdateDisplayNotificationMessage>,
                                               IRecipient<AppConfigChangedMessage>,
                                               IRecipient<CompatibilityCheckMessage>,
                                               IRecipient<HandleIcpVisibilityConfigMessage>,
                                               IRecipient<BringMainWindowToFocusMessage>,
                                               IDisposable
    {
        // Most notifications kept at once. When a new message arrives with the queue already
        // holding this many, the oldest entry (index 0) is dropped first.
        private const int NotificationLimit = 3;
        private readonly ILogger _logger;
        private readonly ITelemetryService _telemetryService;
        private readonly ICommonSettings _commonSettings;
        private readonly IDispatcher _uiDispatcher;
        private readonly IThreadDispatcher _threadDispatcher;
        private readonly ICompatibilityService _compatibilityService;
        private readonly IAudioDeviceService _audioDeviceService;
        private readonly IPerformanceCounterService _performanceCounterService;

        // Loaded once from an application pack resource and reused each time a Red taskbar status
        // is shown.
        private readonly BitmapFrame _taskbarIndicatorRedImage;

        // Null means no overlay; it is set only by the UpdateTaskbarIndicatorMessage handler and
        // cleared on logout.
        [ObservableProperty] private ImageSource _taskbarStatusImage;

        [ObservableProperty] private string _taskbarToolTip;

        [ObservableProperty] private ObservableCollection<NavigationItemViewModel> _navigationItems;

        [ObservableProperty] private ObservableCollection<object> _navigationFooter;

        // Page view model that the view shows. The SelectedNavigationItem setter assigns it, and
        // OnCurrentViewChanged uses that change to update footer visibility.
        [ObservableProperty] private ObservableObject _currentView;

        // Newest message is at the end and is the one shown. The timer pops from the end, and
        // ClearNotificationFromBottom drops from the front.
        [ObservableProperty] private ObservableCollection<string> _notificationQueue;

        [ObservableProperty] private bool _showNotificationWindow;

        // Mirrors the last queue entry, or empty when the queue is empty. It is also used to
        // reject an incoming message equal to the one on screen.
        [ObservableProperty] private string _currentNotification;

        [ObservableProperty] private bool _isDebugPageVisible;

        [ObservableProperty] private bool _isDeactivatePageVisible;

        [ObservableProperty] private bool _isAboutBoxVisible;

        [ObservableProperty] private bool _isElrinexControlFooterVisible;

        [ObservableProperty] private bool _isAgentLoggedIn;

        [ObservableProperty] private bool _isUpdatePageVisible;

        [ObservableProperty] private bool _isNavigationListboxVisible;

        [ObservableProperty] private bool _isSynthesisEnabled;

        [ObservableProperty] private bool _isIncomingSynthesisEnabled;

        [ObservableProperty] private bool _isIncomingSynthesisAbilityEnabled;

        [ObservableProperty] private bool _showIncomingSynthesisWarning;

        [ObservableProperty] private bool _isSynthesisToggleAbilityEnabled;

        [ObservableProperty] private AgentInfo _currentAgent;

        [ObservableProperty] private int _inputPeakLevel;

        [ObservableProperty] private bool _hideElrinexToggleOnControlFooter;

        // Fixed to 2 in the constructor and not changed elsewhere in this class.
        [ObservableProperty] private int _elrinexDisabledWarningColumn;

        [ObservableProperty] private bool _isCompatibilityIndicatorVisible;

        // Starts as Compatible, so no indicator, grid or taskbar overlay appears until a
        // CompatibilityStateChangedMessage reports otherwise.
        [ObservableProperty] private CompatibilityState _currentCompatibilityState = CompatibilityState.Compatible;

        [ObservableProperty] private bool _isCompatibilityPageVisible;

        [ObservableProperty] private string _compatibilityHeaderDisplay = string.Empty;

        [ObservableProperty] private bool _autoUpdateNotifIsVisible;

        [ObservableProperty] private bool _autoUpdateActionButtonVisible;

        [ObservableProperty] private bool _autoUpdateForceUpdateVisible;

        [ObservableProperty] private string _autoUpdateNotifText = string.Empty;

        // Border of the input device drop-down: red for a critical headset incompatibility,
        // otherwise the white brush made in the constructor.
        [ObservableProperty] private Brush _dropDownBorderColor = Brushes.White;

        [ObservableProperty] private bool _isCompatibilityGridBusyIndicatorVisible;


        // A notification whose text contains any of these entries (case-insensitive substring) is
        // never queued.
        private static readonly List<string> _excludedNotificationList = new List<string>() { "ConverterEngine" };

        // Guards the queue changes made by the timer tick, the clear commands and the
        // CollectionChanged handler.
        private readonly object _notificationLock;

        // Backing field for SelectedNavigationItem. The constructor sets it directly, so the login
        // check and side effects of the setter do not run for the initial page.
        private NavigationItemViewModel _selectedNavigationItem;
        private readonly DispatchTimer _notificationTimer;
        // Kept outside NavigationItems while hidden; OnIsDebugPageVisibleChanging adds it to or
        // removes it from the list.
        private readonly NavigationItemViewModel _debugPageNavigationItem;
        // Added last in the constructor so it is selected at startup. It is removed from the list
        // on login and appended again on deactivation.
        private readonly NavigationItemViewModel _authenticationNavigationItem;
        // Never left in NavigationItems. OnIsDeactivatePageVisibleChanging inserts it only long
        // enough to navigate to it by index.
        private readonly NavigationItemViewModel _deactivatePageNavigationItem;
        private readonly UpdatePageViewModel _updatePageViewModel;
        private readonly HomePageViewModel _homePageViewModel;

        // True until the first selection that actually changes. While true, the setter allows a
        // page change even without a logged-in agent.
        private bool _firstLaunch;

        // Telerik window built once in ConfigureAboutBox and shown modally from
        // OnIsAboutBoxVisibleChanged.
        private readonly RadWindow _aboutBoxWindow;
        private readonly Brush _redBrush;
        private readonly Brush _whiteBrush;

        // False until the first outgoing synthesis state change is applied. That first change
        // updates the toggle without a popup, and later changes show one; logout resets it.
        private bool _isSynthesisStateInitialized;
        // Same role as the outgoing flag, for incoming synthesis: the first state change is
        // applied silently.
        private bool _isIncomingSynthesisStateInitialized;

        // Display names of pages on which the control footer is hidden; OnCurrentViewChanged
        // compares the selected item's DisplayName against them.
        private readonly List<string> _invisibleFooterItems =
        [
            AppStringConstants.AppName,
            "Deactivate Key",
            "Debug"
        ];

        // Value from app config; it changes only through AppConfigChangedMessage.
        private bool _showIncompatibilityMessages = true;
        // Set by the "do not show" command and cleared on agent deactivation. While set,
        // incompatibility messages stay hidden whatever the config says.
        private bool _suppressIncompatibilityMessages;
        // Blocks a second manual compatibility check while one is in progress; it is cleared in
        // the finally block of RunCompatibilityTest.
        private bool _isCompatibilityCheckRunning;

        // Latest compatibility reports grouped by state, replaced whole by each
        // CompatibilityCheckMessage. The tooltip and border colour are worked out from it.
        private Dictionary<CompatibilityState, Collection<ICompatibilityReport>?> _reports = new Dictionary<CompatibilityState, Collection<ICompatibilityReport>?>();

        public MainWindowViewModel(IDispatcher dispatcher,
                                   IThreadDispatcher threadDispatcher,
                                   IMessenger messenger,
                                   ICommonSettings commonSettings,
                                   ILogger logger,
                                   ITelemetryService telemetryService,
                                   IMachineInfoService machineInfoService,
                                   ICompatibilityService compatibilityService,
                                   IModelService modelService,
                                   IAudioDeviceService audioDeviceService,
                                   IPerformanceCounterService performanceCounterService,
                                   AuthenticationPageViewModel authenticationPageViewModel,
                                   UpdatePageViewModel updatePageViewModel,
                                   HomePageViewModel homePageViewModel,
                                   AboutPageViewModel aboutPageViewModel,
                                   DebugPageViewModel debugPageViewModel,
                                   HelpPageViewModel helpPageViewModel,
                                   DeactivatePageViewModel deactivatePageViewModel,
                                   FeedbackPageViewModel feedbackPageViewModel)
        {
            Messenger = messenger;
            _logger = logger;
            _telemetryService = telemetryService;
            _uiDispatcher = dispatcher;
            _threadDispatcher = threadDispatcher;
            _commonSettings = commonSettings;
            _compatibilityService = compatibilityService;
            _audioDeviceService = audioDeviceService;
            _performanceCounterService = performanceCounterService;
            _notificationLock = new object();
            // Red brush for critical headset issues, used for both the input device label and the
            // drop-down border.
            _redBrush = (Brush)new BrushConverter().ConvertFromString("#FFFF8B83");
            // Default border brush, used when there is nothing to flag or when incompatibility
            // messages are hidden.
            _whiteBrush = (Brush)new BrushConverter().ConvertFromString("#29FFFFFF");
            _taskbarIndicatorRedImage =
                BitmapFrame.Create(new
                    Uri("pack://application:,,,/Elrinex.Desktop.App;component/Resources/TaskbarIndicatorRed.png"));

            TaskbarStatusImage = null;
            TaskbarToolTip = string.Empty;
            NavigationItems = new ObservableCollection<NavigationItemViewModel>();
            NavigationFooter = new ObservableCollection<object>();
            // Home, Help, Feedback and About fill indices 0 to 3 in this order.
            // PageNavigationMessage targets are used as indices into this list, so the order
            // matters.
            NavigationItems.Add(new NavigationItemViewModel("Home",
                                                            "MainWindow_HomePage_Navigation",
                                                            "MainWindow_Navigation_HomeDrawingImage",
                                                            homePageViewModel,
                                                            true,
                                                            .5d));

            NavigationItems.Add(new NavigationItemViewModel("Help",
                                                            "MainWindow_HelpPage_Navigation",
                                                            "MainWindow_Navigation_HelpDrawingImage",
                                                            helpPageViewModel,
                                                            true,
                                                            .13d));

            NavigationItems.Add(new NavigationItemViewModel("Feedback",
                                                            "MainWindow_FeedbackPage_Navigation",
                                                            "MainWindow_Navigation_FeedbackDrawingImage",
                                                            feedbackPageViewModel,
                                                            true,
                .13d));

            NavigationItems.Add(new NavigationItemViewModel("About",
                                                            "MainWindow_AboutPage_Navigation",
                                                            "MainWindow_Navigation_AboutDrawingImage",
                                                            aboutPageViewModel,
                                                            true,
                                                            .5d));

            // Passed false for what is likely its visible flag; it is made visible only when
            // OnIsDeactivatePageVisibleChanging navigates to it.
            _deactivatePageNavigationItem = new NavigationItemViewModel("Deactivate Key",
                                                                        "MainWindow_DeactivatePage_Navigation",
                                                                        "MainWindow_Navigation_DeactivateDrawingImage",
                                                                        deactivatePageViewModel,
                                                                        false,
                                                                        0);
            _debugPageNavigationItem = new NavigationItemViewModel("Debug",
                                                                   "MainWindow_DebugPage_Navigation",
                                                                   "MainWindow_Navigation_DebugDrawingImage",
                                                                   debugPageViewModel,
                                                                   true,
                                                                   .13d);

            _updatePageViewModel = updatePageViewModel;
            _homePageViewModel = homePageViewModel;

            _authenticationNavigationItem = new NavigationItemViewModel(AppStringConstants.AppName,
                                                                        "MainWindow_ActivatePage_Navigation",
                                                                        "MainWindow_Navigation_DeactivateDrawingImage",
                                                                        authenticationPageViewModel,
                                                                        true,
                                                                        .13d);

            NavigationItems.Add(_authenticationNavigationItem);
            // The authentication item was just appended, so it is the last entry and becomes the
            // start page.
            _selectedNavigationItem = NavigationItems.Last();
            // Written to the field rather than the property, so OnCurrentViewChanged does not run
            // during construction.
            _currentView = SelectedNavigationItem.ViewModel;

            _firstLaunch = true;

            NotificationQueue = new ObservableCollection<string>();
            // Every add or remove updates CurrentNotification and the window flag, and starts the
            // timer if it is idle.
            NotificationQueue.CollectionChanged += NotificationQueue_CollectionChanged;
            CurrentNotification = string.Empty;
            // Created stopped and started by RestartNotificationTimer when the queue has items.
            // Each tick removes one entry, so a message stays on screen about 3 seconds.
            _notificationTimer = new DispatchTimer(TimeSpan.FromSeconds(3), NotificationTimer_Tick, false);

            IsNavigationListboxVisible = true;

            // Registers every IRecipient handler of this class. After this line, messages sent by
            // other components can reach it.
            Messenger.RegisterAll(this);
            // Goes through OnIsDebugPageVisibleChanging only when the setting is true, since the
            // default is false. That handler writes the value back to settings and adds the Debug
            // item.
            IsDebugPageVisible = commonSettings.DebugMode;
            ElrinexDisabledWarningColumn = 2;

            _aboutBoxWindow = new RadWindow();
            var appVersion = machineInfoService.AppVersion ?? "";
            var env = commonSettings.ProductEnvironment.ToString();
            var engineVersion = machineInfoService.EngineVersion;
            var modelInfo = $"{modelService.AlgorithmDisplay} {modelService.SpecializationDisplay}";
            var modelVersion = modelService.ModelVersion;
            // A change to HideHomePageContent makes the drop-down border colour be worked out
            // again.
            homePageViewModel.PropertyChanged += HomePageViewModel_PropertyChanged;
            ConfigureAboutBox(appVersion, env, modelVersion, engineVersion, modelInfo);
        }

        public MainWindow View { get; set; }

        // Incompatibility UI shows only when the config allows it and the user has not chosen "do
        // not show" in this login session.
        private bool ShouldShowIncompatibilityMessages => _showIncompatibilityMessages && !_suppressIncompatibilityMessages;

        private void HomePageViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_homePageViewModel.HideHomePageContent))
            {
                // Defer execution to avoid threading exceptions due to UI updates.
                _uiDispatcher.BeginInvoke(() => { UpdateInputDeviceDropDownBorderColor(); }); 
            }
        }

        // Selecting a page before login is refused with a notification, unless it is the first
        // selection or the authentication item. A null value is ignored.
        public NavigationItemViewModel SelectedNavigationItem
        {
            get => _selectedNavigationItem;
            set
            {
                if (value == null)
                {
                    return;
                }

                if (!_firstLaunch
                    && !IsAgentLoggedIn
                    && value != _authenticationNavigationItem)
                {
                    Messenger.Send(new NotificationMessage("You need to log in to do that"));
                    return;
                }

                // The side effects below run only when the selection actually changes. Reselecting
                // the same item skips them but still sends the visibility refresh at the end.
                if (SetProperty(ref _selectedNavigationItem, value))
                {
                    // The service flag is true on the Help and Debug pages, matched by DisplayName
                    // without regard to case.
                    _performanceCounterService.IsHelpPageVisible =
                    value.DisplayName.Equals("Help", StringComparison.OrdinalIgnoreCase) || value.DisplayName.Equals("Debug", StringComparison.OrdinalIgnoreCase);

                    if (value.DisplayName.Equals("Feedback", StringComparison.OrdinalIgnoreCase))
                    {
                        Messenger.Send(new ResetFeedbackSubmissionMessage());
                    }

                    var isHomePage = value.DisplayName.Equals("Home", StringComparison.OrdinalIgnoreCase);
                    if (isHomePage)
                    {
                        Messenger.Send(new HideElrinexDisableWarningMessage());
                    }

                    // The footer synthesis toggle is hidden on Home, which is also the page that
                    // receives the hide-warning message.
                    HideElrinexToggleOnControlFooter = isHomePage;
                    // Assigned after the selection is stored, because OnCurrentViewChanged reads
                    // SelectedNavigationItem to decide footer visibility.
                    CurrentView = value.ViewModel;
                    _firstLaunch = false;
                }

                // Sent even when the selection did not change, so the compatibility indicator can
                // follow the current page, for example appearing only on Help.
                Messenger.Send(new HandleIcpVisibilityConfigMessage());
            }
        }

        // Input level polling is stopped while the window is minimized and restarted by the
        // maximized counterpart.
        public void NotifyAudioDeviceServiceOnWindowMinimized()
        {
            _audioDeviceService.IsElrinexMinimized = true;
            _audioDeviceService.StopInputLevelTimer();
        }

        public void NotifyAudioDeviceServiceOnWindowMaximized()
        {
            _audioDeviceService.IsElrinexMinimized = false;
            _audioDeviceService.StartInputLevelTimer();
        }

        // Ignored while no agent is logged in; otherwise the view shows its compatibility grid.
        public void Receive(DisplayCompatibilityPageMessage message)
        {
            if (CurrentAgent == null)
            {
                return;
            }

            View?.DisplayCompatibilityGrid();
        }

        // Setting Topmost to true and then back to false brings the window to the front without
        // leaving it pinned above other windows.
        public void Receive(BringMainWindowToFocusMessage message)
        {
            _logger.Information("MainWindow.Receive(BringMainWindowToFocusMessage) called");
            _uiDispatcher.BeginInvoke(() =>
            {
                if (View != null)
                {
                    View.Topmost = true;
                }

                View?.Activate();
                View?.Focus();

                if (View != null)
                {
                    View.Topmost = false;
                }

            });
        }

        // The new state takes effect only through the refresh message sent next, which updates the
        // indicator, grid and taskbar.
        public void Receive(CompatibilityStateChangedMessage message)
        {
            CurrentCompatibilityState = message.State;
            Messenger.Send(new HandleIcpVisibilityConfigMessage());
        }

        // Only stores the reports; the tooltip and border change at the next
        // HandleIcpVisibilityConfigMessage.
        public void Receive(CompatibilityCheckMessage message)
        {
            _reports = message.Reports;
        }

        // Central refresh on the UI dispatcher. The tooltip, indicator and border are updated
        // first. When messages are hidden or the state is Compatible, the grid is then hidden and
        // the taskbar overlay cleared; otherwise the page flag and header text are set.
        public void Receive(HandleIcpVisibilityConfigMessage message)
        {
            _uiDispatcher.BeginInvoke(() =>
            {
                HandleInputDeviceToolTip(_reports);
                UpdateCompatibilityIndicatorVisibility();
                UpdateInputDeviceDropDownBorderColor();

                if (!ShouldShowIncompatibilityMessages || CurrentCompatibilityState == CompatibilityState.Compatible)
                {
                    View?.HideCompatibilityGrid();
                    Messenger.Send(new UpdateTaskbarIndicatorMessage(TaskbarIndicatorStatus.None, string.Empty));
                    return;
                }

                IsCompatibilityPageVisible
                    = CurrentCompatibilityState != CompatibilityState.Compatible
                      && CurrentAgent != null;

                // CriticalIncompatible shows "Critical Issue", and any other incompatible state
                // shows "Issue".
                CompatibilityHeaderDisplay = CurrentCompatibilityState == CompatibilityState.CriticalIncompatible
                                                 ? "Critical Issue"
                                                 : "Issue";
            });
        }

        // Matches reports whose category name contains "headset" in any case, and only when their
        // state is CriticalIncompatible.
        private static bool IsHeadsetCriticalIncompatible(ICompatibilityReport report)
        {
            return report.CompatibilityCategory.ToString()
                         .Contains("headset", StringComparison.InvariantCultureIgnoreCase) &&
                   report.CompatibilityState == CompatibilityState.CriticalIncompatible;
        }

        // Queues its work through the UI dispatcher again. The first critical headset report found
        // sets the warning tooltip and red label and stops the search; if none is found, the
        // tooltip and label are reset.
        private void HandleInputDeviceToolTip(Dictionary<CompatibilityState, Collection<ICompatibilityReport>?> reports)
        {
            _uiDispatcher.BeginInvoke(() =>
            {
                bool headsetHasTooltipMessage = false;

                _logger.Debug(
                    $"HandleInputDeviceToolTip(): Processing {reports.Count} compatibility reports.");
                foreach (var report in reports.SelectMany(x => x.Value))
                {
                    if (IsHeadsetCriticalIncompatible(report) && ShouldShowIncompatibilityMessages)
                    {
                        _homePageViewModel.InputDeviceTooltipText = "Use USB wired headset only";
                        _homePageViewModel.InputDeviceLabelColor = _redBrush;
                        headsetHasTooltipMessage = true;

                        _logger.Information(
                            $"HandleInputDeviceToolTip(): Incompatible headset detected. " +
                            $"Tooltip set to {_homePageViewModel.InputDeviceTooltipText}.");

                        break;
                    }
                }

                if (!headsetHasTooltipMessage)
                {
                    _homePageViewModel.InputDeviceTooltipText = string.Empty;
                    _homePageViewModel.InputDeviceLabelColor = Brushes.White;

                    _logger.Information(
                        $"HandleInputDeviceToolTip(): No critical incompatibility detected. InputDeviceToolTip cleared.");
                }
            });
        }

        // Replaces the agent without touching login state or navigation.
        public void Receive(AgentUpdatedMessage message)
        {
            CurrentAgent = message.UpdatedAgent;
        }

        public void Receive(InputPeakLevelChangedMessage message)
        {
            InputPeakLevel = message.Volume;
        }

        // The numeric value of the target is used as an index into NavigationItems. For example, a
        // target of 1 selects the second item; values outside 0 to Count-1 are ignored.
        public void Receive(PageNavigationMessage message)
        {
            if (!IsAgentLoggedIn)
            {
                Messenger.Send(new NotificationMessage("You need to log in to do that"));
                return;
            }

            var target = Convert.ToInt32(message.Target);
            if (target >= 0 && target < NavigationItems.Count)
            {
                SelectedNavigationItem = NavigationItems[target];
            }
        }

        // The welcome notification appears only on the move from logged out to logged in, because
        // IsAgentLoggedIn is checked before it is set.
        public void Receive(AgentLoginMessage message)
        {
            CurrentAgent = message.Agent;
            if (!IsAgentLoggedIn)
            {
                Messenger.Send(new NotificationMessage("Welcome, " + message.Agent.LoginId));
            }

            IsAgentLoggedIn = true;
            IsElrinexControlFooterVisible = true;
            // Removing the authentication item leaves Home through About at indices 0 to 3 for
            // PageNavigationMessage.
            if (NavigationItems.Contains(_authenticationNavigationItem))
            {
                _authenticationNavigationItem.IsVisible = false;
                NavigationItems.Remove(_authenticationNavigationItem);
            }

            // Navigation goes through the message so the login check in
            // Receive(PageNavigationMessage) passes, since IsAgentLoggedIn is already true.
            Messenger.Send(new PageNavigationMessage(PageNavigationTarget.Home));
            // The automated compatibility check runs off the UI thread, and the agent is given to
            // the service before Run starts.
            _threadDispatcher.Post(async () =>
            {
                _compatibilityService.CurrentAgent = CurrentAgent;
                await _compatibilityService.Run(isAutomatedCheck: true);
            });
        }

        // The compatibility service is shut down at once. The UI reset is queued so that the
        // collection and bound properties change on the UI thread.
        public void Receive(AgentDeactivateMessage message)
        {
            _compatibilityService.Shutdown();

            _uiDispatcher.BeginInvoke(() =>
            {
                if (!NavigationItems.Contains(_authenticationNavigationItem))
                {
                    _authenticationNavigationItem.IsVisible = true;
                    NavigationItems.Add(_authenticationNavigationItem);
                }

                // The authentication item is selected before IsAgentLoggedIn is cleared; the
                // setter lets that item through in either state.
                SelectedNavigationItem = NavigationItems.Last();
                View?.HideCompatibilityGrid();
                IsAgentLoggedIn = false;
                IsElrinexControlFooterVisible = false;
                IsCompatibilityIndicatorVisible = false;
                IsCompatibilityPageVisible = false;
                // A "do not show" choice lasts only for one login, and the next agent sees
                // incompatibility messages again.
                _suppressIncompatibilityMessages = false;
                _isSynthesisStateInitialized = false;
                TaskbarStatusImage = null;
                TaskbarToolTip = string.Empty;
                CurrentAgent = null;
            });
        }

        // When the state is unchanged or the context is NoSynthesisToggled, the handler only marks
        // itself initialized and refreshes the binding. The first real change is applied without a
        // popup, and later changes show the state-change notification.
        public void Receive(SynthesisToggleChangedMessage message)
        {
            IsSynthesisToggleAbilityEnabled = message.IsToggleAbilityEnabled;
            if (IsSynthesisEnabled == message.IsSynthesisEnabled
                || message.SynthesisContext == SynthesisContext.NoSynthesisToggled)
            {
                _isSynthesisStateInitialized = true;
                OnPropertyChanged(nameof(IsSynthesisEnabled)); // the footer toggle shows the kept state again (e.g. after a cancel)
                return;
            }

            IsSynthesisEnabled = message.IsSynthesisEnabled;

            if (!_isSynthesisStateInitialized)
            {
                _isSynthesisStateInitialized = true;
                return;
            }

            _uiDispatcher.BeginInvoke(() => { View?.ShowSynthesisStateChangeNotification(SynthesisType.Outgoing, IsSynthesisEnabled); });
        }

        // Incoming synthesis counts as enabled only when both the requested state and the ability
        // are true. For example, ability true and enabled false gives enabled false and shows the
        // warning; ability false gives enabled false with no warning.
        public void Receive(IncomingSynthesisToggleChangedMessage message)
        {
            // Compares against the effective value (enabled AND ability), so a message that asks
            // to enable while the ability is off counts as unchanged when nothing is enabled yet.
            if ((IsIncomingSynthesisAbilityEnabled == message.IsIncomingSynthesisAbilityEnabled
                 && IsIncomingSynthesisEnabled == (message.IsIncomingSynthesisEnabled && message.IsIncomingSynthesisAbilityEnabled))
                || message.SynthesisContext == SynthesisContext.NoSynthesisToggled)
            {
                _isIncomingSynthesisStateInitialized = true;
                return;
            }

            IsIncomingSynthesisAbilityEnabled = message.IsIncomingSynthesisAbilityEnabled;
            IsIncomingSynthesisEnabled = message.IsIncomingSynthesisEnabled && IsIncomingSynthesisAbilityEnabled;
            ShowIncomingSynthesisWarning = IsIncomingSynthesisAbilityEnabled && !IsIncomingSynthesisEnabled;

            if (!_isIncomingSynthesisStateInitialized)
            {
                _isIncomingSynthesisStateInitialized = true;
                return;
            }

            _uiDispatcher.BeginInvoke(() => { View?.ShowSynthesisStateChangeNotification(SynthesisType.Incoming, IsIncomingSynthesisEnabled && IsIncomingSynthesisAbilityEnabled); });
        }

        // While messages are hidden or no agent is logged in, the overlay and tooltip are cleared
        // whatever status arrives.
        public void Receive(UpdateTaskbarIndicatorMessage message)
        {
            if (!ShouldShowIncompatibilityMessages || !IsAgentLoggedIn)
            {
                TaskbarStatusImage = null;
                TaskbarToolTip = string.Empty;

                return;
            }

            // Only Red shows an image. Any other status clears the image but still applies the
            // tooltip text.
            TaskbarStatusImage = message.Status == TaskbarIndicatorStatus.Red ? _taskbarIndicatorRedImage : null;
            TaskbarToolTip = message.ToolTip;
        }

        // Sets the banner text and buttons for each update state. Any state not listed just hides
        // the banner.
        public void Receive(AutoUpdateToggleUiMessage message)
        {
            switch (message.State)
            {
                // The download is complete and restart is optional: there is no text, only the
                // action button.
                case AutoUpdateUiState.DownloadCompletePendingClientRestart:
                    AutoUpdateNotifText = string.Empty;
                    AutoUpdateActionButtonVisible = true;
                    AutoUpdateForceUpdateVisible = false;
                    AutoUpdateNotifIsVisible = true;

                    break;

                case AutoUpdateUiState.Scheduled:
                    AutoUpdateNotifText = $"Update Scheduled at {message.StartTime} to {message.EndTime}";
                    AutoUpdateActionButtonVisible = false;
                    AutoUpdateForceUpdateVisible = false;
                    AutoUpdateNotifIsVisible = true;

                    break;

                // The download is complete and restart is forced: both the action and force-update
                // buttons are shown.
                case AutoUpdateUiState.DownloadCompleteClientRestartForced:
                    AutoUpdateNotifText = string.Empty;
                    AutoUpdateActionButtonVisible = true;
                    AutoUpdateForceUpdateVisible = true;
                    AutoUpdateNotifIsVisible = true;

                    break;

                default:
                    AutoUpdateNotifIsVisible = false;

                    break;
            }
        }

        public void Receive(AutoUpdateDisplayNotificationMessage message)
        {
            AutoUpdateNotifIsVisible = true;
        }

        public void HideAutoUpdateNotification()
        {
            AutoUpdateNotifIsVisible = false;
        }

        public void Receive(ShowDeactivatePageMessage message)
        {
            // The flag change goes through OnIsDeactivatePageVisibleChanging, which navigates to
            // the deactivate page and then resets the flag.
            _uiDispatcher.BeginInvoke(() => IsDeactivatePageVisible = true);
        }

        // Runs on the UI thread. At the limit, the oldest entry is dropped first. For example,
        // [A,B,C] plus D gives [B,C] and then [B,C,D]. A message equal to the one on screen
        // (ignoring case) or one on the excluded list is not added.
        public void Receive(NotificationMessage message)
        {
            _uiDispatcher.BeginInvoke(() =>
            {
                if (NotificationQueue.Count == NotificationLimit)
                {
                    ClearNotificationFromBottom();
                }

                if (!CurrentNotification.Equals(message.Message, StringComparison.OrdinalIgnoreCase) &&
                    !IsNotificationMessageExcluded(message.Message))
                {
                    NotificationQueue.Add(message.Message);
                }
            });
        }

        public void Receive(FlushNotificationQueueItemFromBottom message)
        {
            ClearNotificationFromBottom();
        }

        // A null config is ignored. A refresh is sent only when ShowIncompatibilityMessages
        // actually changes.
        public void Receive(AppConfigChangedMessage message)
        {
            if (message.AppConfig != null)
            {
                var prevVal = _showIncompatibilityMessages;
                _showIncompatibilityMessages = message.AppConfig.ShowIncompatibilityMessages;

                if (_showIncompatibilityMessages != prevVal)
                {
                    _logger.Debug($"MainWindowViewModel.AppConfigChangedMessage _showIncompatibilityMessages: {_showIncompatibilityMessages}");
                    Messenger.Send(new HandleIcpVisibilityConfigMessage());
                }
            }
        }

        private static bool IsNotificationMessageExcluded(string text)
        {
            foreach (var notification in _excludedNotificationList)
            {
                if (text.Contains(notification, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // When messages are shown, the colour is set and logged only if it differs from the
        // current one. When they are hidden, it is reset to white without a check.
        private void UpdateInputDeviceDropDownBorderColor()
        {
            if (ShouldShowIncompatibilityMessages)
            {
                var newColor = GetInputDeviceDropDownBorderColor(_reports);

                if (DropDownBorderColor != newColor)
                {
                    _logger.Information($"UpdateInputDeviceDropDownBorderColor(): Border color changed from {DropDownBorderColor} to {newColor}.");
                    DropDownBorderColor = newColor;
                }
            }
            else
            {
                DropDownBorderColor = _whiteBrush;
            }
        }

        // Returns white while the home page content is hidden or messages are hidden. Otherwise it
        // returns red when any cached report is a critical headset incompatibility.
        private Brush GetInputDeviceDropDownBorderColor(Dictionary<CompatibilityState, Collection<ICompatibilityReport>?> reports)
        {
            if (_homePageViewModel.HideHomePageContent || !ShouldShowIncompatibilityMessages)
            {
                return _whiteBrush;
            }

            foreach (var report in reports.SelectMany(x => x.Value))
            {
                if (IsHeadsetCriticalIncompatible(report))
                {
                    return _redBrush;
                }
            }

            return _whiteBrush;
        }

        // Each tick removes the entry at the end, then shows the new last entry. Once nothing is
        // left, the window is hidden and the timer stops until the next message arrives.
        private void NotificationTimer_Tick(object sender, EventArgs e)
        {
            lock (_notificationLock)
            {
                _uiDispatcher.BeginInvoke(() =>
                {
                    if (NotificationQueue.Count > 0)
                    {
                        NotificationQueue.RemoveLast();
                        CurrentNotification = NotificationQueue.LastOrDefault() ?? string.Empty;
                        if (NotificationQueue.Count == 0 || string.IsNullOrEmpty(CurrentNotification))
                        {
                            ShowNotificationWindow = false;
                            _notificationTimer.Stop();
                        }
                    }
                    else
                    {
                        ShowNotificationWindow = false;
                        _notificationTimer.Stop();
                    }
                });
            }
        }

        // The indicator shows only when messages are allowed, the state is not Compatible, an
        // agent is logged in and the Help page is selected.
        private void UpdateCompatibilityIndicatorVisibility()
        {
            _logger.Debug(
                $"UpdateCompatibilityIndicatorVisibility(): CurrentCompatibilityState: {CurrentCompatibilityState}, " +
                $"ShouldShowIncompatibilityMessages: {ShouldShowIncompatibilityMessages}, " +
                $"AgentLoggedIn: {CurrentAgent != null}");
            if (ShouldShowIncompatibilityMessages)
            {
                IsCompatibilityIndicatorVisible
                    = CurrentCompatibilityState != CompatibilityState.Compatible &&
                    CurrentAgent != null &&
                    SelectedNavigationItem.DisplayName.Equals("Help", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                IsCompatibilityIndicatorVisible = false;
            }
        }

        // Starts the timer only when it is idle and there is something to show, so new messages do
        // not reset the countdown of a running timer.
        private void RestartNotificationTimer()
        {
            if (!_notificationTimer.IsEnabled && NotificationQueue.Count > 0)
            {
                _notificationTimer.Start();
            }
        }

        // Fires for every add and remove, including those made by the timer and clear commands.
        // The window is shown, then hidden again if the queue emptied or the last entry is empty.
        private void NotificationQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lock (_notificationLock)
            {
                ShowNotificationWindow = true;
                CurrentNotification = NotificationQueue.LastOrDefault() ?? string.Empty;
                if (NotificationQueue.Count == 0 || string.IsNullOrEmpty(CurrentNotification))
                {
                    ShowNotificationWindow = false;
                }
            }

            RestartNotificationTimer();
        }

        // Stops the timer, detaches the tick handler and disposes the timer; Dispose(true) calls
        // it.
        public void CleanupTimer()
        {
            if (_notificationTimer != null)
            {
                _notificationTimer.Stop();
                _notificationTimer.Tick -= NotificationTimer_Tick;
                _notificationTimer.Dispose();
            }
        }

        // The model description goes in the header and the versions and environment in the body.
        // The window is fixed in size and position and centred on the application's main window.
        private void ConfigureAboutBox(string appVersion, string env, string modelVersion, string engineVersion, string modelInfo)
        {
            _aboutBoxWindow.Header = modelInfo;
            _aboutBoxWindow.Height = 175;
            _aboutBoxWindow.Width = 275;
            _aboutBoxWindow.HorizontalAlignment = HorizontalAlignment.Center;
            _aboutBoxWindow.CanMove = false;
            _aboutBoxWindow.ResizeMode = ResizeMode.NoResize;
            _aboutBoxWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _aboutBoxWindow.Owner = Application.Current.MainWindow;
            // One exact version string is replaced by a shorter display value; any other version
            // is shown as reported.
            if (modelVersion == "1.24.0628.1")
            {
                modelVersion = "1.2";
            }
            var boxInfo = $"    App Version: {appVersion}\n" +
                          $"    Model Version: {modelVersion}\n" +
                          $"    Engine Version: {engineVersion}\n" +
                          $"    Environment: {env}\n\n" +
                          $"   Copyright © 2023-2025 Elrinex.example\n   www.elrinex.example";
            _aboutBoxWindow.Content = boxInfo;
        }

        // Sends the requested state. Turning synthesis off also returns to Home and shows the
        // disabled warning there.
        [RelayCommand]
        private void ToggleSynthesis(bool enable)
        {
            Messenger.Send(new ToggleSynthesisMessage(IsSynthesisEnabled: enable));
            if (!enable)
            {
                Messenger.Send(new PageNavigationMessage(PageNavigationTarget.Home));
                Messenger.Send(new ShowElrinexDisabledWarningMessage());
            }
        }

        // Does nothing without a logged-in agent. The running flag is checked inside the posted
        // work, so a second click during a check only logs a warning. The busy indicator shows for
        // the run plus a 300 ms delay, and then a completion notification is queued.
        [RelayCommand]
        private async Task RunCompatibilityTest()
        {
            if (CurrentAgent == null)
            {
                _logger.Error("MainWindow.RunCompatibilityTest() Cannot run compatibility check as CurrentAgent is null.");
                return;
            }

            await _threadDispatcher.Post(async () =>
            {
                try
                {
                    if (_isCompatibilityCheckRunning)
                    {
                        _logger.Warning("MainWindow.RunCompatibilityTest() Cannot run compatibility check as an existing check is in progress, try again shortly.");
                        return;
                    }

                    IsCompatibilityGridBusyIndicatorVisible = true;
                    _isCompatibilityCheckRunning = true;
                    await _compatibilityService.Run(isAutomatedCheck: false);
                    await Task.Delay(300);
                    _uiDispatcher.BeginInvoke(() => Messenger.Send(new NotificationMessage("Compatibility check complete")));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, nameof(CompatibilityPageViewModel) + $".{nameof(RunCompatibilityTest)}()");
                }
                finally
                {
                    // Always runs, so a failed check still clears the running flag and the busy
                    // indicator.
                    _isCompatibilityCheckRunning = false;
                    IsCompatibilityGridBusyIndicatorVisible = false;
                }
            });
        }

        [RelayCommand]
        private void ToggleDebugMode()
        {
            _uiDispatcher.BeginInvoke(() => IsDebugPageVisible = !IsDebugPageVisible);
        }

        [RelayCommand]
        private void ToggleAboutBox()
        {
            _uiDispatcher.BeginInvoke(() => IsAboutBoxVisible = !IsAboutBoxVisible);
        }

        // Removes the newest entry, the one on screen; CollectionChanged then shows the next one.
        [RelayCommand]
        private void ClearNotification()
        {
            lock (_notificationLock)
            {
                if (NotificationQueue.Count > 0)
                {
                    NotificationQueue.RemoveLast();
                }
            }
        }

        // Removes the oldest entry (index 0). Receive(NotificationMessage) also uses it to make
        // room at the limit.
        [RelayCommand]
        private void ClearNotificationFromBottom()
        {
            lock (_notificationLock)
            {
                if (NotificationQueue.Count > 0)
                {
                    NotificationQueue.RemoveAt(0);
                }
            }
        }

        [RelayCommand]
        private void AutoUpdateNotifHide()
        {
            AutoUpdateNotifIsVisible = false;
        }

        [RelayCommand]
        private void AutoUpdateNotifUpdateNow()
        {
            _updatePageViewModel.TriggerStartInstall(AutoUpdateTriggerReason.Manual);
        }

        // Hides incompatibility messages until the agent is deactivated. It logs telemetry,
        // refreshes the indicators, clears the taskbar overlay and returns to Home.
        [RelayCommand]
        private void DoNotShowCompatibilityMessages()
        {
            _suppressIncompatibilityMessages = true;
            _logger.Debug("MainWindowViewModel.DoNotShowCompatibilityMessages()");
            _telemetryService.LogEvent(new DoNotShowCompatibilityMessagesEvent("Do not show button clicked."));
            Messenger.Send(new HandleIcpVisibilityConfigMessage());
            Messenger.Send(new UpdateTaskbarIndicatorMessage(TaskbarIndicatorStatus.None, string.Empty));
            Messenger.Send(new PageNavigationMessage(PageNavigationTarget.Home));
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose managed state (managed objects)
                CleanupTimer();
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        // The footer is hidden when the selected item's DisplayName is in _invisibleFooterItems
        // (authentication, Deactivate Key, Debug) and shown otherwise.
        partial void OnCurrentViewChanged(ObservableObject value)
        {
            IsElrinexControlFooterVisible = !_invisibleFooterItems.Contains(SelectedNavigationItem.DisplayName);
        }

        // Runs before the value is stored and saves it to settings. The list change is queued:
        // showing appends the Debug item if it is missing. Hiding while Debug is selected first
        // leaves that page, going to Home if logged in and to the authentication page otherwise,
        // and then removes the item.
        partial void OnIsDebugPageVisibleChanging(bool value)
        {
            _commonSettings.DebugMode = value;
            _uiDispatcher.BeginInvoke(() =>
            {
                if (value)
                {
                    if (!NavigationItems.Contains(_debugPageNavigationItem))
                    {
                        NavigationItems.Insert(NavigationItems.Count, _debugPageNavigationItem);
                    }
                }
                else
                {
                    if (SelectedNavigationItem.DisplayName.Equals("Debug", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsAgentLoggedIn)
                        {
                            Messenger.Send(new PageNavigationMessage(PageNavigationTarget.Home));
                        }
                        else
                        {
                            _authenticationNavigationItem.IsVisible = true;
                            SelectedNavigationItem = _authenticationNavigationItem;
                        }
                    }

                    NavigationItems.Remove(_debugPageNavigationItem);
                }
            });
        }

        // Inserting at the Deactivate index lets the navigation message select this item by index.
        // It is removed from the list at once, while it stays as the current page. The flag is
        // then reset, so the next show request counts as a change again.
        partial void OnIsDeactivatePageVisibleChanging(bool value)
        {
            _uiDispatcher.BeginInvoke(() =>
            {
                if (value)
                {
                    NavigationItems.Insert((int)PageNavigationTarget.Deactivate, _deactivatePageNavigationItem);
                    NavigationItems[(int)PageNavigationTarget.Deactivate].IsVisible = true;
                    Messenger.Send(new PageNavigationMessage(PageNavigationTarget.Deactivate));
                    NavigationItems.Remove(_deactivatePageNavigationItem);
                    IsDeactivatePageVisible = !value;
                }
            });
        }

        // ShowDialog blocks until the window closes. The flag is then cleared so the next toggle
        // reopens the box; setting it to false also calls this method again, which does nothing
        // for false.
        partial void OnIsAboutBoxVisibleChanged(bool value)
        {
            if (value)
            {
                _aboutBoxWindow.ShowDialog();
            }

            IsAboutBoxVisible = false;
        }
    }
}
