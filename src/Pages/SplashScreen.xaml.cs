/*
 * Copies an embedded GIF to the temp folder and plays it once in the page's media element, then
 * moves the window on to its first real page. The constructor writes the file before building a
 * MediaTimeline that points at it. Both a media failure and the timeline's completion call
 * OnMediaEnded, which logs any failure and then asks the window to change page, showing the error
 * page if that throws.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    public partial class SplashScreen : Page
    {
        /// <summary>
        /// This initializer runs before the constructor body, and it can use GifFileName because
        /// that is a constant.
        /// </summary>
        public string ExtractionFilePath = Path.GetTempPath() + "\\" + GifFileName;

        private const string GifFileName = "LogoAnimation.gif";
        private MainWindow _window;

        public SplashScreen(MainWindow window)
        {
            _window = window;

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MelraVik.Assets.DefaultTheme." + GifFileName))
            {
                // FileMode.Create overwrites a file left by an earlier run.
                using (var fileStream = new FileStream(ExtractionFilePath, FileMode.Create, FileAccess.Write))
                {
                    stream.CopyTo(fileStream);
                }
            }

            InitializeComponent();
            var mediaTimeline = new MediaTimeline();
            // Playback is limited to 1.65 seconds, and then Completed ends the splash.
            mediaTimeline.Duration = new Duration(new TimeSpan(0, 0, 0, 1, 650));
            mediaTimeline.Source = new Uri("file:" + ExtractionFilePath);

            MainMediaElement.MediaFailed += OnMediaEnded;

            mediaTimeline.Completed += OnMediaEnded;

            // Assigning a clock hands playback control to the timeline.
            MainMediaElement.Clock = mediaTimeline.CreateClock();

            MainMediaElement.SetValue(AutomationProperties.NameProperty, LocalizationHelper.Instance.GetString("TelviviaXenonImageNarratorText"));
        }
        private void OnMediaEnded(object sender, EventArgs e)
        {
            // Log MediaFailure telemetry
            if (e is ExceptionRoutedEventArgs failure)
            {
                TelemetryManager.Instance.LogException(
                        new ExceptionFormatter(
                            failure.ErrorException, null)
               );
            }

            try
            {
                PageType initialPage = InitialStateHelper.FindInitialState(Environment.GetCommandLineArgs(), DeviceVersionHelper.VersionNumber, RegKeyManager.IsOSUpdateCompatible());
                _window.ChangePage(initialPage, PageType.SplashScreen);
            }
            catch (Exception ex)
            {
                _window.ChangeToErrorPage(new ExceptionFormatter(ex, PageType.SplashScreen), PageType.SplashScreen);
            }
        }
    }
}
