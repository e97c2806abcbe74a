/*
 * Enumerates failure categories: app install errors (denied, disallowed, disk space, network,
 * incompatible, unsupported region), download errors, service and page failures, appraiser
 * timeouts, task exceptions and invalid deeplinks. Unknown is first, so it is value 0, the default
 * for an unset ExceptionType.
 */
namespace MelraVik.Helpers
{
    public enum ExceptionType
    {
        Unknown,
        UnknownAppInstall,
        AppInstallDenied,
        AppInstallDisallowed,
        AppInstallDiskSpace,
        AppInstallNetworkConnection,
        UnknownDownload,
        DownloadNetworkConnection,
        DownloadDiskSpace,
        ServicesFailure,
        UnknownPage,
        AppraiserTimeout,
        UnhandledException,
        UnobservedTaskException,
        ObservedTaskException,
        FatalTaskException,
        InvalidDeeplink,
        AppInstallIncompatible,
        AppInstallRegionNotSupported,
    }
}
