/*
 * Hosts the home page and turns choices in three dropdown lists (input device, output device and a
 * disabled reason) into view model updates. Each selection handler closes its dropdown and passes
 * the choice on only when it is usable. It then clears the list selection so the same entry can be
 * picked again. Focus loss on either dropdown closes all three, wheel turns over a list scroll the
 * outer page, and clicks on the update tooltips are forwarded to the view model.
 */
using Elrinex.Desktop.App.ViewModels;
using Elrinex.Desktop.Common.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Elrinex.Desktop.App.Views
{
    /// <summary>
    /// Interaction logic for HomePage.xaml
    /// </summary>
    public partial class HomePage : UserControl
    {
        private HomePageViewModel _viewModel;

        public HomePage()
        {
            _viewModel = App.GetService<HomePageViewModel>();

            _viewModel.View = this;

            // Set before InitializeComponent so markup bindings resolve against this view model
            // when they are created.
            DataContext = _viewModel;
            InitializeComponent();
            Height = 368;
        }

        private void RadListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            //Scroll the parent control if one of the device list items has been scrolled

            RadListBox radListBox = sender as RadListBox;
            if (radListBox == null)
            {
                return;
            }

            ScrollViewer scrollViewer = radListBox.ParentOfType<ScrollViewer>();
            if (scrollViewer != null)
            {
                // Subtracting Delta means an upward turn (positive delta, e.g. 120) moves the page
                // up by 120, and marking the event handled stops the list box from scrolling as
                // well. With no outer ScrollViewer, the event is left to the list.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Closes all three dropdowns regardless of which one lost focus, so no popup stays open
        /// when the user moves on.
        /// </summary>
        public void CloseDropdownControls()
        {

            //device dropdown
            HomePage__InputDeviceDropDown.IsOpen = false;
            HomePage__OutputDeviceDropDown.IsOpen = false;

            //disabled reason
            HomePage__ElrinexDisableReasonDropDown.IsOpen = false;
        }


        private void HomePage__InputDeviceListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            AudioDeviceInfo select = HomePage__InputDeviceListBox.SelectedItem as AudioDeviceInfo;
            if (select != null && select != default(AudioDeviceInfo))
            {

                //close the dropdown
                HomePage__InputDeviceDropDown.IsOpen = false;

                //Device Changed
                if (!string.IsNullOrEmpty(select.DeviceId))
                {
                    // IDs are compared ignoring case, so picking the device already in use makes
                    // no call and nothing is saved, even if its ID differs only in letter case.
                    if (!string.Equals(select.DeviceId, _viewModel.SelectedInputDevice?.DeviceId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Passes the choice with saving on and marked as not automatically
                        // selected.
                        _viewModel.SetInputDevice(select, saveDevice: true, isAutoSelected: false);
                    }
                }

                //Clear the listbox selection to allow new keyboard choice to be made
                HomePage__InputDeviceListBox.SelectedItem = null;
            }
        }

        private void HomePage__OutputDeviceListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            AudioDeviceInfo select = HomePage__OutputDeviceListBox.SelectedItem as AudioDeviceInfo;
            if (select != null && select != default(AudioDeviceInfo))
            {

                //close the dropdown
                HomePage__OutputDeviceDropDown.IsOpen = false;

                //Device Changed
                if (!string.IsNullOrEmpty(select.DeviceId))
                {
                    // Same rule as the input list: an unchanged ID, ignoring case, skips the
                    // update.
                    if (!string.Equals(select.DeviceId, _viewModel.SelectedOutputDevice?.DeviceId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        _viewModel.SetOutputDevice(select, saveDevice: true, isAutoSelected: false);
                    }
                }

                //Clear the listbox selection to allow new keyboard choice to be made
                HomePage__OutputDeviceListBox.SelectedItem = null;
            }
        }

        private void HomePage__ElrinexDisabledReasonListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Reason entries are plain strings; a null or empty one leaves the dropdown open and
            // the selection in place.
            string select = HomePage__ElrinexDisableReasonListBox.SelectedItem as string;
            if (select != null && !string.IsNullOrEmpty(select))
            {
                HomePage__ElrinexDisableReasonDropDown.IsOpen = false;
                _viewModel.SelectedElrinexDisabledReason = select;

                //Clear the listbox selection to allow new keyboard choice to be made
                HomePage__ElrinexDisableReasonListBox.SelectedItem = null;
            }
        }

        private void HomePage__InputDeviceDropDown_PreviewLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            //close the dropdown if it is still open
            CloseDropdownControls();
        }

        private void HomePage__ElrinexDisableReasonDropDown_PreviewLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            //close the dropdown if it is still open
            CloseDropdownControls();
        }

        private void HomePage__AutoUpdateTooltipGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The tooltip handlers only forward the click, and the null-conditional skips the call
            // if no view model is set.
            _viewModel?.DisplayAutoUpdateNotification();
        }

        private void HomePage__AppHasBeenUpdatedTooltipGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _viewModel?.AppHasBeenUpdatedClose();
        }

        private void HomePage__AppHasBeenUpdatedTooltipGrid_RestartNowMouseDown(object sender, MouseButtonEventArgs e)
        {
            _viewModel?.AutoUpdateNotificationRestartNow();
        }
    }
}
