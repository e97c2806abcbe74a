/*
 * Builds its ExceptionType in one of two ways: from an exception, where the type comes from the
 * exception's class, its HResult and the page it happened on, or named directly, with an optional
 * exception that only supplies details. Both constructors pass the exception through Normalize and
 * copy its details into the properties. After that, the type alone decides the localized error
 * page texts and whether a retry is offered.
 */
using System;
using System.Net.Http;

namespace MelraVik.Helpers
{
    /// <summary>
    /// What telemetry and the error page need of a failure: the exception's details, its
    /// ExceptionType, and the error page's texts and retry choice for that type.
    /// </summary>
    public class ExceptionFormatter
    {
        /// <summary>
        /// Fixed at construction. ExceptionTypeName, both error page strings and HasRetryAction all
        /// read it.
        /// </summary>
        private readonly ExceptionType _exceptionType;

        public ExceptionFormatter(Exception exception, PageType? page = null)
        {
            // Normalize runs first, so GetExceptionType sees the normalized exception's class and
            // HResult.
            exception = exception?.Normalize();
            _exceptionType = GetExceptionType(exception, page);
            SetExceptionDetails(exception);
        }

        /// <summary>
        /// For callers that already know the type, such as an invalid deep link. The exception may
        /// be null.
        /// </summary>
        public ExceptionFormatter(ExceptionType exceptionType, Exception exception = null)
        {
            _exceptionType = exceptionType;
            SetExceptionDetails(exception?.Normalize());
        }

        public string Source { get; private set; }
        public string StackTrace { get; private set; }
        public Exception InnerException { get; private set; }
        public string Message { get; private set; }
        public int HResult { get; private set; }
        public string ExceptionTypeName => _exceptionType.ToString();
        public bool IsInstallFailure { get; set; }

        /// <summary>
        /// The type's own string, or the generic one when the type has none.
        /// </summary>
        public string ErrorPageTitle => GetErrorPageString("ErrorPageTitleText");
        public string ErrorPageDescription => GetErrorPageString("ErrorPageDescriptionText");

        /// <summary>
        /// Failures that trying again cannot mend offer Close alone.
        /// </summary>
        public bool HasRetryAction
        {
            get
            {
                // Every other type offers a retry, including the Unknown ones and the network,
                // disk space and services failures.
                switch (_exceptionType)
                {
                    case ExceptionType.AppInstallDenied:
                    case ExceptionType.AppInstallDisallowed:
                    case ExceptionType.AppInstallIncompatible:
                    case ExceptionType.AppInstallRegionNotSupported:
                    case ExceptionType.InvalidDeeplink:
                        return false;
                    default:
                        return true;
                }
            }
        }

        /// <summary>
        /// With a null exception every detail is null and HResult is 0.
        /// </summary>
        private void SetExceptionDetails(Exception exception)
        {
            Source = exception?.Source;
            StackTrace = exception?.StackTrace;
            InnerException = exception?.InnerException;
            Message = exception?.Message;
            HResult = exception?.HResult ?? 0;
        }

        private string GetErrorPageString(string stringIdSuffix)
        {
            // The id is the type name followed by the suffix: AppInstallDiskSpace with
            // ErrorPageTitleText looks up AppInstallDiskSpaceErrorPageTitleText. A null or empty
            // result falls back to the bare suffix as the id.
            string text = LocalizationHelper.Instance.GetString(_exceptionType + stringIdSuffix);

            return !string.IsNullOrEmpty(text) ? text : LocalizationHelper.Instance.GetString(stringIdSuffix);
        }

        /// <summary>
        /// The OS update page downloads and the install page installs, so the same HResult names a
        /// download or an install failure depending on the page.
        /// </summary>
        private static ExceptionType GetExceptionType(Exception exception, PageType? page)
        {
            // Only the OS update page counts as a download. Any other page, or no page, takes the
            // install branch in the cases below that tell the two apart.
            bool isDownload = page == PageType.OSUpdate;

            // Checked ahead of the switch, so this type wins whatever HResult the exception copied
            // from its inner exception.
            if (exception is UnsupportedRegionException)
            {
                return ExceptionType.AppInstallRegionNotSupported;
            }

            // On the OS update page, any HttpRequestException is a network failure whatever its
            // HResult. On other pages it goes on to the switch.
            if (isDownload && exception is HttpRequestException)
            {
                return ExceptionType.DownloadNetworkConnection;
            }

            // A null exception gives a null HResult, which matches no case and falls through to
            // the Unknown types.
            switch (exception?.HResult)
            {
                case Helpers.HResult.ERROR_DISK_FULL:
                case Helpers.HResult.ERROR_INSTALL_OUT_OF_DISK_SPACE:
                    return isDownload ? ExceptionType.DownloadDiskSpace : ExceptionType.AppInstallDiskSpace;

                case Helpers.HResult.ERROR_WINHTTP_TIMEOUT:
                case Helpers.HResult.ERROR_WINHTTP_NAME_NOT_RESOLVED:
                case Helpers.HResult.ERROR_WINHTTP_CANNOT_CONNECT:
                case Helpers.HResult.ERROR_WINHTTP_CONNECTION_ERROR:
                case Helpers.HResult.ERROR_WINHTTP_SECURE_FAILURE:
                case Helpers.HResult.DO_E_BLOCKED_BY_NO_NETWORK:
                case Helpers.HResult.WU_E_PT_ENDPOINT_UNREACHABLE:
                    return isDownload ? ExceptionType.DownloadNetworkConnection : ExceptionType.AppInstallNetworkConnection;

                // These cases, and the ones below, give the same type on every page.
                case Helpers.HResult.ERROR_SERVICE_DISABLED:
                case Helpers.HResult.ERROR_INSTALL_FIREWALL_SERVICE_NOT_RUNNING:
                case Helpers.HResult.EPT_NT_NOT_REGISTERED:
                    return ExceptionType.ServicesFailure;

                case Helpers.HResult.INSTALL_AGENT_E_PREFERRED_PACKAGE_NOT_FOUND:
                case Helpers.HResult.INSTALL_AGENT_E_ACQUISITION_WU_SCAN_EMPTY:
                    return ExceptionType.AppInstallIncompatible;

                case Helpers.HResult.ERROR_ACCESS_DENIED:
                    return ExceptionType.AppInstallDenied;

                case Helpers.HResult.XI_E_REGION_NOT_SUPPORTED:
                    return ExceptionType.AppInstallRegionNotSupported;
            }

            // No case matched. An exception with HResult 0 on the app install page gives
            // UnknownAppInstall, on the OS update page UnknownDownload, and on any other page or
            // with no page Unknown.
            if (page == PageType.AppInstall)
            {
                return ExceptionType.UnknownAppInstall;
            }

            return isDownload ? ExceptionType.UnknownDownload : ExceptionType.Unknown;
        }
    }
}
