/*
 * Installs a fixed list of products one after another through the platform's app install manager
 * and reports combined progress. InstallProducts queues the products not yet installed, and
 * BeginNextInstall starts each one in turn through BeginInstallAsync. Both the item's status
 * events and a 30-second watchdog timer feed OnInstallProgressChanged, which turns status into
 * progress, retries, failure or completion. Completion, and failure of an optional product, lead
 * back to BeginNextInstall. Failure of a required product stops the chain and hands the exception
 * to the caller's callback. Status handling locks the instance because timer and event callbacks
 * share the current item, queue and counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Store.Preview.InstallControl;
using Windows.Foundation;
using MelraVik.Interfaces;

namespace MelraVik.Helpers
{
    public class InstallManager
    {
        /// <summary>
        /// These install-error HRESULTs cause the item to be restarted instead of failed; see the
        /// Error case in OnInstallProgressChanged.
        /// </summary>
        private readonly int[] RetryErrors = { -1542840812, -1337785150, 372885408, -2076172096, -701203920 };

        private Timer _productInstallWatchdogTimer;
        /// <summary>
        /// Elapsed milliseconds per product, set only when OnInstallFinished finds that product
        /// installed, and summed in the completion telemetry; they stay 0 for skipped or failed
        /// products.
        /// </summary>
        private long _garrisonInstallTime = 0;
        private long _grtsInstallTime = 0;
        /// <summary>
        /// Counts the restarts already made for the current product; BeginInstallAsync resets it on
        /// every call, including the one-time reinstall after completion.
        /// </summary>
        private int _installRetryCount = 0;

        /// <summary>
        /// _retriedInstall limits the post-completion reinstall to once per product and is reset in
        /// BeginNextInstall. _canceled marks a cancel that came from CancelInstall, so that its
        /// Canceled status is not treated as a failure.
        /// </summary>
        private bool _retriedInstall;
        private bool _canceled;

        private static InstallManager _instance;
        public static InstallManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new InstallManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Immutable description of an installable product. Required decides whether its failure
        /// stops the whole run in OnInstallFailure, and InstallInOsVolume makes BeginInstallAsync
        /// target the OS volume.
        /// </summary>
        private class Product
        {
            public string ProductId { get; private set; }
            public bool Required { get; private set; }
            public bool InstallInOsVolume { get; private set; }

            public Product(string productId, bool required, bool installInOsVolume)
            {
                ProductId = productId;
                Required = required;
                InstallInOsVolume = installInOsVolume;
            }
        }

        /// <summary>
        /// Zero-based position of the current product among NumInstallingProducts, sent as
        /// CurrentIndex in progress events.
        /// </summary>
        private int _idxInstallingProduct;

        /// <summary>
        /// Install order: the required gaming app first, then two optional products targeted at the
        /// OS volume. OnInstallFinished looks up its reinstall here by product id.
        /// </summary>
        private static readonly Product[] _productsToInstall =
        {
            new Product(Constants.GamingAppProductId, true, false),
            new Product(Constants.XboxIDPProductId, false, true),
            new Product(Constants.GamingRuntimeServicesProductId, false, true)
        };

        /// <summary>
        /// Products still to start; InstallProducts rebuilds it and GetNextProductToInstall drains
        /// it. Its count feeds both the product index and the progress calculation.
        /// </summary>
        private Queue<Product> _productQueue;

        private Product _installProduct;
        /// <summary>
        /// The item currently being tracked. Status handlers compare against it to ignore callbacks
        /// for items already finished or failed, and it is null between products.
        /// </summary>
        private IAppInstallItem _installItem;
        private Stopwatch _installationStopwatch;
        /// <summary>
        /// Called with the exception, which may be null, when a required product fails; no further
        /// install is started after that.
        /// </summary>
        private Action<Exception> _exceptionCallbackReference;

        /// <summary>
        /// Overall progress from 0 to 100 across the product list, updated on each non-terminal
        /// status.
        /// </summary>
        public double Progress { get; private set; }

        public int NumInstallingProducts { get; private set; }

        /// <summary>
        /// Creates the install manager once, caches the task and waits at most 120 seconds. A
        /// timeout ends the process through FailFast, other faults reach whoever awaits the task,
        /// and the setter lets the cached task be replaced.
        /// </summary>
        internal Task<IAppInstallManager> ManagerTask
        {
            get
            {
                if (_managerTask == null)
                {
                    // The ContinueWith only retypes the result as IAppInstallManager; reading
                    // t.Result rethrows a creation fault, so the continuation faults too.
                    _managerTask = AppInstallManagerShim.CreateAsync()
                        .ContinueWith<IAppInstallManager>(t => t.Result)
                        .WithTimeoutAsync(TimeSpan.FromSeconds(120), "ManagerTask");
                    _managerTask.ContinueWith(
                        t =>
                        {
                            Exception error = t.Exception.Normalize();
                            if (error is TimeoutException timeoutError)
                            {
                                Environment.FailFast("Timed out creating AppInstallManager", timeoutError);
                            }
                        },
                        TaskContinuationOptions.OnlyOnFaulted);
                }

                return _managerTask;
            }

            set
            {
                _managerTask = value;
            }
        }
        private Task<IAppInstallManager> _managerTask;

        /// <summary>
        /// Starts one product's install: it resets per-attempt state, asks whether the product may
        /// be installed, starts it and hooks up status reporting. Every exception, including one
        /// rethrown after telemetry, ends in OnInstallFailure, so callers never see it.
        /// </summary>
        private async Task BeginInstallAsync(Product product)
        {
            try
            {
                _installProduct = product;
                _canceled = false;
                _installRetryCount = 0;
                // The product has already been dequeued, so with 3 products installing and 2 left
                // in the queue the index is 3 - (2 + 1) = 0.
                _idxInstallingProduct = NumInstallingProducts - (_productQueue.Count + 1);

                string productId = product.ProductId;
                bool forceOsVolume = product.InstallInOsVolume;

                IAppInstallManager manager = await ManagerTask;
                bool allowedToInstall;

                try
                {
                    allowedToInstall = await manager.GetIsAppAllowedToInstallAsync(productId);
                }
                catch (Exception e)
                {
                    // A not-found HTTP status from the allow check is reported as an unsupported
                    // region rather than as a general failure.
                    if (e.HResult == HResult.HTTP_E_STATUS_NOT_FOUND)
                    {
                        throw new UnsupportedRegionException(e);
                    }

                    throw;
                }
                

                if (allowedToInstall)
                {
                    // No toast is shown on completion. OS-volume products get an explicit target
                    // volume, and the others use the default.
                    var installOptions = new AppInstallOptionsShim
                    {
                        CompletedInstallToastNotificationMode = LocalAppInstallationToastNotificationMode.NoToast
                    };

                    if (forceOsVolume)
                    {
                        installOptions.TargetVolume = PackageManagerHelper.GetOsVolume();
                    }

                    IAppInstallItem installItem;

                    try
                    {
                        var installItems = await manager.StartProductInstallAsync(productId, string.Empty, Constants.InstallerName, TelemetryManager.Instance.CorrelationVector, installOptions);
                        // Only the first returned item is tracked. It is stored before the timer
                        // and the subscription are set up, so that OnInstallProgressChanged's
                        // identity check accepts its callbacks.
                        installItem = installItems.First();
                        _installItem = installItem;
                        // Every 30 seconds the timer re-reads status through
                        // OnInstallWatchdogTick, so progress and terminal states are handled even
                        // without a StatusChanged event. The timer is disposed when the product
                        // finishes or fails.
                        _productInstallWatchdogTimer = new Timer(OnInstallWatchdogTick, installItem, 30000, 30000);
                    }
                    catch (Exception e)
                    {
                        // Install could not start--likely an issue with the contentId
                        TelemetryManager.Instance.LogInstallEvent("NotStarted", productId, 0, e.HResult, null);
                        // Rethrown to the outer catch, which routes it to OnInstallFailure.
                        throw;
                    }

                    installItem.StatusChanged += OnInstallProgressChanged;

                    try
                    {
                        // A failure to reorder the download queue is logged but does not stop the
                        // install.
                        manager.MoveToFrontOfDownloadQueue(productId, TelemetryManager.Instance.CorrelationVector);
                    }
                    catch (Exception e)
                    {
                        TelemetryManager.Instance.LogInstallEvent("MoveToFrontOfDownloadQueueFailed", productId, 0, e.HResult, null);
                    }
                }
                else
                {
                    TelemetryManager.Instance.LogInstallEvent("NotAllowed", productId, 0, 0, null);
                    // Called without an exception, so a required product that is not allowed
                    // reaches the callback with null.
                    OnInstallFailure();
                }
            }
            catch (Exception e)
            {
                OnInstallFailure(e);
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread; it passes null args, which
        /// OnInstallProgressChanged never reads.
        /// </summary>
        private void OnInstallWatchdogTick(object state)
        {
            var installItem = (IAppInstallItem)state;
            OnInstallProgressChanged(installItem, null);
        }

        /// <summary>
        /// Starts the next pending product with a fresh stopwatch and retry flag. When none remain,
        /// it logs the summed install times and raises InstallFinished. BeginInstallAsync is not
        /// awaited here.
        /// </summary>
        private void BeginNextInstall()
        {
            Product productToInstall = GetNextProductToInstall();

            if (productToInstall != null)
            {
                _retriedInstall = false;
                _installationStopwatch = new Stopwatch();
                _installationStopwatch.Start();
                BeginInstallAsync(productToInstall).Ensure();
            }
            else
            {
                TelemetryManager.Instance.LogInstallComplete(_garrisonInstallTime + _grtsInstallTime, _garrisonInstallTime, _grtsInstallTime);                
                InstallFinished(this, EventArgs.Empty);
            }
        }

        public class InstallProgressChangedArgs : EventArgs
        {
            public int TotalItems { get; set; }
            public int CurrentIndex { get; set; }
            public double CurrentItemProgress { get; set; }
            public bool IsPaused { get; set; }
        }

        public event TypedEventHandler<InstallManager, InstallProgressChangedArgs> InstallProgressChanged;

        public event TypedEventHandler<InstallManager, object> InstallFinished;

        /// <summary>
        /// Setting _canceled first makes the resulting Canceled status be ignored instead of
        /// failing the run. The item stays tracked, so ResumeInstall can restart it.
        /// </summary>
        public void CancelInstall()
        {
            _canceled = true;
            _installItem?.Cancel();
        }

        public void ResumeInstall()
        {
            _installItem?.Restart();
        }

        /// <summary>
        /// Entry point: resets progress, keeps the failure callback and queues, in
        /// _productsToInstall order, the products not already installed. With nothing to install,
        /// InstallFinished is raised at once.
        /// </summary>
        public void InstallProducts(Action<Exception> exceptionCallback)
        {
            Progress = 0;
            _exceptionCallbackReference = exceptionCallback;
            _productQueue = new Queue<Product>(_productsToInstall.Where(p => !InstallStateHelper.Instance.IsInstalled(p.ProductId)));
            _idxInstallingProduct = 0;
            NumInstallingProducts = _productQueue.Count;
            BeginNextInstall();
        }

        /// <summary>
        /// Dequeues until it finds a product that is still not installed, since one may have become
        /// installed after the queue was built; null means the queue is exhausted.
        /// </summary>
        private Product GetNextProductToInstall()
        {
            Product productToInstall = _productQueue.Count > 0 ? _productQueue.Dequeue() : null;
            while (productToInstall != null && InstallStateHelper.Instance.IsInstalled(productToInstall.ProductId))
            {
                productToInstall = _productQueue.Count > 0 ? _productQueue.Dequeue() : null;
            }

            return productToInstall;
        }

        /// <summary>
        /// Runs for both StatusChanged events and watchdog ticks, under the instance lock.
        /// Callbacks for any item other than the current one are dropped, and any exception while
        /// reading status fails the current product.
        /// </summary>
        private void OnInstallProgressChanged(IAppInstallItem installItem, object args)
        {
            lock (this)
            {
                if (_installItem != installItem)
                {
                    return;
                }

                try
                {
                    var status = installItem.GetCurrentStatus();
                    AppInstallState installState = (AppInstallState)status.InstallState;

                    switch (installState)
                    {
                        case AppInstallState.Error:
                            Exception installException = status.ErrorCode;
                            int installExceptionHr = installException.HResult;
                            string installItemProductId = installItem.ProductId;

                            // The post-increment allows three restarts: counts 0, 1 and 2 pass and
                            // log 1 to 3, while the fourth retryable error logs 4 and fails.
                            if (RetryErrors.Contains(installExceptionHr) && _installRetryCount++ < 3)
                            {
                                TelemetryManager.Instance.LogInstallEvent("Retry", installItemProductId, _installRetryCount, installExceptionHr, null);
                                installItem.Restart();
                            }
                            else
                            {
                                TelemetryManager.Instance.LogInstallEvent("Failed", installItemProductId, _installRetryCount, installExceptionHr, null);
                                OnInstallFailure(installException);
                            }

                            break;

                        case AppInstallState.Canceled:
                            // A cancel asked for through CancelInstall is ignored, however often its
                            // status is seen; the flag stays set until the next attempt begins.
                            if (_canceled)
                            {
                                return;
                            }

                            Exception cancelException = status.ErrorCode;
                            TelemetryManager.Instance.LogInstallEvent("Canceled", installItem.ProductId, _installRetryCount, cancelException?.HResult ?? 0, null);
                            // A cancel that CancelInstall did not ask for fails the product; when
                            // there is no error code, an OperationCanceledException is passed
                            // instead.
                            OnInstallFailure(cancelException ?? new OperationCanceledException("Install Canceled Without Exception"));
                            break;

                        case AppInstallState.Completed:
                            // OnInstallFinished checks that the product really is installed, and
                            // allows one reinstall if it is not.
                            OnInstallFinished(installItem, true);
                            break;

                        default:
                            // States outside the routine progress set, such as Paused, are logged
                            // by name; every non-terminal state then updates progress.
                            if (!(installState == AppInstallState.Pending ||
                                  installState == AppInstallState.Starting ||
                                  installState == AppInstallState.AcquiringLicense ||
                                  installState == AppInstallState.Downloading ||
                                  installState == AppInstallState.RestoringData ||
                                  installState == AppInstallState.Installing))
                            {
                                TelemetryManager.Instance.LogInstallEvent(installState.ToString(), installItem.ProductId, 0, 0, null);
                            }

                            int numInstallableItems = _productsToInstall.Count();

                            double itemProgress = Math.Max(0, status.PercentComplete);
                            itemProgress = Math.Min(100.0, itemProgress);

                            // Each product gets an equal share of 100, based on the full product
                            // list. With 3 products, 1 left in the queue and the item at 50%: 50 /
                            // 3 = 16.67, plus the integer (3 - 1 - 1) * 100 / 3 = 33, so Progress
                            // is 49.67.
                            double overallProgress = itemProgress / numInstallableItems;
                            overallProgress += ((numInstallableItems - _productQueue.Count - 1) * 100) / numInstallableItems;

                            Progress = overallProgress;
                            // Raised while the lock is held; IsPaused is true only for the Paused
                            // state.
                            InstallProgressChanged(this, new InstallProgressChangedArgs { TotalItems = NumInstallingProducts, CurrentIndex = _idxInstallingProduct, CurrentItemProgress = itemProgress, IsPaused = installState == AppInstallState.Paused });
                            break;
                    }
                }
                catch (Exception e)
                {
                    OnInstallFailure(e);
                }
            }
        }

        /// <summary>
        /// Detaches the status handler so that a finished or failed item raises no more events
        /// here.
        /// </summary>
        private void RemoveListeners(IAppInstallItem installItem)
        {
            if (installItem != null)
            {
                installItem.StatusChanged -= OnInstallProgressChanged;
            }
        }

        /// <summary>
        /// Handles an item reported as Completed. Stale items are ignored; otherwise the item is
        /// detached and the timer stopped. If the product is still not installed, it is restarted
        /// once, keeping the same stopwatch so the time covers both attempts. After that, the
        /// elapsed time or a not-installed event is logged and the next product starts, even for a
        /// required product.
        /// </summary>
        private void OnInstallFinished(IAppInstallItem installItem, bool retryIfNotInstalled)
        {
            lock (this)
            {
                if (_installItem != installItem)
                {
                    return;
                }

                RemoveListeners(installItem);
                _installItem = null;

                _productInstallWatchdogTimer?.Dispose();
                _productInstallWatchdogTimer = null;

                string productId = installItem.ProductId;
                bool installed = InstallStateHelper.Instance.IsInstalled(productId);

                if (!installed && retryIfNotInstalled && !_retriedInstall)
                {
                    // It's possible we raced with the Store EMS service. If we didn't install it, did we not need it? Try one more time to be sure
                    _retriedInstall = true;
                    // Looks the product up in the fixed list, ignoring case. The queue is
                    // untouched, so the next product stays the same.
                    BeginInstallAsync(_productsToInstall.First(p => string.Equals(p.ProductId, productId, StringComparison.OrdinalIgnoreCase))).Ensure();
                    return;
                }

                _installationStopwatch.Stop();
                long elapsedMs = _installationStopwatch.ElapsedMilliseconds;
                _installationStopwatch = null;

                if (installed)
                {
                    TelemetryManager.Instance.LogInstallTime(productId, elapsedMs);

                    // Only these two products keep their time for the completion summary; the
                    // third is only logged on its own.
                    if (productId == Constants.GamingRuntimeServicesProductId)
                    {
                        _grtsInstallTime = elapsedMs;
                    }
                    else if (productId == Constants.GamingAppProductId)
                    {
                        _garrisonInstallTime = elapsedMs;
                    }
                }
                else
                {
                    // Used if GetStatus throws, so that the telemetry event is still sent.
                    string status = "FailedToGetStatus";

                    try
                    {
                        status = InstallStateHelper.Instance.GetStatus(productId);
                    }
                    catch (Exception e) {
                        TelemetryManager.Instance.LogException(new ExceptionFormatter(e));
                    }

                    TelemetryManager.Instance.LogInstallEvent("NotInstalledAfterComplete", productId, 0, 0, status);
                }

                BeginNextInstall();
            }
        }

        /// <summary>
        /// Ends the current product on any failure. It logs service-dependency errors along with
        /// the required-service status, stops the timer and stopwatch, and detaches and cancels the
        /// item. It then either reports to the callback (required product) or moves on. e is null
        /// when installation was not allowed.
        /// </summary>
        private void OnInstallFailure(Exception e = null)
        {
            Product productToInstall = _installProduct;

            if (e != null)
            {
                switch (e.HResult)
                {
                    case HResult.ERROR_SERVICE_DISABLED:
                    case HResult.ERROR_INSTALL_FIREWALL_SERVICE_NOT_RUNNING:
                    case HResult.EPT_NT_NOT_REGISTERED:
                        TelemetryManager.Instance.LogInstallEvent("ServiceDependenciesNotRunning", productToInstall.ProductId, 0, e.HResult, Win32Service.GetRequiredServiceStatus());
                        break;
                }
            }

            _productInstallWatchdogTimer?.Dispose();
            _productInstallWatchdogTimer = null;

            _installationStopwatch?.Stop();
            _installationStopwatch = null;

            IAppInstallItem installItem = _installItem;
            _installItem = null;

            // Listeners are removed and _installItem is cleared before Cancel, so the resulting
            // Canceled status does not re-enter failure handling.
            RemoveListeners(installItem);
            installItem?.Cancel();

            // For a required product no further install is started, so the run stops here.
            if (productToInstall.Required)
            {
                _exceptionCallbackReference(e);
            }
            else
            {
                // Not required; go to the next one
                BeginNextInstall();
            }
        }
    }
}
