// Stand-in for Windows.ApplicationModel.Store.Preview.InstallControl, which comes with
// Microsoft.Windows.SDK.Contracts (not served here). The store's install service is a host: this
// one allows every product and completes each install it starts at once, raising StatusChanged.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Management.Deployment;
using Windows.System;

namespace Windows.ApplicationModel.Store.Preview.InstallControl
{
    public enum AppInstallState
    {
        Pending,
        Starting,
        AcquiringLicense,
        Downloading,
        RestoringData,
        Installing,
        Completed,
        Canceled,
        Paused,
        Error,
    }

    public enum AppInstallationToastNotificationMode
    {
        Default,
        Toast,
        ToastWithoutPopup,
        NoToast,
    }

    public sealed class AppInstallOptions
    {
        public AppInstallationToastNotificationMode CompletedInstallToastNotificationMode { get; set; }

        public PackageVolume TargetVolume { get; set; }
    }

    public sealed class AppInstallStatus
    {
        internal AppInstallStatus(AppInstallState installState, double percentComplete)
        {
            InstallState = installState;
            PercentComplete = percentComplete;
        }

        public ulong BytesDownloaded { get; }
        public ulong DownloadSizeInBytes { get; }
        public Exception ErrorCode { get; }
        public AppInstallState InstallState { get; }
        public double PercentComplete { get; }
        public bool ReadyForLaunch => InstallState == AppInstallState.Completed;
        public User User { get; }
    }

    public sealed class AppInstallItem
    {
        private AppInstallStatus _status = new AppInstallStatus(AppInstallState.Pending, 0);

        internal AppInstallItem(string productId)
        {
            ProductId = productId;
        }

        public event TypedEventHandler<AppInstallItem, object> StatusChanged;

        public string ProductId { get; }

        public AppInstallStatus GetCurrentStatus()
        {
            return _status;
        }

        public void Cancel()
        {
            SetStatus(new AppInstallStatus(AppInstallState.Canceled, _status.PercentComplete));
        }

        public void Restart()
        {
            Start();
        }

        internal void Start()
        {
            // The store moves an install through states such as downloading and installing. This
            // stub instead goes straight to Completed at 100 percent on a worker thread and raises
            // StatusChanged once.
            Task.Run(() => SetStatus(new AppInstallStatus(AppInstallState.Completed, 100)));
        }

        private void SetStatus(AppInstallStatus status)
        {
            _status = status;
            StatusChanged?.Invoke(this, null);
        }
    }

    public sealed class AppInstallManager
    {
        private readonly List<AppInstallItem> _items = new List<AppInstallItem>();

        /// <summary>
        /// The installs that have not ended yet.
        /// </summary>
        public IReadOnlyList<AppInstallItem> AppInstallItems
        {
            get
            {
                lock (_items)
                {
                    return _items.Where(item => item.GetCurrentStatus().InstallState != AppInstallState.Completed && item.GetCurrentStatus().InstallState != AppInstallState.Canceled).ToList();
                }
            }
        }

        public IReadOnlyList<AppInstallItem> AppInstallItemsWithGroupSupport => AppInstallItems;

        public IAsyncOperation<bool> GetIsAppAllowedToInstallAsync(string productId)
        {
            // Answers true for every product, where the store checks whether the product may be
            // installed.
            return AsyncInfo.Run(cancellationToken => Task.FromResult(true));
        }

        /// <summary>
        /// Every install here completes as soon as it starts, so there is no queue to reorder.
        /// </summary>
        public void MoveToFrontOfDownloadQueue(string productId, string correlationVector)
        {
        }

        public IAsyncOperation<IReadOnlyList<AppInstallItem>> StartProductInstallAsync(string productId, string flightId, string clientId, string correlationVector, AppInstallOptions installOptions)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run<IReadOnlyList<AppInstallItem>>(() =>
            {
                var item = new AppInstallItem(productId);
                lock (_items)
                {
                    _items.Add(item);
                }

                item.Start();
                return new[] { item };
            }, cancellationToken));
        }
    }
}
