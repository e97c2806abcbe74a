/*
 * Finds which of a fixed set of Windows services are installed or disabled, reports their state,
 * and re-enables them. GetRequiredServicesAsync matches the services on the machine against
 * ServiceDependencies, and GetDisabledServicesAsync filters those by the registry Start value.
 * EnableServiceAsync changes one service's start type either in the registry or through sc.exe.
 * EnableServicesAsync instead relaunches this executable elevated with a switch, and
 * GetRequiredServiceStatus produces a one-line diagnostic summary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MelraVik.Helpers
{
    public class Win32Service
    {
        private const string ServicesRegistryPath = @"SYSTEM\CurrentControlSet\Services\";
        private const string StartValueName = "Start";

        /// <summary>
        /// Registry Start values for a Windows service: 2 is automatic, 3 is manual (demand) and 4
        /// is disabled.
        /// </summary>
        private const int AutomaticStartValue = 2;
        private const int ManualStartValue = 3;
        private const int DisabledStartValue = 4;

        /// <summary>
        /// Shared static entries; the lookup methods return these same instances, so a DisplayName
        /// filled in by one call stays set for later callers. RequiresReboot chooses the registry
        /// path in EnableServiceAsync, and UseAutomaticStart picks automatic over manual there.
        /// </summary>
        private static readonly Win32Service[] ServiceDependencies = new[]
        {
            new Win32Service { Name = "InstallService" },

            new Win32Service { Name = "LicenseManager" },

            new Win32Service { Name = "wuauserv" },

            new Win32Service
            {
                Name = "ClipSvc",
                RequiresReboot = true
            },

            new Win32Service
            {
                Name = "mpssvc",
                RequiresReboot = true,
                UseAutomaticStart = true
            },

            new Win32Service
            {
                Name = "AppXSvc",
                RequiresReboot = true
            }
        };

        public string DisplayName { get; private set; }

        public string Name { get; private set; }

        public bool RequiresReboot { get; set; }

        public bool UseAutomaticStart { get; set; }

        public static Task<IList<Win32Service>> GetRequiredServicesAsync() => Task.Run<IList<Win32Service>>(() =>
            {
                var requiredServices = new List<Win32Service>();

                try
                {
                    foreach (var serviceController in ServiceController.GetServices())
                    {
                        var serviceName = serviceController.ServiceName;
                        // Matching ignores case, so a service reported as "CLIPSVC" still pairs
                        // with the "ClipSvc" entry.
                        var requiredService = ServiceDependencies
                            .Where(p => string.Equals(p.Name, serviceName, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault();

                        if (requiredService != null)
                        {
                            requiredService.DisplayName = serviceController.DisplayName;

                            requiredServices.Add(requiredService);
                        }

                        // Each controller is disposed after it is checked, matched or not.
                        serviceController.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // An enumeration failure is logged, and whatever matched before it is still
                    // returned, possibly an empty list.
                    TelemetryManager.Instance.LogException(new ExceptionFormatter(ex, default(PageType?)));
                }

                return requiredServices;
            });

        public static async Task<IList<Win32Service>> GetDisabledServicesAsync()
        {
            var requiredServices = await GetRequiredServicesAsync()
                .ConfigureAwait(false);

            var disabledServices = new List<Win32Service>();

            foreach (var requiredService in requiredServices)
            {
                // -1 stands for an unreadable value: a missing key or a non-integer Start value
                // throws, the catch keeps -1, and the service is treated as not disabled.
                var startValue = -1;
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(ServicesRegistryPath + requiredService.Name))
                    {
                        startValue = (int)key.GetValue(StartValueName);
                    }
                }
                catch { }

                if (startValue == DisabledStartValue)
                    disabledServices.Add(requiredService);
            }

            return disabledServices;
        }

        public Task EnableServiceAsync() => Task.Run(() =>
            {
                // Services flagged RequiresReboot get their Start value written directly under
                // HKLM through a writable key; for mpssvc this writes 2, and for ClipSvc and
                // AppXSvc it writes 3.
                if (RequiresReboot)
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(ServicesRegistryPath + Name, true))
                    {
                        var newStartType = UseAutomaticStart ? AutomaticStartValue : ManualStartValue;
                        key.SetValue(StartValueName, newStartType);
                    }
                }
                else
                {
                    // The service tool sets a manual start (it needs the space after "start=");
                    // a nonzero exit code becomes a Win32Exception.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "sc.exe",
                        Arguments = "config " + Name + " start= demand",
                    };

                    // Blocks the pool thread until sc.exe finishes so its exit code can be
                    // checked.
                    using (var process = Process.Start(psi))
                    {
                        process.WaitForExit();
                        if (process.ExitCode != 0)
                            throw new Win32Exception(process.ExitCode, "Failed to update start type for service: " + Name);
                    }
                }
            });

        public static Task EnableServicesAsync() => Task.Run(() =>
            {
                // Starts this same executable through the shell with the runas verb, which
                // requests elevation, passing the telemetry correlation vector and the
                // -enableservices switch; a refused elevation prompt or any nonzero exit surfaces
                // as an exception.
                var psi = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    FileName = Assembly.GetExecutingAssembly().Location,
                    Arguments = $"-cv {TelemetryManager.Instance.CorrelationVector} -enableservices",
                    Verb = "runas"
                };

                using (var process = Process.Start(psi))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new Win32Exception(process.ExitCode, "Failed to enable necessary Win32 services");
                }
            });

        /// <summary>
        /// Builds a diagnostic string with one name:status:start entry per matched service, joined
        /// by semicolons, for example "wuauserv:Running:3;ClipSvc:Stopped:3"; the start is -1 when
        /// the registry read fails.
        /// </summary>
        public static string GetRequiredServiceStatus()
        {
            var svcs = new List<string>();
            string apiErr = null;
            int startValue;
            try {
                foreach (var serviceController in ServiceController.GetServices()) {
                    var serviceName = serviceController.ServiceName;
                    if (ServiceDependencies.Any(s => s.Name.Equals(serviceName, StringComparison.OrdinalIgnoreCase)))
                    {
                        startValue = -1;
                        try
                        {
                            using (var key = Registry.LocalMachine.OpenSubKey(ServicesRegistryPath + serviceName))
                            {
                                startValue = (int)key.GetValue(StartValueName);
                            }
                        }
                        catch { }

                        svcs.Add($"{serviceName}:{serviceController.Status}:{startValue}");
                    }
                    serviceController.Dispose();
                }
            }
            catch
            {
                // Any enumeration error discards the partial list and reports only
                // "EnumerationFailed".
                apiErr = "EnumerationFailed";
            }

            // With no error and no matches the result is "Unknown".
            return apiErr ?? (svcs.Count > 0 ? string.Join(";", svcs) : "Unknown");
        }
    }
}
