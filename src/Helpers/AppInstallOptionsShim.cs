/*
 * Settable holder implementing IAppInstallOptions, carrying the toast mode for a finished install
 * and the target package volume.
 */
using Windows.ApplicationModel.Store.Preview.InstallControl;
using Windows.Management.Deployment;
using MelraVik.Interfaces;

namespace MelraVik.Helpers {
    public class AppInstallOptionsShim : IAppInstallOptions {
        public LocalAppInstallationToastNotificationMode CompletedInstallToastNotificationMode { get; set; }

        public PackageVolume TargetVolume { get; set; }
    }
}
