/*
 * Sends installer telemetry through one of two event sources. Every Log method first calls
 * CheckWinExtSupport, which probes a registry key. If the key exists, the event goes to the
 * WinExt-group source with product and data-category privacy fields added; if not, it goes to the
 * core-group source with only the privacy tag. All events carry the lazily generated
 * CorrelationVector and the same keyword and tag constants. Each Log method discards any exception
 * it hits, so logging never throws to the caller. LogException also writes an informational entry
 * to the Windows Application event log.
 */
using System;
using System.Diagnostics.Tracing;
using MelraVik.Interfaces;
using Microsoft.Win32;

namespace MelraVik.Helpers
{
    /// <summary>
    /// Process-wide telemetry writer reached through Instance. Each Log method builds an anonymous
    /// payload and writes it as a self-describing event under a fixed name such as "InstallEvent"
    /// or "PageAction".
    /// </summary>
    public class TelemetryManager : ITelemetryManager
    {
        private static ITelemetryManager _instance;
        /// <summary>
        /// The first read creates the default manager and later reads return that same object. The
        /// internal setter lets code in this assembly swap in any ITelemetryManager. Setting null
        /// makes the next read create a fresh TelemetryManager.
        /// </summary>
        public static ITelemetryManager Instance
        {
            get
            {
                _instance = _instance ?? new TelemetryManager();
                return _instance;
            }
            internal set { _instance = value; }
        }
        /// <summary>
        /// Core-group source, used whenever CheckWinExtSupport returns false. Both sources are
        /// constructed with Constants.InstallerName and differ only in the telemetry group.
        /// </summary>
        private TelemetryEventSource _coreEventsource = new TelemetryEventSource(Constants.InstallerName, TelemetryGroup.WindowsCoreTelemetry);
        /// <summary>
        /// WinExt-group source, used whenever CheckWinExtSupport returns true.
        /// </summary>
        private TelemetryEventSource _winExtEventsource = new TelemetryEventSource(Constants.InstallerName, TelemetryGroup.WinExtTelemetry);

        /// <summary>
        /// Protected, so outside code gets an instance through Instance while subclasses can still
        /// construct one.
        /// </summary>
        protected TelemetryManager(){ }

        /// <summary>
        /// Identifier included in every event payload. It is read as each payload is built, so a
        /// value set mid-run affects only later events.
        /// </summary>
        public string CorrelationVector
        {
            get
            {
                if(string.IsNullOrEmpty(_cv))
                {
                    // Base64 of the first 12 of a GUID's 16 bytes. Twelve bytes are four 3-byte
                    // groups, so this gives exactly 16 characters with no padding, and ".0" makes
                    // 18. Setting null or empty causes a new value on the next read.
                    _cv = Convert.ToBase64String(Guid.NewGuid().ToByteArray(), 0, 12) + ".0";
                }
                return _cv;
            }
            set
            {
                _cv = value;
            }
        }


        /// <summary>
        /// Writes the exception as an Error-level "ExceptionThrown" telemetry event, then records
        /// it in the Windows Application event log. ExceptionFormatter supplies the flattened
        /// exception fields.
        /// </summary>
        public void LogException(ExceptionFormatter e)
        {
            try
            {
                // InnerExceptionHResult is null when there is no inner exception. The fields sit
                // under Data in both payload shapes below.
                var data = new { CorrelationVector, e.Source, e.StackTrace, InnerExceptionHResult = e.InnerException?.HResult, e.Message, e.ExceptionTypeName, e.HResult, e.IsInstallFailure };
                var partA = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServicePerformance, Data = data };
                // Same as partA plus the product and data-category privacy fields, which only the
                // WinExt source receives.
                var partAB = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServicePerformance, PartA_PrivacyProduct = TelemetryEventSource.PartA_PrivacyProduct.Telvivia, PartA_PrivacyDataCategory = TelemetryEventSource.PartA_PrivacyDataCategory.ClientDiagnosticData, Data = data };

                if(CheckWinExtSupport())
                {
                    // Only exception events set a level. All other events use the default level of
                    // EventSourceOptions.
                    _winExtEventsource.Write("ExceptionThrown", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag,
                        Level = EventLevel.Error
                    }, partAB);
                }
                else
                {
                    _coreEventsource.Write("ExceptionThrown", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag,
                        Level = EventLevel.Error
                    }, partA);
                }

                // This runs after the telemetry write. If opening or writing the event log throws,
                // the catch below discards the error, but the telemetry event has already been
                // sent.
                using (System.Diagnostics.EventLog coreAppLog = new System.Diagnostics.EventLog("Application"))
                {
                    coreAppLog.Source = "Application";
                    // HResult prints as a signed decimal, so 0x80070005 appears as "MelraVik
                    // Exception (-2147024891): <message>", then a blank line, then the stack
                    // trace.
                    coreAppLog.WriteEntry(string.Format("MelraVik Exception ({0}): {1}\n\n{2}", e.HResult, e.Message, e.StackTrace), System.Diagnostics.EventLogEntryType.Information);
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike LogException and LogPageAction, this puts the fields at the top level beside the
        /// privacy fields, not under Data. The retries, hresult and serviceDependencies defaults
        /// exist only on ITelemetryManager, so they apply only to calls made through the interface
        /// type.
        /// </summary>
        public void LogInstallEvent(string name, string productId, int retries, int hresult, string serviceDependencies)
        {
            try
            {
                if(CheckWinExtSupport())
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServicePerformance, PartA_PrivacyProduct = TelemetryEventSource.PartA_PrivacyProduct.Telvivia, PartA_PrivacyDataCategory = TelemetryEventSource.PartA_PrivacyDataCategory.ClientDiagnosticData, CorrelationVector, name, productId, retries, hresult, serviceDependencies };
                    _winExtEventsource.Write("InstallEvent", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
                else
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServicePerformance, CorrelationVector, name, productId, retries, hresult, serviceDependencies };
                    _coreEventsource.Write("InstallEvent", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reports overall install duration and two component times, all passed straight through as
        /// longs, plus whether this run was an OS-update launch.
        /// </summary>
        public void LogInstallComplete(long totalTimeInMilliseconds, long garrisonInstallTime, long grtsInstallTime)
        {
            try
            {
                // True only when the installer was started with the OS update flag.
                bool checkOSUpdate = CommandLineHelper.IsArgPresent(Constants.OsUpdateCommandLineArgIndicator);
                if(CheckWinExtSupport())
                {
                    // bool.ToString sends the flag as the text "True" or "False", not as a boolean
                    // field.
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServicePerformance, PartA_PrivacyProduct = TelemetryEventSource.PartA_PrivacyProduct.Telvivia, PartA_PrivacyDataCategory = TelemetryEventSource.PartA_PrivacyDataCategory.ClientDiagnosticData, CorrelationVector, totalTimeInMilliseconds, garrisonInstallTime, grtsInstallTime, osUpdate = checkOSUpdate.ToString() };
                    _winExtEventsource.Write("InstallComplete", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
                else
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServicePerformance, CorrelationVector, totalTimeInMilliseconds, garrisonInstallTime, grtsInstallTime, osUpdate = checkOSUpdate.ToString() };
                    _coreEventsource.Write("InstallComplete", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
            }
            catch {}
        }

        /// <summary>
        /// Tagged as usage rather than performance data. installTime is sent as text, so 4520
        /// arrives as "4520".
        /// </summary>
        public void LogInstallTime(string productId, long installTime)
        {
            try
            {
                if(CheckWinExtSupport())
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServiceUsage, PartA_PrivacyProduct = TelemetryEventSource.PartA_PrivacyProduct.Telvivia, PartA_PrivacyDataCategory = TelemetryEventSource.PartA_PrivacyDataCategory.ClientDiagnosticData, CorrelationVector, productId, installTime = installTime.ToString() };
                    _winExtEventsource.Write("InstallTime", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
                else
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServiceUsage, CorrelationVector, productId, installTime = installTime.ToString() };
                    _coreEventsource.Write("InstallTime", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
            }
            catch {}
        }

        /// <summary>
        /// Sends the active page by enum name and both progress values as doubles, so the displayed
        /// figure and the real figure can be compared in the same event.
        /// </summary>
        public void LogInstallerClosed(PageType activePage, double displayedProgress, double realProgress)
        {
            try
            {
                if(CheckWinExtSupport())
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServiceUsage, PartA_PrivacyProduct = TelemetryEventSource.PartA_PrivacyProduct.Telvivia, PartA_PrivacyDataCategory = TelemetryEventSource.PartA_PrivacyDataCategory.ClientDiagnosticData, CorrelationVector, activePage = activePage.ToString(), displayedProgress, realProgress };
                    _winExtEventsource.Write("InstallerClosed", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
                else
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServiceUsage, CorrelationVector, activePage = activePage.ToString(), displayedProgress, realProgress };
                    _coreEventsource.Write("InstallerClosed", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
            }
            catch {}
        }

        public void LogPageAction(PageType destination, PageType? source = null)
        {
            try
            {
                // A missing source means this is the first page shown, and it is reported as
                // "InstallerLaunch". Otherwise the nullable's ToString gives the enum name, for
                // example "SplashScreen".
                var data = new { CorrelationVector, destination = destination.ToString(), source = source.HasValue ? source.ToString() : "InstallerLaunch" };
                var partA = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServiceUsage, Data = data };
                var partAB = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServiceUsage, PartA_PrivacyProduct = TelemetryEventSource.PartA_PrivacyProduct.Telvivia, PartA_PrivacyDataCategory = TelemetryEventSource.PartA_PrivacyDataCategory.ClientDiagnosticData, Data = data };
                if(CheckWinExtSupport())
                {
                    _winExtEventsource.Write("PageAction", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, partAB);
                }
                else
                {
                    _coreEventsource.Write("PageAction", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, partA);
                }
            }
            catch {}
        }

        /// <summary>
        /// The action is sent by enum name, such as "PauseInstall". A cast number with no matching
        /// member is sent as its digits.
        /// </summary>
        public void LogUserAction(UserAction action)
        {
            try
            {
                if(CheckWinExtSupport())
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServiceUsage, PartA_PrivacyProduct = TelemetryEventSource.PartA_PrivacyProduct.Telvivia, PartA_PrivacyDataCategory = TelemetryEventSource.PartA_PrivacyDataCategory.ClientDiagnosticData, CorrelationVector, action = action.ToString() };
                    _winExtEventsource.Write("UserAction", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
                else
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServiceUsage, CorrelationVector, action = action.ToString() };
                    _coreEventsource.Write("UserAction", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
            }
            catch {}
        }

        /// <summary>
        /// Context and productId are passed through as-is. Through the interface, productId
        /// defaults to "".
        /// </summary>
        public void LogDeeplink(string context, string productId)
        {
            try
            {
                if(CheckWinExtSupport())
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServiceUsage, PartA_PrivacyProduct = TelemetryEventSource.PartA_PrivacyProduct.Telvivia, PartA_PrivacyDataCategory = TelemetryEventSource.PartA_PrivacyDataCategory.ClientDiagnosticData, CorrelationVector, context, productId };
                    _winExtEventsource.Write("Deeplink", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
                else
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServiceUsage, CorrelationVector, context, productId };
                    _coreEventsource.Write("Deeplink", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
            }
            catch {}
        }

        /// <summary>
        /// All three strings are copied into the payload unchanged.
        /// </summary>
        public void LogOsIncompatible(string reason, string registry, string architecture)
        {
            try
            {
                if(CheckWinExtSupport())
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServiceUsage, PartA_PrivacyProduct = TelemetryEventSource.PartA_PrivacyProduct.Telvivia, PartA_PrivacyDataCategory = TelemetryEventSource.PartA_PrivacyDataCategory.ClientDiagnosticData, CorrelationVector, reason, registry, architecture };
                    _winExtEventsource.Write("OsIncompatible", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
                else
                {
                    var data = new { PartA_PrivTags = TelemetryEventSource.PartA_PrivTags.ProductAndServiceUsage, CorrelationVector, reason, registry, architecture };
                    _coreEventsource.Write("OsIncompatible", new EventSourceOptions
                    {
                        Keywords = _criticalKeyword,
                        Tags = _criticalTag
                    }, data);
                }
            }
            catch {}
        }

        /// <summary>
        /// Every one of the nine event kinds is written with this keyword and this tag, so changing
        /// either one affects all of them.
        /// </summary>
        private const EventKeywords _criticalKeyword = (EventKeywords)0x800000000000;
        private const EventTags _criticalTag = (EventTags)0x00080000;
        /// <summary>
        /// Backing value for CorrelationVector. It stays null until first read or set.
        /// </summary>
        private string _cv;

        /// <summary>
        /// Opens the HKLM key read-only on every call, with no caching, and returns true only if
        /// the key exists. An exception from OpenSubKey propagates, and inside a Log method that
        /// causes the whole event to be dropped.
        /// </summary>
        public bool CheckWinExtSupport()
        {
            using (var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\WindowsRuntime\ActivatableClassId\Windows.Internal.System.Profile.RegionPolicyEvaluator"))
            {
                return (regKey != null);
            }
        }
    }
}
