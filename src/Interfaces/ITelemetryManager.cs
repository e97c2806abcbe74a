/*
 * Contract for installer telemetry, implemented by TelemetryManager. Each method records one kind
 * of event carrying the shared CorrelationVector.
 */
using MelraVik.Helpers;

namespace MelraVik.Interfaces
{
    public interface ITelemetryManager
    {
        /// <summary>
        /// Correlation Vector (cv)
        /// </summary>
        string CorrelationVector { get; set; }

        void LogPageAction(PageType destination, PageType? source = null);
        void LogException(ExceptionFormatter e);
        void LogUserAction(UserAction action);
        /// <summary>
        /// These defaults apply only when the call is made through this interface type;
        /// TelemetryManager's own signature declares no defaults.
        /// </summary>
        void LogInstallEvent(string name, string productId,  int retries = 0, int hresult = 0, string serviceDependencies = null);
        void LogInstallComplete(long totalTimeInMilliseconds, long garrisonInstallTime, long grtsInstallTime);
        void LogInstallTime(string productId, long installTime);
        void LogInstallerClosed(PageType activePage, double displayedProgress, double realProgress);
        /// <summary>
        /// productId defaults to an empty string, not null.
        /// </summary>
        void LogDeeplink(string context, string productId = "");
        void LogOsIncompatible(string reason, string registry, string architecture);
    }
}
