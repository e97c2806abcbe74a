/*
 * Lists the given services and enables them when the user agrees. On success it either moves to
 * the app install page or, if any service needs a reboot, registers a startup entry and offers to
 * restart now or later. The reboot flag is computed once in the constructor and sets both the
 * button caption and the path taken after success. The _enableTask field guards the click handler,
 * so clicks while a run is pending, or after it has finished, do nothing. Only a cancelled run
 * clears it to allow a retry, and any other failure goes to the error page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Controls;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    /// <summary>
    /// Used to enable Win32 Services <see cref="Win32ServicePage"/>
    /// </summary>
    public partial class Win32ServicePage : Page
    {
        /// <summary>
        /// NativeErrorCode is compared with this value to tell a cancellation apart from a real
        /// failure.
        /// </summary>
        private const int _errorCancelledByUser = 1223;

        private MainWindow _window;

        private Task _enableTask = null;
        private bool _reboot;

        /// <summary>
        /// Initializes a new instance of the <see cref="Win32ServicePage"/>
        /// class.
        /// </summary>
        public Win32ServicePage(IList<Win32Service> services, MainWindow window)
        {
            _window = window;
            _window.ChangeImage(null, string.Empty);

            // Computed before the list is re-sorted; Any gives the same result in any order.
            _reboot = services.Any(s => s.RequiresReboot);

            InitializeComponent();

            // LINQ OrderBy is stable and the later call becomes the primary key. Services that
            // need no reboot come first, and each group is sorted by display name. For example,
            // Zed (no reboot), Alpha (reboot), Beta (no reboot) becomes Beta, Zed, Alpha.
            services = services.OrderBy(s => s.DisplayName).OrderBy(s => s.RequiresReboot).ToList();
            ServicesDisplayList.ItemsSource = services;

            // Resource key for the button caption; reboot wording is used when any listed service
            // needs a restart.
            string enableButtonText = _reboot ? "EnableAndRebootButtonText" : "EnableAndInstallButtonText";
            EnableButton.Content = LocalizationHelper.Instance.GetString(enableButtonText);
        }

        /// <summary>
        /// Called when any Close button is pressed
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _window.CloseApp(false);
        }

        /// <summary>
        /// Restarts the computer
        /// </summary>
        private static void RestartComputer()
        {
            var startInfo = new ProcessStartInfo()
            {
                FileName = "shutdown.exe",
                Arguments = "/r /t 0",
            };
            // WaitForExit blocks the caller until shutdown.exe returns. A nonzero exit code is
            // turned into a Win32Exception that carries that code.
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Win32Exception(process.ExitCode, "Failed to restart computer");
                }
            }
        }

        /// <summary>
        /// Called when user agrees to enable Win32 services
        /// </summary>
        private async void EnableButton_Click(object sender, RoutedEventArgs e)
        {
            if (_enableTask == null)
            {
                TelemetryManager.Instance.LogUserAction(UserAction.EnableWin32ServicesRequested);

                // The task is stored before it is awaited, so a second click during the await
                // finds it non-null and does nothing.
                _enableTask = Win32Service.EnableServicesAsync();
                Exception exception = null;
                try
                {
                    await _enableTask;
                }
                catch (Win32Exception ex)
                {
                    // Cancellation logs the action and clears the task so the button works again;
                    // no error page is shown.
                    if (ex.NativeErrorCode == _errorCancelledByUser)
                    {
                        TelemetryManager.Instance.LogUserAction(UserAction.EnableWin32ServicesCanceled);
                        _enableTask = null;
                        return;
                    }
                    exception = ex;
                }
                catch (Exception ex)
                {
                    exception = ex;
                }

                if (exception != null)
                {
                    // Win32 failures other than cancellation, and every other exception, end up
                    // here.
                    _window.ChangeToErrorPage(new ExceptionFormatter(exception, null), PageType.Win32Service);
                }
                else
                {
                    if (_reboot)
                    {
                        // The entry is added before the dialog is shown, so it exists whichever
                        // choice the user makes.
                        RegKeyManager.AddStartupRegKey(PageType.AppInstall, false);

                        _window.ShowQuitDialog(new QuitDialog.QuitDialogOptions()
                        {
                            Text = LocalizationHelper.Instance.GetString("RestartDialogText"),
                            ConfirmationText = LocalizationHelper.Instance.GetString("RestartNowButtonText"),
                            CancelText = LocalizationHelper.Instance.GetString("RestartLaterButtonText"),
                            ConfirmationAction = () =>
                            {
                                TelemetryManager.Instance.LogUserAction(UserAction.RestartNow);
                                // If RestartComputer throws, the CloseApp call below it is not
                                // reached.
                                RestartComputer();
                                _window.CloseApp(false);
                            },
                            CancelAction = () =>
                            {
                                TelemetryManager.Instance.LogUserAction(UserAction.RestartLater);
                                _window.CloseApp(false);
                            },
                        });
                    }
                    else
                    {
                        _window.ChangePage(PageType.AppInstall, PageType.Win32Service);
                    }
                }
            }
        }
    }
}
