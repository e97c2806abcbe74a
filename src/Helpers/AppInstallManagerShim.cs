using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Store.Preview.InstallControl;
using Windows.Foundation;
using MelraVik.Interfaces;

namespace MelraVik.Helpers
{
    /// <summary>
    /// Wrapper class for <see cref="AppInstallManager"/> to make it testable
    /// </summary>
    public class AppInstallManagerShim : IAppInstallManager
    {
        /// <summary>
        /// One store install manager per shim; every query, cancel and install below goes through
        /// this instance.
        /// </summary>
        private AppInstallManager _appInstallManager = new AppInstallManager();

        /// <summary>
        /// Private so that instances only come from CreateAsync.
        /// </summary>
        private AppInstallManagerShim()
        {
        }

        public static Task<AppInstallManagerShim> CreateAsync()
        {
            // The AppInstallManager field is built inside Task.Run, so the awaiting thread does
            // not block while it is constructed.
            return Task.Run(() => new AppInstallManagerShim());
        }

        /// <summary>
        /// Get whether the current app is allowed to install a product
        /// </summary>
        /// <param name="productId">Product ID of the product to install</param>
        /// <returns>Whether install is allowed</returns>
        public Task<bool> GetIsAppAllowedToInstallAsync(string productId)
        {
            return _appInstallManager.GetIsAppAllowedToInstallAsync(productId).AsTask();
        }

        /// <summary>
        /// Moves an item to the front of the download queue.
        /// </summary>
        /// <param name="productId">Product ID of the item to start download</param>
        /// <param name="correlationVector">Correlation vector of the item</param>
        public void MoveToFrontOfDownloadQueue(string productId, string correlationVector)
        {
            _appInstallManager.MoveToFrontOfDownloadQueue(productId, correlationVector);
        }

        /// <summary>
        /// Checks for pending install and returns if one exists
        /// using old and new methods
        /// </summary>
        /// <param name="productId">Product ID of the product to check for</param>
        /// <returns>Pending install if one exists</returns>
        private AppInstallItem GetPendingInstall(string productId)
        {
            // Checks the older item list first and falls back to the group-support list. Matching
            // ignores case. Returns null when neither list has the product.
            return _appInstallManager.AppInstallItems.FirstOrDefault(item => string.Equals(item.ProductId, productId, StringComparison.OrdinalIgnoreCase)) ?? _appInstallManager.AppInstallItemsWithGroupSupport.FirstOrDefault(item => string.Equals(item.ProductId, productId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Cancel an existing install. Method will not throw
        /// and give up if calls fail.
        /// </summary>
        /// <param name="productId">Product ID of the product to cancel</param>
        private async Task CancelAnyPendingInstallAsync(string productId)
        {
            try
            {
                // Any failure here is logged and swallowed, so the install that follows still runs
                // even if cancelling failed.
                var item = GetPendingInstall(productId);
                // If product install is pending
                if (item != null)
                {
                    // Cancel the install
                    item.Cancel();

                    // If GetPendingInstall still returns a pending install
                    // then the install has not been cancelled

                    // Number of retries set at 2.5 second intervals, this loop cannot take more than 10 minutes, unless the cancel succeeds and exits the loop earlier
                    for (uint i = 0; i < Constants.DeepLinkExtensionCancelRetryCount; i++)
                    {
                        // The check comes before the delay, so an item that is already gone ends
                        // the loop with no wait. If it is still pending after 240 checks, the loop
                        // ends silently.
                        if (GetPendingInstall(productId) == null)
                        {
                            break;
                        }
                        await Task.Delay(Constants.DeepLinkExtensionCancelDelayInMs);
                    }
                }
            }
            catch (Exception e)
            {
                TelemetryManager.Instance.LogException(new ExceptionFormatter(e));
            }
        }

        /// <summary>
        /// Starts a download and install of a provided product
        /// </summary>
        /// <param name="productId">Product ID of the product to download</param>
        /// <param name="flightId">Flight ID of the download</param>
        /// <param name="clientId">Client ID of the calling app</param>
        /// <param name="correlationVector">Correlation vector of the call</param>
        /// <returns>Install items in progress</returns>
        public async Task<IReadOnlyList<IAppInstallItem>> StartProductInstallAsync(
            string productId,
            string flightId,
            string clientId,
            string correlationVector,
            IAppInstallOptions installOptions)
        {
            // This can hold the install back for up to about 10 minutes while a pending install of
            // the same product is cancelled.
            await CancelAnyPendingInstallAsync(productId);

            // Create AppInstallOptions object
            var appInstallOptions = new AppInstallOptions();
            // Only the toast mode and the target volume are taken from the caller's options.
            appInstallOptions.CompletedInstallToastNotificationMode = (AppInstallationToastNotificationMode)installOptions.CompletedInstallToastNotificationMode;

            // Handle volume, set to OS volume if no target volume is given
            appInstallOptions.TargetVolume = installOptions.TargetVolume ?? PackageManagerHelper.GetOsVolume();

            // This stays null if every attempt throws.
            IReadOnlyList<AppInstallItem> installItems = null;

            uint i;
            // Because of the <=, there are MaxInstallRetryCount + 1 attempts: 3 gives 4 calls.
            for (i = 0; i <= Constants.DeepLinkExtensionMaxInstallRetryCount; i++)
            {
                try
                {
                    // Each attempt is capped at DeepLinkExtensionInstallTimeout (270 s).
                    installItems = await _appInstallManager.StartProductInstallAsync(
                        productId,
                        flightId,
                        clientId,
                        correlationVector,
                        appInstallOptions)
                        .WithTimeoutAsync(Constants.DeepLinkExtensionInstallTimeout, nameof(AppInstallManager.StartProductInstallAsync));

                    // If product was denied by the stub
                    if (installItems == null || installItems.Count == 0)
                    {
                        TelemetryManager.Instance.LogUserAction(UserAction.InstallDenied);
                    }
                    // A null or empty result is not retried. Only the general catch below leads to
                    // another attempt.
                    break;
                }
                catch (UnauthorizedAccessException)
                {
                    // Install is being blocked by the InstallStub
                    TelemetryManager.Instance.LogUserAction(UserAction.InstallDenied);
                    break;
                }
                catch (TimeoutException)
                {
                    // A timeout ends all attempts at once and reaches the caller as
                    // TimeoutException, not as the generic exceptions below.
                    throw;
                }
                catch (Exception e)
                {
                    // Logged only, and the loop moves on to the next attempt.
                    TelemetryManager.Instance.LogException(new ExceptionFormatter(e));
                }
            }
            // If no install was started, give up
            if (installItems == null || installItems.Count == 0)
            {
                // i is the index of the attempt that broke out of the loop, or 4 when every
                // attempt threw.
                if (i > 0)
                {
                    throw new Exception("Install Agent did not start requested install after retrying");
                }
                else
                {
                    throw new Exception("Install Agent did not start requested install");
                }
            }

            // Each store item is wrapped so that callers only see IAppInstallItem.
            return installItems.Select(item => new AppInstallItemShim(item)).ToList();
        }
    }
}
