/*
 * Shows a topmost toast that positions itself near the bottom centre of the primary screen, and
 * brings the main window forward when clicked.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Elrinex.Desktop.App.Views;

public partial class AutoUpdateToastWindow : Window
{
    public AutoUpdateToastWindow()
    {
        InitializeComponent();

        Topmost = true;

        // ActualWidth and ActualHeight are only known after rendering, so positioning waits for
        // these events and reruns on each resize.
        ContentRendered += (object? s, EventArgs a) => SetWindowPos();
        SizeChanged += (object? s, SizeChangedEventArgs a) => SetWindowPos();
    }

    void SetWindowPos()
    {
        Left = (SystemParameters.PrimaryScreenWidth - this.ActualWidth) / 2;
        // Puts the bottom edge at 90% of screen height; with a 1080-pixel screen and a 100-pixel
        // toast, Top is 972 - 100 = 872.
        Top = (SystemParameters.PrimaryScreenHeight * 0.9) - ActualHeight;
    }

    private void AutoUpdateToastWindow__CloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private void AutoUpdateToastWindow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        Close();
        var mainWindow = Application.Current.MainWindow;
        if (mainWindow.WindowState == WindowState.Minimized)
        {
            mainWindow.WindowState = WindowState.Normal;
        }

        mainWindow.Activate();
    }
}
