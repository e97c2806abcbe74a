/*
 * Exposes a Windows AppInstallStatus through IAppInstallStatus by reading the wrapped status's
 * matching property on each access.
 */
using System;
using Windows.ApplicationModel.Store.Preview.InstallControl;
using Windows.System;
using MelraVik.Interfaces;

namespace MelraVik.Helpers {
    public class AppInstallStatusShim : IAppInstallStatus {
        public AppInstallStatusShim(AppInstallStatus status) {
            _status = status;
        }

        public ulong BytesDownloaded { get { return _status.BytesDownloaded; } }
        public ulong DownloadSizeInBytes { get { return _status.DownloadSizeInBytes; } }
        public Exception ErrorCode { get { return _status.ErrorCode; } }
        /// <summary>
        /// The install state enum is cast to its underlying integer, so interface callers compare
        /// numbers rather than the Windows enum type.
        /// </summary>
        public int InstallState { get { return (int)_status.InstallState; } }
        public double PercentComplete { get { return _status.PercentComplete; } }
        public bool ReadyForLaunch { get { return _status.ReadyForLaunch; } }
        public User User { get { return _status.User; } }

        private AppInstallStatus _status;
    }
}
