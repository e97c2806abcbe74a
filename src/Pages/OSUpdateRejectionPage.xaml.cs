/*
 * Shows a page that sets the main window's image and narration from resources, focuses the close
 * button once loaded, and closes the app when it is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    public partial class OSUpdateRejectionPage : Page
    {
        private MainWindow _window;

        public OSUpdateRejectionPage(MainWindow window)
        {
            _window = window;

            BitmapImage oriImage = Application.Current.Resources["OSUpdateRejectionImage"] as BitmapImage;
            _window.ChangeImage(oriImage, LocalizationHelper.Instance.GetString("OriImageNarratorText"), false);

            // Focus waits for Loaded, after InitializeComponent has created CloseButton and the
            // title text.
            Loaded += (sender, e) => { _window.SetInitialPageFocus(CloseButton, OSUpdateRejectionPageTitleText, false); };
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) { _window.CloseApp(false); }
    }
}
