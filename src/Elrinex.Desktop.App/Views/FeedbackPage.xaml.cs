/*
 * Hosts the feedback page and drives a dropdown list of feedback items. Picking an item closes the
 * dropdown, passes it to the view model if it has display text, and then clears the list
 * selection. The dropdown also closes when the list loses keyboard focus, and mouse wheel turns
 * over the list scroll the outer page.
 */
using Elrinex.Desktop.App.ViewModels;
using Elrinex.Desktop.Common.Models.Feedback;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Elrinex.Desktop.App.Views
{
    /// <summary>
    /// Interaction logic for FeedbackPage.xaml
    /// </summary>
    public partial class FeedbackPage : UserControl
    {
        private readonly FeedbackPageViewModel _viewModel;

        public FeedbackPage()
        {
            _viewModel = App.GetService<FeedbackPageViewModel>();

            _viewModel.View = this;

            // DataContext is set before InitializeComponent so bindings in the markup find the
            // view model when they are first created.
            DataContext = _viewModel;
            InitializeComponent();
            Height = 368;
        }

        private void FeedbackPage__FeedbackListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            //Scroll the parent control if one of the feedback list items has been scrolled

            RadListBox radListBox = sender as RadListBox;
            if (radListBox == null)
            {
                return;
            }

            ScrollViewer scrollViewer = radListBox.ParentOfType<ScrollViewer>();
            if (scrollViewer != null)
            {
                // Delta is positive when the wheel turns up, so a delta of 120 lowers the offset
                // by 120 and scrolls the page up. Marking the event handled keeps the list from
                // also scrolling itself.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }

        private void FeedbackPage__FeedbackListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            FeedbackItem select = FeedbackPage__FeedbackListBox.SelectedItem as FeedbackItem;
            if (select != null)
            {
                if (select != null)
                {
                    //Close the dropdown
                    FeedbackPage__FeedbackDropDown.IsOpen = false;

                    //Update the ViewModel with the selected item
                    if (!string.IsNullOrEmpty(select.FeedbackDisplay))
                    {
                        // Items with empty display text are skipped, but the dropdown still closes
                        // and the selection is still cleared.
                        _viewModel.SelectedFeedbackItem = select;
                    }
                }
            }

            //Clear the listbox selection to allow new keyboard choice to be made
            FeedbackPage__FeedbackListBox.SelectedItem = null;
        }


        private void FeedbackPage__FeedbackListBox_PreviewLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            FeedbackPage__FeedbackDropDown.IsOpen = false;
        }
    }
}
