using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Windows.System;
using MelraVik.Helpers;
using MelraVik.Pages;

namespace MelraVik
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private HwndSource _windowHandler;
        private PageType _currentPageType;

        private bool _shouldClose = true;

        /// <summary>
        /// A null culture gives left-to-right.
        /// </summary>
        internal static FlowDirection GetAppFlowDirection(CultureInfo culture) =>
            culture?.TextInfo.IsRightToLeft == true
				? FlowDirection.RightToLeft
				: FlowDirection.LeftToRight;
                
        public MainWindow()
        {
            // Ensure any exceptions that get thrown get propagated so the crash dialog shows
            // InitializeAsync kicks off the initial navigation, so it will propagate any initialization exceptions
            InitializeAsync().Ensure();
        }

        internal Task<bool> LaunchUriAsync(Uri uri)
        {
            return Launcher.LaunchUriAsync(uri, new LauncherOptions()).AsTask();
        }

        private async Task InitializeAsync()
        {
            bool installedAppLaunchSuccessful = false;

            CommandLineHelper.ExtractDeepLinkContext();

            bool isInstalled = false;
            try
            {
                // When the app is already installed, this window launches it and shuts down
                // without building any UI.
                isInstalled = InstallStateHelper.Instance.IsInstalled(Constants.GamingAppProductId);
            }
            catch (Exception e)
            {
                // A disabled service counts as "not installed". Any other error ends initialization.
                if (e.HResult == HResult.ERROR_SERVICE_DISABLED)
                {
                    isInstalled = false;
                }
                else
                {
                    throw;
                }
            }
            if (isInstalled)
            {
                try
                {
                    // If the launch returns false or throws, the code goes on to the installer UI.
                    var success = await LaunchUriAsync(new Uri(CommandLineHelper.GarrisonAppCommandLine));
                    if (success)
                    {
                        TelemetryManager.Instance.LogUserAction(UserAction.InstalledAppLaunched);
                        // CloseApp runs while InitializeComponent has not run yet, so there is no
                        // hook or window content to clean up.
                        this.CloseApp();
                        installedAppLaunchSuccessful = true;
                    }
                }
                catch (Exception e)
                {
                    TelemetryManager.Instance.LogException(new ExceptionFormatter(e));
                }
            }

            if (!installedAppLaunchSuccessful)
            {
                if (isInstalled)
                {
                    // This placeholder is sent as the status if GetStatus throws.
                    string status = "FailedToGetStatus";
                    
                    try
                    {
                        status = InstallStateHelper.Instance.GetStatus(Constants.GamingAppProductId);
                    }
                    catch (Exception e)
                    {
                        TelemetryManager.Instance.LogException(new ExceptionFormatter(e));
                    }

                    TelemetryManager.Instance.LogInstallEvent("FailedToLaunch", Constants.GamingAppProductId, 0, 0, status);
                }

                // Loaded must be hooked before InitializeComponent so that OnLoaded is not missed.
                this.Loaded += OnLoaded;

                this.InitializeComponent();

                this.Title = LocalizationHelper.Instance.GetString("InstallerTitle");

                this.FlowDirection = GetAppFlowDirection(CultureInfo.CurrentUICulture);
                if (this.FlowDirection == FlowDirection.RightToLeft)
                {
                    // In right-to-left layouts the background is mirrored around its center, so it
                    // flips in place.
                    BackgroundImage.RenderTransformOrigin = new Point(0.5, 0.5);
                    BackgroundImage.RenderTransform = new ScaleTransform { ScaleX = -1 };
                }

                // Initial Navigation
                this.ChangePage(PageType.SplashScreen);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void OnLoaded(object sender, RoutedEventArgs a)
        {
            _windowHandler = HwndSource.FromDependencyObject(this) as HwndSource;
            // The hook can only be added once the HWND exists, which is why it is done in Loaded
            // rather than in the constructor.
            _windowHandler.AddHook(CloseListener);

            this.CloseButton.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, LocalizationHelper.Instance.GetString("CloseButtonText"));
            this.MinimizeButton.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, LocalizationHelper.Instance.GetString("MinimizeButtonNarratorText"));

            this.Activate();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled when the user declined in the quit dialog. This relies on
            // CloseListener having set _shouldClose from the WM_CLOSE message before Closing runs.
            e.Cancel = !this._shouldClose;

            if (this._shouldClose)
            {
                // Closing cancels any running install. CloseApp also sets _shouldClose, so closing
                // from code reaches this too.
                InstallManager.Instance.CancelInstall();
            }
        }

        private IntPtr CloseListener(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case 0x10: // close window listener
                    // WM_CLOSE, from the close button or from Alt+F4, shows the quit dialog. Its
                    // answer decides the OnClosing result. The message is not marked handled, so
                    // WPF still runs its own close.
                    this._shouldClose = this.ShowQuitDialog();
                    if (_shouldClose)
                    {
                        double dlProgress = 0;
                        double overallProgress = 0;
                        // Progress values are only read on the install page. On every other page
                        // both values are reported as 0.
                        if (_currentPageType == PageType.AppInstall)
                        {
                            try
                            {
                                // Progress reads are best effort. A failure still logs the close,
                                // with whatever values were read.
                                var appInstallPage = MainFrame.Content as Pages.AppInstallPage;
                                if (appInstallPage != null)
                                {
                                    dlProgress = appInstallPage.MainProgressBar.Value;
                                }

                                overallProgress = InstallManager.Instance.Progress;
                            }
                            catch { }
                        }

                        TelemetryManager.Instance.LogInstallerClosed(_currentPageType, dlProgress, overallProgress);
                    }
                    break;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Shows up an UI popup that asks the user whether they may close the installer
        /// </summary>
        /// <param name="options">The specific quit dialog (as a QuitDialogOptions object) that may be displayed if the user is currently installing
        ///                       The options defined by this parameter will be ignored if the user isn't currently installing</param>
        /// <returns>true if the user is ok with closing this window</returns>
        public bool ShowQuitDialog(QuitDialog.QuitDialogOptions options = null)
        {
            QuitDialog dialog = new QuitDialog(this, options);

            // This dims the window with alpha 170 of 255 (about 67% black) and raises the overlay
            // above the content while the modal dialog is open.
            this.LightboxGrid.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(170, 0, 0, 0));
            Panel.SetZIndex(this.LightboxGrid, 1);

            var blurEffect = new System.Windows.Media.Effects.BlurEffect();
            blurEffect.Radius = 40;
            blurEffect.KernelType = System.Windows.Media.Effects.KernelType.Gaussian;

            this.ContentContainer.Effect = blurEffect;
            this.InstallerTitle.Focusable = true;
            // Focus is parked on the title, so keyboard focus does not stay on the blurred content
            // behind the dialog.
            this.InstallerTitle.Focus();

            bool result = dialog.ShowDialog() == true;

            // Cleanup
            Panel.SetZIndex(this.LightboxGrid, -1);
            this.LightboxGrid.Background = System.Windows.Media.Brushes.Transparent;
            this.ContentContainer.Effect = null;
            this.InstallerTitle.Focusable = false;

            // Focus is moved on only for keyboard or other non-mouse input. A mouse user gets no
            // focus ring.
            if (!(InputManager.Current.MostRecentInputDevice is MouseDevice))
            {
                this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }

            return result;
        }

        /// <summary>
        /// Updates the content of the main content frame
        /// 
        /// Uses the FlowDirection property to update the direction of the page
        /// </summary>
        /// <param name="newPage">The new page that will be set to the frame</param>
        private void UpdateFrameContent(Page newPage)
        {
            // The direction is set on the page itself. Frame content does not take FlowDirection
            // from the window.
            newPage.FlowDirection = this.FlowDirection;
            this.MainFrame.Content = newPage;
        }

        /// <summary>
        /// Changes the background image to a certain image
        /// </summary>
        /// <param name="source">A path to an image resource</param>
        /// <param name="animate">Should an animation be played as part of the image change?</param>
        public void ChangeImage(System.Windows.Media.ImageSource source, string narratorString, bool animate = false)
        {
            var oldImage = BackgroundImage.Source;
            BackgroundImage.Source = source;
            BackgroundImage.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, narratorString);

            if (animate)
            {
                // The old image is shown on top and faded from 1 to 0 over half a second, which
                // gives a crossfade onto the new image.
                PrevImage.Source = oldImage;
                var storyboard = (System.Windows.Media.Animation.Storyboard)ContentContainer.Resources["NextImageStoryboardKey"];
                storyboard.Begin();
            }
        }

        public void ChangePage(PageType destination, PageType? source = null)
        {
            // This can be called from background threads, so the page is built on the UI thread.
            // After shutdown, Application.Current may be null and the call does nothing.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                TelemetryManager.Instance.LogPageAction(destination, source);
                _currentPageType = destination;

                Page destinationPage;
                switch (destination)
                {
                    case PageType.SplashScreen:
                        destinationPage = new Pages.SplashScreen(this);
                        break;
                    case PageType.OSUpdateRequest:
                        destinationPage = new OSUpdateRequestPage(this);
                        break;
                    case PageType.OSIncompatible:
                        destinationPage = new OSIncompatiblePage(this);
                        break;
                    case PageType.OSUpdate:
                        destinationPage = new OSUpdatePage(this);
                        break;
                    case PageType.OSUpdateFailed:
                    case PageType.OSUpdateRejection:
                        // The failed page and the rejection page share one class, told apart by
                        // the flag. Likewise for the agreement page and the update success page
                        // below.
                        destinationPage = new OSUpdateFailedPage(this, destination == PageType.OSUpdateRejection);
                        break;
                    case PageType.AgreementAcceptance:
                    case PageType.OSUpdateSuccess:
                        destinationPage = new AgreementAcceptancePage(this, destination == PageType.OSUpdateSuccess);
                        break;
                    case PageType.UserAgreement:
                        destinationPage = new UserAgreementPage(this);
                        break;
                    case PageType.AppInstall:
                        destinationPage = new AppInstallPage(this);
                        break;
                    case PageType.Closing:
                        destinationPage = new ClosingPage(this);
                        break;
                    case PageType.AppraiserRun:
                        destinationPage = new AppraiserRunPage(this);
                        break;
                    case PageType.Win32Service:
                        // Win32Service pages need a list of services, so they must go through
                        // ChangeToWin32ServicePage.
                        throw new NotImplementedException();
                    default:
                        destinationPage = new ErrorPage(new ExceptionFormatter(ExceptionType.UnknownPage), this);
                        // An unknown page type is shown and tracked as an error page.
                        _currentPageType = PageType.Error;
                        break;
                }
                
                this.UpdateFrameContent(destinationPage);
            });                
        }

        public void ChangeToWin32ServicePage(IList<Win32Service> services, PageType? source = null)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                TelemetryManager.Instance.LogPageAction(PageType.Win32Service, source);
                var destinationPage = new Win32ServicePage(services, this);
                _currentPageType = PageType.Win32Service;

                this.UpdateFrameContent(destinationPage);
            });
        }

        public void ChangeToErrorPage(ExceptionFormatter e, PageType source)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                TelemetryManager.Instance.LogPageAction(PageType.Error, source);
                var destinationPage = new ErrorPage(e, this);
                _currentPageType = PageType.Error;

                this.UpdateFrameContent(destinationPage);
            });
        }

        public void CloseApp(bool shouldOpenOnRestart = false)
        {
            try
            {
                // The hook is removed before shutdown, so the WM_CLOSE sent during shutdown does
                // not show the quit dialog.
                _windowHandler?.RemoveHook(CloseListener);

                if (shouldOpenOnRestart)
                {
                    // This adds a startup registry entry. The App constructor removes it again on
                    // the next launch.
                    RegKeyManager.AddStartupRegKey();
                }
            }
            catch (Exception e)
            {
                TelemetryManager.Instance.LogException(new ExceptionFormatter(e));
            }

            this._shouldClose = true;
            Application.Current?.Shutdown();
        }

        /// <summary>
        /// This function changes focusability and moves focus depending on whether automation is active
        /// When Windows automation is on, we have to take into account AutomationProperties.IsInitialFocus,
        /// which is lost when the frame content changes, so AutomationProperties.IsInitialFocus has to be
        /// specified on window load.
        /// However, setting that property on anything but a text block will grab focus without letting the user move it away.
        ///
        /// </summary>
        /// <param name="primaryActionItem"> The primary action button, will always be focused when automation is off </param>
        /// <param name="primaryText"> The primary text block, will be focused if automation is on </param>
        /// <param name="keepFocusable"> Whether text item should be kept focusable after primaryText has been focused the first time </param>
        public void SetInitialPageFocus(UIElement primaryActionItem, UIElement primaryText, bool keepFocusable = false)
        {
            var automationPeer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(this);
            // Text is focused first when automation is present or the last input was the mouse.
            // Otherwise the primary action gets focus.
            if (automationPeer != null || InputManager.Current.MostRecentInputDevice is MouseDevice)
            {
                // For accessibility, the name may need to be set programmatically
                primaryText.Focusable = true;
                primaryText.Focus();

                if (!keepFocusable)
                {
                    // Best UX is with this item being removed from the tab order after focus is first set
                    // For keyboard, this enables tab to move to the next useful element rather than forcing 
                    //      another shift+tab for each press where it announces this unuseful item
                    primaryText.LostFocus += (sender1, e1) =>
                    {
                        primaryText.Focusable = false;
                    };
                }
            } else
            {
                primaryActionItem.Focus();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // This should stay here to catch InstallerTitle's MouseDown event, otherwise it gets forwarded to MainWindow
        }

        private void MainFrame_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // We don't support back-navigation in this app, so prevent navigation via history buttons
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back || e.NavigationMode == System.Windows.Navigation.NavigationMode.Forward)
            {
                // Back and Forward navigation are cancelled. Pages are only changed by setting
                // Content directly.
                e.Cancel = true;
            }
        }
    }
}
