/*
 * Implements the "showtoast" command, which shows ToastWindow on a dedicated STA thread that runs
 * its own WPF dispatcher loop. Execute returns 0 at once, while that foreground thread keeps the
 * process alive until closing the window shuts the dispatcher down, or until PerformUpdateCommand
 * kills the process.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using Serilog;

namespace Elrinex.Desktop.Update;

public class ShowToastNotificationCommand : Command
{
    private readonly ILogger _logger;

    public ShowToastNotificationCommand(ILogger logger) : base("showtoast", "Show toast notification about auto update process")
    {
        _logger = logger;
        var message = new Option<string>("--message", "Notification message text") { IsRequired = false };
        AddOption(message);
        this.SetHandler(Execute, message);
    }

    private Task<int> Execute(string text)
    {
        ShowToastWindow(text);
        return Task.FromResult(0);
    }

    private void ShowToastWindow(string text)
    {
        _logger.Information("Trying to show toast window");

        var t = new System.Threading.Thread(() =>
        {
            var toastWindow = new ToastWindow();
            // A null or empty message keeps the text the window already has.
            if (!string.IsNullOrEmpty(text))
            {
                toastWindow.ToastWindow__Message.Text = text;
            }
            // The handler runs on the window's own thread, so CurrentDispatcher is that thread's
            // dispatcher, and shutting it down lets Dispatcher.Run return.
            toastWindow.Closed += (s, e) =>
               System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);
            toastWindow.Show();
            System.Windows.Threading.Dispatcher.Run();
        });

        // WPF windows need an STA thread, and the apartment state must be set before Start.
        t.SetApartmentState(System.Threading.ApartmentState.STA);
        t.Start();
    }
}
