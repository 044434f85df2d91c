/*
 * Keeps a topmost window centered horizontally on the primary screen, with its bottom edge at 90%
 * of the screen height. The position is recomputed after the first render and whenever the size
 * changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Elrinex.Desktop.Update;

public partial class ToastWindow : Window
{
    public ToastWindow()
    {
        InitializeComponent();

        this.Topmost = true;

        ContentRendered += (s, a) => SetWindowPos();
        SizeChanged += (s, a) => SetWindowPos();
    }

    private void SetWindowPos()
    {
        // On a 1920x1080 screen a 400x100 window gets Left (1920-400)/2 = 760 and Top 1080*0.9-100
        // = 872.
        Left = (SystemParameters.PrimaryScreenWidth - this.ActualWidth) / 2;
        Top = SystemParameters.PrimaryScreenHeight * 0.9 - this.ActualHeight;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Cancel is forced to false after the base handlers run, so a handler that tried to cancel
        // cannot keep the window open.
        e.Cancel = false;
    }

    private void ToastWindow__Minimize_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        this.WindowState = WindowState.Minimized;
    }
}
