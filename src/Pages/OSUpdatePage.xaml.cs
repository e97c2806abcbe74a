/*
 * Downloads the OS update assistant into a fresh temp folder once the page loads, showing
 * byte-count progress, and then enables a button that runs it. StartDownloadAsync gets the file
 * size with a HEAD request, checks free space on the temp drive and streams the body to disk, and
 * any exception on that path leads to the error page. Its awaits use ConfigureAwait(false), so
 * progress and completion reach the controls through the dispatcher. The start button launches the
 * file, logs telemetry and closes the app, passing on the restart checkbox state.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    public partial class OSUpdatePage
    {
        private const string DownloadFileName = "WindowsUpdateAssistant.exe";

        private MainWindow _window;
        /// <summary>
        /// Set by StartDownloadAsync before any network call; StartUpdateButton_Click launches this
        /// path.
        /// </summary>
        private string _downloadFilePath;

        public OSUpdatePage(MainWindow window)
        {
            _window = window;

            _window.ChangeImage(null, string.Empty);

            Loaded += (sender, e) =>
            {
                _window.SetInitialPageFocus(RestartCheckBox, OSUpdatePageTitleText);
                // The download starts only after the page is loaded and focus is set, so the
                // progress bar exists before updates arrive.
                StartDownloadAsync().Ensure();
            };

            InitializeComponent();
        }

        private async Task StartDownloadAsync()
        {
            try
            {
                // A random subfolder of the temp path keeps the fixed file name from meeting an
                // existing file, which FileMode.CreateNew would reject.
                string downloadDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(downloadDirectory);
                _downloadFilePath = Path.Combine(downloadDirectory, DownloadFileName);

                using (HttpClient client = new HttpClient())
                {
                    ulong fileSize = 0;

                    HttpRequestMessage sizeRequest = new HttpRequestMessage();
                    sizeRequest.Method = HttpMethod.Head;
                    sizeRequest.RequestUri = Constants.OSUpdaterUri;

                    using (HttpResponseMessage sizeResponse = await client.SendAsync(sizeRequest).ConfigureAwait(false))
                    {
                        // ContentLength.Value throws when the HEAD response carries no length, and
                        // the catch below turns that into the error page.
                        fileSize = (ulong)sizeResponse.Content.Headers.ContentLength.Value;
                    }

                    DriveInfo[] drives = DriveInfo.GetDrives();
                    // Free space is read from the drive whose name matches the temp path's root,
                    // compared case-insensitively; First throws if no drive matches.
                    ulong availableSpace = (ulong)drives.Where(drive => drive.Name.Equals(Path.GetPathRoot(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)).First().AvailableFreeSpace;

                    if (availableSpace < fileSize)
                    {
                        _window.ChangeToErrorPage(new ExceptionFormatter(ExceptionType.DownloadDiskSpace), PageType.OSUpdate);
                        return;
                    }

                    using (HttpResponseMessage downloadResponse = await client.GetAsync(Constants.OSUpdaterUri).ConfigureAwait(false))
                    using (FileStream fileStream = new FileStream(_downloadFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (Stream inputStream = await downloadResponse.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        byte[] buffer = new byte[8192];
                        double copiedBytes = 0;

                        // The loop ends once the announced size is reached. Example: an 81920-byte
                        // file read in full 8192-byte chunks reports 10% after the first read and
                        // 100% after the tenth.
                        while (copiedBytes < fileSize)
                        {
                            int bytesRead = await inputStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                            // A body that ends before the announced size is a failed download.
                            if (bytesRead == 0)
                            {
                                throw new EndOfStreamException();
                            }

                            await fileStream.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(false);

                            copiedBytes += bytesRead;

                            double progressPercentage = (copiedBytes * 100) / fileSize;
                            // Caps the value at 100 when the last read carries bytes past the
                            // announced size.
                            progressPercentage = Math.Min(progressPercentage, 100);

                            UpdateProgressBar(progressPercentage);
                        }
                    }

                    // Reached only after a complete copy, since the low-disk-space return and
                    // every exception skip it.
                    OnDownloadCompleted();
                }
            }
            catch (Exception e)
            {
                _window.ChangeToErrorPage(new ExceptionFormatter(e, PageType.OSUpdate), PageType.OSUpdate);
            }
        }

        private void StartUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(_downloadFilePath);

                TelemetryManager.Instance.LogUserAction(UserAction.OsUpdateStarted);

                // IsChecked is a bool?, so a null state counts neither as a denial here nor as a
                // restart request below.
                if (RestartCheckBox.IsChecked == false)
                {
                    TelemetryManager.Instance.LogUserAction(UserAction.StartOnRebootDenied);
                }

                _window.CloseApp(RestartCheckBox.IsChecked == true);
            }
            catch (Exception ex)
            {
                // check if the exception is due to a user cancelling the UAC prompt
                if (ex is Win32Exception win32Ex && win32Ex.NativeErrorCode == 1223)
                {
                    // A cancelled elevation is handled like a refusal of the update and shows the
                    // rejection page.
                    _window.ChangePage(PageType.OSUpdateRejection, PageType.OSUpdate);
                }
                else
                {
                    _window.ChangeToErrorPage(new ExceptionFormatter(ex, PageType.OSUpdate), PageType.OSUpdate);
                }
            }
        }

        private void OnDownloadCompleted()
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Enabling the start button here ties it to a finished download.
                StartUpdateButton.IsEnabled = true;

                MainProgressBar.Value = MainProgressBar.Maximum;
                MainProgressBar.Tag = "DownloadCompleteText";
            }).Task.Ensure();
        }

        private void UpdateProgressBar(double progress)
        {
            // Each reported percentage queues its own dispatcher call.
            Application.Current.Dispatcher.InvokeAsync(() => MainProgressBar.Value = progress).Task.Ensure();
        }
    }
}
