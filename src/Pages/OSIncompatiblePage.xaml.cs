using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    /// <summary>
    /// Page where user does not meet software requirements. <see cref="OSIncompatiblePage"/>
    /// </summary>
    public partial class OSIncompatiblePage : Page
    {
        private MainWindow _window;

        /// <summary>
        /// Initializes a new instance of the <see cref="OSIncompatiblePage"/> class.
        /// </summary>
        public OSIncompatiblePage(MainWindow window)
        {
            _window = window;
            // Clears the page image, as every page here does on construction.
            _window.ChangeImage(null, string.Empty);
            // Initial focus goes to the Learn More button.
            Loaded += (sender, e) => _window.SetInitialPageFocus(LearnMoreButton, OSIncompatiblePageTitleText);
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _window.CloseApp(false);
        }

        private void LearnMoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the link in the default browser through the shell, then the app closes.
            Process.Start(Constants.OSIncompatibleLearnMoreLink);
            TelemetryManager.Instance.LogUserAction(UserAction.LearnMoreClicked);
            _window.CloseApp(false);
        }
    }
}
