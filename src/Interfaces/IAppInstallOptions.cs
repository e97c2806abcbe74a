/*
 * Per-install settings: which toast appears when installation completes, and which package volume
 * receives the app.
 */
using Windows.Management.Deployment;
using MelraVik.Helpers;

namespace MelraVik.Interfaces
{
    public interface IAppInstallOptions
    {
        LocalAppInstallationToastNotificationMode CompletedInstallToastNotificationMode { get; set; }
        PackageVolume TargetVolume { get; set; }
    }
}
