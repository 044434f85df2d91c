using System;
using Telerik.Windows.Controls;

namespace Elrinex.Desktop.App.Helpers
{
    public static class DialogHelper
    {
        #region Public Methods

        /// <summary>
        /// Shows information for known exception - only error message. Does not display stack trace.
        /// </summary>
        public static void ShowKnownErrorDialog(Exception ex)
        {
            RadWindow.Alert(new DialogParameters()
            {
                Content = $"ERROR: {ex.Message}\n",
            });
        }

        /// <summary>
        /// Shows error message including stack trace, owned by MainWindow if it is visible
        /// </summary>
        public static void ShowErrorDialog(string source, Exception ex)
        {
            // The main window becomes the owner only when it is visible. If it is null or hidden,
            // the alert opens without an owner.
            if (System.Windows.Application.Current.MainWindow?.IsVisible == true)
            {
                RadWindow.Alert(new DialogParameters()
                {
                    Content = $"{ex.Message}\n{ex.StackTrace}",
                    Owner = System.Windows.Application.Current.MainWindow,
                });
            }
            else
            {
                RadWindow.Alert(new DialogParameters()
                {
                    Content = $"{ex.Message}\n{ex.StackTrace}",
                });
            }
        }

        #endregion
    }
}
