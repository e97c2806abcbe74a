/*
 * Snapshot of an installation: bytes downloaded against total size, percent complete, state code,
 * error, readiness to launch, and the owning user.
 */
using System;
using Windows.System;

namespace MelraVik.Interfaces
{
    public interface IAppInstallStatus
    {
        ulong BytesDownloaded { get; }
        ulong DownloadSizeInBytes { get; }
        Exception ErrorCode { get; }
        int InstallState { get; }
        double PercentComplete { get; }
        bool ReadyForLaunch { get; }
        User User { get; }
    }
}
