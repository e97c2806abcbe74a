/*
 * Starts the launch of the installed app through the main window as soon as it is built. The
 * installer closes once that attempt ends, whether the launch succeeded, returned false or threw.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    /// <summary>
    /// Shown when every product is installed: opens the installed app for its first run and
    /// closes the installer.
    /// </summary>
    public partial class ClosingPage : Page
    {
        private MainWindow _window;

        public ClosingPage(MainWindow window)
        {
            _window = window;

            InitializeComponent();

            LaunchInstalledAppAsync().Ensure();
        }

        private async Task LaunchInstalledAppAsync()
        {
            try
            {
                // Adds the first-run extension to the link that ExtractDeepLinkContext chose, so
                // the app opens either the one product named in the deep link or its home.
                bool success = await _window.LaunchUriAsync(new Uri(CommandLineHelper.GarrisonAppCommandLine + Constants.DeepLinkExtensionFirstRun));
                if (!success)
                {
                    TelemetryManager.Instance.LogInstallEvent("FailedToLaunch", Constants.GamingAppProductId);
                }
            }
            catch (Exception e)
            {
                TelemetryManager.Instance.LogException(new ExceptionFormatter(e, PageType.Closing));
            }

            // Reached on every path, since exceptions are caught above.
            _window.CloseApp();
        }
    }
}
