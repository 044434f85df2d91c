/*
 * Keeps a topmost survey window centred across the work area and 40 units above its bottom edge,
 * re-placing it on load and on every size change. The survey manager service's
 * IsActiveSurveyPending flag is set true when the window is built and false when it closes.
 */
using Elrinex.Desktop.App.Services;
using System.Windows;
using System.Windows.Controls;

namespace Elrinex.Desktop.App.Views
{
    public partial class NpsSurveyWindow : Window
    {
        private readonly INpsSurveyManagerService _surveyManagerService;

        public NpsSurveyWindow(INpsSurveyManagerService surveyManagerService)
        {
            InitializeComponent();
            Topmost = true;
            _surveyManagerService = surveyManagerService;
            Loaded += NpsWindowLoaded;
            SizeChanged += NpsSurveyWindow_SizeChanged;
            _surveyManagerService.IsActiveSurveyPending = true;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            _surveyManagerService.IsActiveSurveyPending = false;
            Loaded -= NpsWindowLoaded;
            SizeChanged -= NpsSurveyWindow_SizeChanged;

        }

        private void NpsSurveyWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            AdjustWindowPosition();
        }

        /// <summary>
        /// ActualWidth and ActualHeight are only set after layout, so placement waits for Loaded
        /// rather than running in the constructor.
        /// </summary>
        private void NpsWindowLoaded(object sender, RoutedEventArgs e)
        {
            AdjustWindowPosition();
        }

        private void AdjustWindowPosition()
        {
            double screenWidth = SystemParameters.WorkArea.Width;
            double screenHeight = SystemParameters.WorkArea.Height;

            double windowWidth = this.ActualWidth;
            double windowHeight = this.ActualHeight;

            this.Left = SystemParameters.WorkArea.Left + (screenWidth - windowWidth) / 2;
            // For a work area of top 0 and height 1040 with a 300-high window, Top is 1040 - 300 -
            // 40 = 700.
            this.Top = SystemParameters.WorkArea.Top + screenHeight - windowHeight - 40;
        }
    }
}
