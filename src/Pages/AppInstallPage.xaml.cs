/*
 * Runs the app-install step. While InstallManager.Instance installs products, one progress bar
 * blends timed fake progress with the manager's real per-item progress. A second timer rotates a
 * background image and a status text. The constructor starts both timers and queues the install on
 * the dispatcher, and the progress events, the finish event and the exception callback each go
 * back through the dispatcher before they touch controls. Each item owns an equal slice of the
 * bar, and fake progress fills the first third of that slice until real progress arrives. Finish,
 * failure, or a null Application.Current during a progress event calls RemoveListeners, which
 * stops both timers and detaches the timer and manager handlers.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    public partial class AppInstallPage
    {
        private MainWindow _window;

        // Since we don't know how far along an app is in terms of install progress, we display fake progress per app to give the user a sense
        // that we are doing important work. Per app, we get to use 33% of their progress bar.
        private const double FakeProgressPerItem = 33.3f;

        /// <summary>
        /// Drives OnFakeProgressTimerTick. It stops when real progress arrives for an item or when
        /// the install pauses, and it restarts when a new item begins without real progress.
        /// </summary>
        private DispatcherTimer _fakeProgressTimer = new DispatcherTimer();
        /// <summary>
        /// Fake percentage for the current item, from 0 to 100; UpdateProgress resets it to 0
        /// whenever it moves to a new item.
        /// </summary>
        private double _currentFakeProgress;

        private DispatcherTimer _imageTimer = new DispatcherTimer();

        /// <summary>
        /// UpdateImageAndStatus cycles through these in order; Path is an application resource key
        /// and NarratorString is a localization key.
        /// </summary>
        private ImageDescriptor[] _images = new ImageDescriptor[]
        {
            new ImageDescriptor()
            {
                Path = "AppInstallImage",
                NarratorString = "GhostWireImageNarratorText",
            },
            new ImageDescriptor()
            {
                Path = "AppInstallImage2",
                NarratorString = "ForzaImageNarratorText",
            },
            new ImageDescriptor()
            {
                Path = "AppInstallImage3",
                NarratorString = "LiesOfPImageNarratorText",
            },
            new ImageDescriptor()
            {
                Path = "AppInstallImage4",
                NarratorString = "StarfieldImageNarratorText",
            },
        };

        /// <summary>
        /// Localization keys assigned to the progress bar's Tag. There are six of them against four
        /// images, so the two cycles drift apart instead of staying paired.
        /// </summary>
        private string[] _statusStrings = new string[]
        {
            "AppInstallProgressBarText",
            "AppInstallProgressBarText2",
            "AppInstallProgressBarText3",
            "AppInstallProgressBarText4",
            "AppInstallProgressBarText5",
            "AppInstallProgressBarText6",
        };
        private int _imageIndex;
        private int _statusStringIndex;

        /// <summary>
        /// Stays zero until EnsureProgressInitialized sees a positive count; while it is zero,
        /// UpdateProgress ignores every call and the bar stays at 0.
        /// </summary>
        private int _numInstallingProducts;
        /// <summary>
        /// Index of the item whose progress the bar shows; UpdateProgress only ever moves it
        /// forward.
        /// </summary>
        private int _currentItemIndex;
        /// <summary>
        /// Last pause state seen from the manager, so the page reacts only to pause and resume
        /// transitions.
        /// </summary>
        private bool _isPaused;

        public AppInstallPage(MainWindow window)
        {
            _window = window;

            // This requires the main window, so we need to wait till Loaded to construct it.
            Loaded += (sender, e) =>
            {
                // Focus goes to the progress bar only when the window has an automation peer. Once
                // the bar loses focus it becomes unfocusable, so later tabbing skips it.
                AutomationPeer peer = UIElementAutomationPeer.FromElement(_window);
                if (peer != null)
                {
                    MainProgressBar.Focusable = true;
                    MainProgressBar.Focus();
                    MainProgressBar.LostFocus += (sender1, e1) => MainProgressBar.Focusable = false;
                }
            };

            InitializeComponent();

            // Assign the initial image and text, and reset the progress bar to 0.
            UpdateImageAndStatus(false);
            MainProgressBar.Value = 0F;

            // Tick every second to move the progress along.
            _fakeProgressTimer.Interval = TimeSpan.FromSeconds(1);
            // Each tick feeds the current item's fake progress through UpdateProgress; the first
            // tick lands one second after construction.
            _fakeProgressTimer.Tick += OnFakeProgressTimerTick;
            _fakeProgressTimer.Start();

            // Tick every 7 seconds to change the image and text.
            _imageTimer.Interval = TimeSpan.FromSeconds(7);
            _imageTimer.Tick += OnImageTimerTick;
            _imageTimer.Start();

            // The main loop of the page; all real work happens here.
            Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Queued at Normal priority, so this runs after the constructor returns.
                    // Handlers are attached before InstallProducts so that no event raised during
                    // the call goes unhandled.
                    InstallManager manager = InstallManager.Instance;

                    manager.InstallProgressChanged += OnInstallProgressChanged;
                    manager.InstallFinished += OnInstallFinished;

                    manager.InstallProducts(InstallExceptionCallback);
                    // Sets the item count only while it is still zero, so a later TotalItems from
                    // a progress event leaves it unchanged.
                    EnsureProgressInitialized(manager.NumInstallingProducts);
                },
                DispatcherPriority.Normal
            ).Task.Ensure();
        }

        private void OnImageTimerTick(object sender, EventArgs e)
        {
            UpdateImageAndStatus(true);
        }

        private void UpdateImageAndStatus(bool animate)
        {
            // Shows the current image and then advances both indexes. The constructor's call
            // therefore shows image 0 and status 0 straight away, and the first 7-second tick
            // shows image 1 and status 1.
            _window.ChangeImage(
                Application.Current.Resources[_images[_imageIndex].Path] as BitmapImage,
                LocalizationHelper.Instance.GetString(_images[_imageIndex].NarratorString),
                animate);

            // This loops forever.
            _imageIndex++;
            _imageIndex %= _images.Length;

            // Tag receives a localization key, not display text.
            MainProgressBar.Tag = _statusStrings[_statusStringIndex];

            _statusStringIndex++;
            _statusStringIndex %= _statusStrings.Length;
        }

        private void OnFakeProgressTimerTick(object sender, EventArgs e)
        {
            // Fake progress slows as it rises. Adding 5 per tick from 0 reaches 55 after 11 ticks,
            // and adding 2 per tick then reaches 97 after 21 more. After that each tick halves the
            // remaining gap (97, 98.5, 99.25, and so on).
            if (_currentFakeProgress <= 50)
            {
                _currentFakeProgress += 5;
            }
            else if (_currentFakeProgress <= 96)
            {
                _currentFakeProgress += 2;
            }
            else
            {
                _currentFakeProgress += (100 - _currentFakeProgress) / 2;
            }

            // Keeps the value at or below 100 before it is scaled into the item's slice.
            _currentFakeProgress = Math.Min(_currentFakeProgress, 100);

            // Passing _currentItemIndex keeps the call on the current item, so a fake tick is
            // never treated as a new item.
            UpdateProgress(_currentItemIndex, 0, _currentFakeProgress);
        }

        private void EnsureProgressInitialized(int totalItems)
        {
            // The first positive count wins, and later counts are ignored even when they differ.
            if (_numInstallingProducts > 0)
            {
                return;
            }

            _numInstallingProducts = totalItems;
        }

        /// <summary>
        /// Maps one item's progress onto the whole bar. Calls for an earlier item are dropped. A
        /// later index makes that item current, zeroes its fake progress and restarts the fake
        /// timer if no real progress came with it. Positive real progress takes precedence over
        /// fake progress.
        /// </summary>
        private void UpdateProgress(int indexItem, double realProgress, double fakeProgress)
        {
            if (indexItem < _currentItemIndex || _numInstallingProducts <= 0)
            {
                return;
            }

            if (indexItem > _currentItemIndex)
            {
                _currentItemIndex = indexItem;
                // Zeroing here starts the new item at its base value instead of carrying over the
                // old item's fake percentage.
                fakeProgress = 0;
                _currentFakeProgress = 0;

                if (realProgress <= 0 && !_fakeProgressTimer.IsEnabled)
                {
                    _fakeProgressTimer.Start();
                }
            }

            // Each item is worth the total divided by the number of items.
            double itemMaxProgress = 100.0 / _numInstallingProducts;

            // item progress = item max progress * item index
            double finalProgress = itemMaxProgress * indexItem;

            // Example with 3 items at index 1: the base is 33.33. Fake 50 gives itemProgress 16.65
            // and a bar of 33.33 + 16.65/3 = 38.88. Real 50 gives 33.3 + 33.35 = 66.65 and a bar
            // of 55.55. Real 100 gives 100, which fills the item's slice.
            double itemProgress = 0;

            if (realProgress > 0)
            {
                if (_fakeProgressTimer.IsEnabled)
                {
                    // Fake ticks can produce at most 33.3 for an item, which is never above 33.3
                    // plus real progress. So once real progress starts, the guard below would
                    // ignore those ticks anyway, and the timer is stopped.
                    _fakeProgressTimer.Stop();
                }

                // The first 33.3% of each item is fake progress; real progress fills the remaining 66.7%.
                realProgress *= 0.667f;

                // final item progress = first third + real progress part
                itemProgress = FakeProgressPerItem + realProgress;
            }
            else if (fakeProgress > 0)
            {
                // final item progress = fake progress part
                itemProgress = fakeProgress * 0.333f;
            }

            // item progress's contribution to the progress bar
            finalProgress += itemProgress / _numInstallingProducts;

            // Fixes some potential backwards progress movements when transitioning between items.
            if (finalProgress > MainProgressBar.Value)
            {
                MainProgressBar.Value = finalProgress;
            }
        }

        /// <summary>
        /// Runs the update through the dispatcher so that controls are touched there. With no
        /// Application.Current there is no dispatcher to use, so the page only detaches.
        /// </summary>
        private void OnInstallProgressChanged(InstallManager manager, InstallManager.InstallProgressChangedArgs args)
        {
            Application app = Application.Current;

            if (app == null)
            {
                RemoveListeners();
                return;
            }

            app.Dispatcher.InvokeAsync(() =>
            {
                // This makes sure we're ready to go.
                EnsureProgressInitialized(args.TotalItems);

                // This will restart the fake progress timer when an item finishes if it hasn't already been restarted.
                UpdateProgress(args.CurrentIndex, args.CurrentItemProgress, 0);

                bool isPausedNew = args.IsPaused;

                if (_isPaused != isPausedNew)
                {
                    // Telemetry and the visibility swap run only when the pause state changes, so
                    // repeated paused events are logged once.
                    TelemetryManager.Instance.LogUserAction(isPausedNew ? UserAction.PauseInstall : UserAction.ResumeInstall);

                    _isPaused = isPausedNew;
                    // While the install is paused, the resume button and the status text replace
                    // the progress bar.
                    ResumeButton.Visibility = isPausedNew ? Visibility.Visible : Visibility.Collapsed;
                    StatusText.Visibility = isPausedNew ? Visibility.Visible : Visibility.Collapsed;
                    MainProgressBar.Visibility = !isPausedNew ? Visibility.Visible : Visibility.Collapsed;

                    if (isPausedNew && _fakeProgressTimer.IsEnabled)
                    {
                        _fakeProgressTimer.Stop();
                    }
                    else if (!isPausedNew && !_fakeProgressTimer.IsEnabled && args.CurrentItemProgress <= 0)
                    {
                        // The fake timer resumes only if the current item has no real progress
                        // yet; otherwise real progress events drive the bar.
                        _fakeProgressTimer.Start();
                    }
                }
            }).Task.Observe();
        }

        /// <summary>
        /// Passed to InstallProducts. On the dispatcher it detaches the listeners and switches to
        /// the error page.
        /// </summary>
        private void InstallExceptionCallback(Exception e)
        {
            Application app = Application.Current;

            if (app == null)
            {
                return;
            }

            app.Dispatcher.InvokeAsync(() =>
            {
                RemoveListeners();

                // If no exception is supplied it is because all appropriate apps failed to install
                ExceptionFormatter exception = e != null ? new ExceptionFormatter(e, PageType.AppInstall) : new ExceptionFormatter(ExceptionType.AppInstallDisallowed);
                // IsInstallFailure makes ErrorPage's retry return to this page instead of
                // recomputing the initial state.
                exception.IsInstallFailure = true;

                _window.ChangeToErrorPage(exception, PageType.AppInstall);
            }).Task.Ensure();
        }

        private void OnInstallFinished(InstallManager manager, object args)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                RemoveListeners();
                // Listeners are removed first, so timer ticks and later manager events stop
                // reaching this page once it is replaced.
                _window.ChangePage(PageType.Closing, PageType.AppInstall);
            }).Task.Ensure();
        }

        /// <summary>
        /// A second call only repeats the IsEnabled checks and removes handlers that are already
        /// gone, and removing an unattached delegate has no effect.
        /// </summary>
        private void RemoveListeners()
        {
            if (_imageTimer.IsEnabled)
            {
                _imageTimer.Stop();
            }

            if (_fakeProgressTimer.IsEnabled)
            {
                _fakeProgressTimer.Stop();
            }

            _imageTimer.Tick -= OnImageTimerTick;
            _fakeProgressTimer.Tick -= OnFakeProgressTimerTick;

            InstallManager.Instance.InstallProgressChanged -= OnInstallProgressChanged;
            InstallManager.Instance.InstallFinished -= OnInstallFinished;
        }

        private void ResumeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InstallManager.Instance.ResumeInstall();
            }
            catch (Exception ex)
            {
                // Every failure is swallowed here. A COMException carrying E_FAIL is not logged,
                // and any other exception goes to telemetry. This handler changes no UI itself.
                if (!(ex is COMException) || ex.HResult != HResult.E_FAIL)
                {
                    TelemetryManager.Instance.LogException(new ExceptionFormatter(ex, PageType.AppInstall));
                }
            }
        }

        /// <summary>
        /// Pairs an application resource key for an image with the localization key of its narrator
        /// text.
        /// </summary>
        private class ImageDescriptor
        {
            public string Path;
            public string NarratorString;
        }
    }
}
