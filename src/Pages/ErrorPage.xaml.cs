/*
 * Shows an error described by an ExceptionFormatter and logs it to telemetry on construction. It
 * offers either a lone close button or a close-and-retry pair. Retry returns to the app-install
 * page when the error came from an install failure. Otherwise it recomputes the starting page from
 * the command-line arguments, the device version and OS update compatibility.
 */
using System;
using System.Windows;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    public partial class ErrorPage
    {
        private MainWindow _window;
        private bool _restartFromInstall;

        public ErrorPage(ExceptionFormatter e, MainWindow window)
        {
            TelemetryManager.Instance.LogException(e);

            _window = window;
            _window.ChangeImage(null, string.Empty);

            // By the time Loaded fires the unused buttons have been removed. Focus therefore goes
            // to retry when it is present and to the lone close button otherwise.
            Loaded += (sender, e1) => _window.SetInitialPageFocus(RetryButton.IsVisible ? RetryButton : SingularCloseButton, ErrorPageTitleText);

            InitializeComponent();

            ErrorPageTitleText.Text = e.ErrorPageTitle;
            ErrorPageDescriptionText.Text = e.ErrorPageDescription;

            // Exactly one layout remains. With a retry action the singular close button is
            // removed, leaving the paired close and retry buttons; without one, only the singular
            // close button stays.
            if (e.HasRetryAction)
            {
                ButtonStackPanel.Children.Remove(SingularCloseButton);
                _restartFromInstall = e.IsInstallFailure;
            }
            else
            {
                ButtonStackPanel.Children.Remove(PairedCloseButton);
                ButtonStackPanel.Children.Remove(RetryButton);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _window.CloseApp();
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            PageType pageType;
            if (_restartFromInstall)
            {
                pageType = PageType.AppInstall;
            }
            else
            {
                pageType = InitialStateHelper.FindInitialState(Environment.GetCommandLineArgs(), DeviceVersionHelper.VersionNumber, RegKeyManager.IsOSUpdateCompatible());
            }

            _window.ChangePage(pageType, PageType.Error);
        }
    }
}
