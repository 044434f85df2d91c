using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.App.Services;
using Elrinex.Desktop.App.ViewModels;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.AutoUpdate;
using Serilog;

namespace Elrinex.Desktop.App.Views;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private readonly ILogger _logger;
    private readonly IMessenger _messenger;
    private readonly IWindowFactory _windowFactory;
    private readonly string _featureName;
    private bool _hasSetWindowPosition;
    private MainWindowViewModel _viewModel;
    private Window _surveyWindow;
    private Window _autoUpdWindow;

    public MainWindow(ILogger logger, IMessenger messenger, IWindowFactory windowFactory, INpsSurveyManagerService npsSurveyManagerService)
    {
        // This runs before Height and the XAML size are applied. The first Activated repeats it
        // with the final size.
        AdjustWindowPosition();

        Title = "Elrinex Noise Cancellation";
        Height = 492;
        _featureName = "Noise Cancellation";
        Activated += MainWindow_Activated;
        StateChanged += MainWindow_StateChanged;

        _viewModel = App.GetService<MainWindowViewModel>();
        _viewModel.View = this;

        DataContext = _viewModel;

        InitializeComponent();

        _logger = logger;
        _messenger = messenger;
        _windowFactory = windowFactory;

        // The handlers use _logger and _windowFactory, so registration has to follow their
        // assignment.
        _messenger.Register<AutoUpdateToggleUiMessage>(this, OnToogleAutoUpdateMessage);
        _messenger.Register<AutoUpdateToastUiShowMessage>(this, OnShowAutoUpdateMessage);
        _messenger.Register<AutoUpdateToastUiCancelMessage>(this, OnCancelAutoUpdateMessage);

        _messenger.Register<NpsSurveyDetailsUiMessage>(this, OnShowSurveyMessage);
        _messenger.Register<NpsSurveyDetailsUiCancelMessage>(this, OnCancelSurveyMessage);
    }


    public void DisplayCompatibilityGrid()
    {
        // The overlay is shown before the opening animation starts. HideCompatibilityGrid hides it
        // at once and lets the closing animation run afterwards.
        MainWindow__OverlayGrid.Visibility = Visibility.Visible;
        // https://stackoverflow.com/questions/1493618/how-do-you-stop-a-storyboard-so-it-does-not-affect-an-element -> Even triggered storyboard attached to visibility can affect hit testing
        ((Storyboard)FindResource("MainWindow__CompatibilityPage_Animation_Start")).Begin();
    }

    public void HideCompatibilityGrid()
    {
        MainWindow__OverlayGrid.Visibility = Visibility.Hidden;
        ((Storyboard)FindResource("MainWindow__CompatibilityPage_Animation_End")).Begin();
    }

    public void ShowSynthesisStateChangeNotification(SynthesisType synthesisType, bool value)
    {
        var txt = MainWindow_SynthesisStatusNotificationText;
        // Reads as "Noise Cancellation for <synthesisType> Audio Enabled" or "... Disabled".
        txt.Text = $"{_featureName} for {synthesisType} Audio {(value ? "Enabled" : "Disabled")}";
        var storyboard = (Storyboard)FindResource("MainWindow_SynthesisStatusChangeNotification");
        // Made visible for each run. The storyboard's completion handler hides it again.
        txt.Visibility = Visibility.Visible;
        storyboard.Begin();
    }

    private void MainWindow_Activated(object sender, EventArgs e)
    {
        // Placement happens once. Later activations keep wherever the user dragged the window.
        if (_hasSetWindowPosition)
        {
            return;
        }

        AdjustWindowPosition();

        _hasSetWindowPosition = true;
    }

    private void AdjustWindowPosition()
    {
        var workArea = SystemParameters.WorkArea;
        // Keeps 20 px from the right and 60 px from the bottom of the work area. A right edge of
        // 1920 and width 360 give Left 1540; a bottom of 1040 and height 492 give Top 488.
        Left = workArea.Right - Width - 20;
        Top = workArea.Bottom - Height - 60;
    }

    private void MainWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        // Maximize is undone at once. The switch to Normal raises this handler again and takes the
        // non-minimized branch.
        if (WindowState == WindowState.Maximized)
        {
            WindowState = WindowState.Normal;
        }

        if (WindowState == WindowState.Minimized)
        {
            _viewModel?.NotifyAudioDeviceServiceOnWindowMinimized();
        }
        else
        {
            _viewModel?.NotifyAudioDeviceServiceOnWindowMaximized();
        }
    }

    protected override void OnClosed(EventArgs e)

    {
        base.OnClosed(e);
        // Closing the main window ends the application, including any open survey or update toast.
        Application.Current.Shutdown();
    }

    private void MainWindow_MinimizeButtonClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// This is to implement "navigation pane closing when user touches secondary area"
    /// The reason for the cast into telerik is because I cannot access the PaneToggleCloseButton explicitly, thus using the FindName function
    /// to find whether the specified control is disabled/enabled, giving a true/false value
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MainWindow_ScrollViewer_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (((ScrollViewer)sender).FindName("MainWindow__PaneToggleCloseButton") is Telerik.Windows.Controls.RadToggleButton toggleButton)
        {
            // closed once the press is handled, so a collapsed list doesn't stop the clicked item selecting its page
            Dispatcher.InvokeAsync(() => toggleButton.IsChecked = false);
        }
    }

    /// <summary>
    /// A press on the content area closes the navigation pane.
    /// </summary>
    private void MainWindow__NavigationContent_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        MainWindow__NavigationView.IsPaneOpen = false;
    }

    private void MainWindow__NavigationView_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      
    }

    private void MainWindow__CompatibilityIndicatorButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        this.DisplayCompatibilityGrid();
    }

    private void MainWindow__CompatibilityCloseButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        this.HideCompatibilityGrid();
    }

    /// <summary>
    /// A newly created survey or update window is not shown while the other kind exists. The
    /// waiting one is shown by the Closed handler of the other.
    /// </summary>
    private void OnShowSurveyMessage(object? recipient, NpsSurveyDetailsUiMessage message)
    {
        _logger.Debug($"MainWindow::OnShowSurveyMessage surveyWndExist:{_surveyWindow!=null} autoUpdWndExist:{_autoUpdWindow!=null}");
        // A new survey replaces any previous one. Closing the old one runs OnSurveyWindowClosed,
        // which may show a waiting update toast.
        _surveyWindow?.Close();
        _surveyWindow = _windowFactory.CreateWindow<NpsSurveyWindow, NpsSurveyViewModel>(viewModel => viewModel.Initialize(message.NpsSurveyDetailsDto));
        _surveyWindow.Closed += OnSurveyWindowClosed;
        // in case AutoUpdWnd exists, we should never show NPS window since we force update next and don't want to obscure AutoUpdWnd
        if (_autoUpdWindow==null)
        {
            _surveyWindow?.Show();
        }
    }
    private void OnShowAutoUpdateMessage(object? recipient, AutoUpdateToastUiShowMessage message)
    {
        _logger.Debug($"MainWindow::OnShowAutoUpdateMessage surveyWndExist:{_surveyWindow != null} autoUpdWndExist:{_autoUpdWindow != null}");
        if (_autoUpdWindow == null)
        {
            // Created only once. Repeated show messages reuse the existing toast.
            _autoUpdWindow = _windowFactory.CreateWindow<AutoUpdateToastWindow, AutoUpdateToastViewModel>(null);
            _autoUpdWindow.Closed += OnAutoUpdateWindowClosed;
            // before showing, let's hide Survey Wnd (in case it exists) - we want priority to
            // auto update notification
            //
            // in case SurveyWnd exists, the new AutoUpd toast will replace it
            // it means user won't take the SurveyWnd into consideration until AutoUpd Wnd is closed
            // it make sense because since we have a Force Update message pending, anyway the survey result
            // might be obvious, it means that if user downvoted his experience (lower than 8) what we want?
            // 1) wait for the coming force update to land
            // 2) if user was extremely happy (9 or 10), we want to support more than ever to enable update
            // wisely, we don't want to show survey result if we know that ElrinexApp is going to force update
            //
            // in a case a SurveyWnd does NOT exist, we still want to block it from being created, that's why
            // we have _autoUpdWindow indicator not null, and we will check later when the message will arrive
        }
        // A survey already on screen keeps the toast hidden until that survey closes.
        if (_surveyWindow==null)
        {
            _autoUpdWindow?.Show();
        }
    }

    private void OnToogleAutoUpdateMessage(object? recipient, AutoUpdateToggleUiMessage message)
    {
        // Only a forced restart closes an open survey. Its Closed handler then shows the toast.
        if (message.State== AutoUpdateUiState.DownloadCompleteClientRestartForced&& _surveyWindow!=null)
        {
            _logger.Warning("MainWindow::OnToogleAutoUpdateMessage: closing NPS window because ForceUpdateScheduled");
            _surveyWindow?.Close();
        }
    }

    private void OnSurveyWindowClosed(object? sender, EventArgs e)
    {
        _logger.Debug($"MainWindow::OnSurveyWindowClosed");
        // Unsubscribe and clear the field so the next message creates a fresh window, then show
        // the waiting toast, if any.
        _surveyWindow.Closed -= OnSurveyWindowClosed;
        _surveyWindow = null;
        _autoUpdWindow?.Show();
    }

    private void OnCancelSurveyMessage(object? recipient, NpsSurveyDetailsUiCancelMessage message)
    {
        _logger.Debug($"MainWindow::OnCancelSurveyMessage");
        _surveyWindow?.Close();
    }
    private void OnAutoUpdateWindowClosed(object? sender, EventArgs e)
    {
        _logger.Debug($"MainWindow::OnAutoUpdateWindowClosed");
        // Mirror of OnSurveyWindowClosed: release the toast, then show any waiting survey.
        _autoUpdWindow.Closed -= OnAutoUpdateWindowClosed;
        _autoUpdWindow = null;
        _surveyWindow?.Show();
    }
    private void OnCancelAutoUpdateMessage(object? recipient, AutoUpdateToastUiCancelMessage message)
    {
        _logger.Debug($"MainWindow::OnCancelAutoUpdateMessage");
        _autoUpdWindow?.Close();
    }
    private void MainWindow_SynthesisStatusChangeNotification_OnCompleted(object? sender, EventArgs e)
    {
        MainWindow_SynthesisStatusNotificationText.Visibility = Visibility.Hidden;
    }

    private void PART_ListBox_StackPanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Deferred for the same reason as in MainWindow_ScrollViewer_MouseDown.
        Dispatcher.InvokeAsync(() => MainWindow__NavigationView.IsPaneOpen = false);
    }
}
