/*
 * Shows an agreement page whose Continue button stays disabled until the agreement checkbox is
 * checked and a background check for disabled Windows services has finished. The constructor sets
 * the window image, the focus handler and the title tag, then starts InitializeAsync. When that
 * check completes, the button's label and the click route depend on whether any disabled services
 * were found. If some were, the user goes to the service page with that list; otherwise the user
 * goes to app install.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    /// <summary>
    /// Interaction logic for AgreementAcceptancePage.xaml
    /// </summary>
    public partial class AgreementAcceptancePage : Page
    {
        private MainWindow _window;
        private Task _initializeTask;
        /// <summary>
        /// Set only after the service check finishes, even if it threw, so Continue cannot be
        /// enabled before its label and route are settled.
        /// </summary>
        private bool _initialized;

        public AgreementAcceptancePage(MainWindow window, bool isOsUpdateSuccessPage)
        {
            _window = window;
            _window.ChangeImage(Application.Current.Resources["OSUpdateSuccessImage"] as BitmapImage, LocalizationHelper.Instance.GetString("UltimatePassImageNarratorText"));

            Loaded += (sender, e) =>
            {
                _window.SetInitialPageFocus(AgreementCheckbox, AgreementAcceptancePageTitleText);
            };

            InitializeComponent();

            // After an OS update the same page greets the user with the update's success.
            AgreementAcceptancePageTitleText.Tag = isOsUpdateSuccessPage ? "OSUpdateSuccessPageTitleText" : nameof(AgreementAcceptancePageTitleText);

            // This runs before the async check completes, so the button starts disabled whatever
            // the checkbox state is.
            UpdateContinueButton();

            _initializeTask = InitializeAsync();
        }

        private IList<Win32Service> _services;
        private bool _servicesDisabled;
        private async Task InitializeAsync()
        {
            try
            {
                // OS update success gives us a chance to cancel out of auto install if there
                // disabled windows services preventing us from autoinstall
                _services = await Win32Service.GetDisabledServicesAsync();
                // A null or empty list counts as no disabled services.
                _servicesDisabled = _services != null && _services.Count > 0;
            }
            catch (Exception e)
            {
                // On failure _servicesDisabled stays false, so Continue falls back to the app
                // install route.
                TelemetryManager.Instance.LogException(new ExceptionFormatter(e, PageType.OSUpdateSuccess));
            }

            string continueButtonStringId = _servicesDisabled ? "NextButtonText" : "ContinueButtonText";
            ContinueButton.Content = LocalizationHelper.Instance.GetString(continueButtonStringId);

            _initialized = true;
            UpdateContinueButton();
        }

        private void UpdateContinueButton()
        {
            // IsChecked is nullable, and comparing it with true treats an indeterminate (null)
            // state as unchecked.
            ContinueButton.IsEnabled = _initialized && AgreementCheckbox.IsChecked == true;
        }

        internal void AgreementCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            UpdateContinueButton();
        }

        internal void AgreementCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateContinueButton();
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            if (_servicesDisabled)
            {
                _window.ChangeToWin32ServicePage(_services, PageType.AgreementAcceptance);
            }
            else
            {
                _window.ChangePage(PageType.AppInstall, PageType.AgreementAcceptance);
            }
        }

        private void ViewAgreementLink_Click(object sender, RoutedEventArgs e)
        {
            _window.ChangePage(PageType.UserAgreement, PageType.OSUpdateSuccess);
        }
    }
}
