/*
 * Asks the user to accept an OS update. Accepting moves to the download page, and refusing logs
 * telemetry and shows the rejection page.
 */
using System.Windows;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    /// <summary>
    /// Interaction logic for OSUpdateRequestPage.xaml
    /// </summary>
    public partial class OSUpdateRequestPage
    {
        private MainWindow _window;

        public OSUpdateRequestPage(MainWindow window)
        {
            _window = window;

            _window.ChangeImage(Application.Current.Resources["OSUpdateRequestImage"] as System.Windows.Media.Imaging.BitmapImage, LocalizationHelper.Instance.GetString("ForzaImageNarratorText"));

            Loaded += (sender, e) => _window.SetInitialPageFocus(GetUpdateButton, OSUpdateRequestPageTitle);

            InitializeComponent();
        }

        private void NoThanksButton_Click(object sender, RoutedEventArgs e)
        {
            TelemetryManager.Instance.LogUserAction(UserAction.OsUpdateRefused);
            // Refusing leads to the same rejection page that OSUpdatePage shows when elevation is
            // cancelled.
            _window.ChangePage(PageType.OSUpdateRejection, PageType.OSUpdateRequest);
        }

        private void GetUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            _window.ChangePage(PageType.OSUpdate, PageType.OSUpdateRequest);
        }
    }
}
