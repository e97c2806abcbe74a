/*
 * Shows one of two end states, a failed OS update or the user's rejection of it. The two differ
 * only in their title and description keys and their image, and the close button exits the app.
 */
using System.Windows;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    public partial class OSUpdateFailedPage
    {
        private MainWindow _window;

        public OSUpdateFailedPage(MainWindow window, bool isOsUpdateRejectionPage)
        {
            _window = window;
            Loaded += (sender, e) => _window.SetInitialPageFocus(CloseButton, OSUpdateFailedPageTitleText);

            InitializeComponent();

            string titleTag, descriptionTag, imageResource;

            if (isOsUpdateRejectionPage)
            {
                titleTag = "OSUpdateRejectionPageTitleText";
                descriptionTag = "OSUpdateRejectionPageDescriptionText";
                imageResource = "OSUpdateRejectionImage";
            }
            else
            {
                // nameof yields the control names, which the failure variant also uses as its
                // localization keys in the Tags.
                titleTag = nameof(OSUpdateFailedPageTitleText);
                descriptionTag = nameof(OSUpdateFailedPageDescriptionText);
                imageResource = "OSUpdateFailureImage";
            }

            OSUpdateFailedPageTitleText.Tag = titleTag;
            OSUpdateFailedPageDescriptionText.Tag = descriptionTag;

            _window.ChangeImage(Application.Current.Resources[imageResource] as System.Windows.Media.Imaging.BitmapImage, LocalizationHelper.Instance.GetString("OriImageNarratorText"));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _window.CloseApp();
        }
    }
}
