// Stand-in for Windows.System and Windows.System.Profile, which come with
// Microsoft.Windows.SDK.Contracts (not served here). The launcher hands the URI to the system's
// default handler; the device family version is the running OS version.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.Foundation;

namespace Windows.System
{
    public sealed class LauncherOptions
    {
    }

    public sealed class User
    {
    }

    public static class Launcher
    {
        /// <summary>
        /// Answers true when the shell took the URI, false when no handler could start it.
        /// </summary>
        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri, LauncherOptions options)
        {
            return AsyncInfo.Run(cancellationToken => Task.Run(() =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true })?.Dispose();
                    return true;
                }
                catch (Win32Exception)
                {
                    return false;
                }
            }, cancellationToken));
        }
    }
}

namespace Windows.System.Profile
{
    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }

    public sealed class AnalyticsVersionInfo
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// Major, minor, build and revision packed into 16 bits each, as a decimal string. Read from
        /// the registry where Windows keeps it, since Environment.OSVersion is capped for programs
        /// without a compatibility manifest.
        /// </summary>
        public string DeviceFamilyVersion
        {
            get
            {
                Version version = Environment.OSVersion.Version;
                ulong major = (ulong)version.Major, minor = (ulong)version.Minor, build = (ulong)version.Build, revision = (ulong)Math.Max(0, version.Revision);

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
                {
                    if (key?.GetValue("CurrentMajorVersionNumber") is int registryMajor)
                    {
                        major = (ulong)registryMajor;
                        minor = (ulong)(int)key.GetValue("CurrentMinorVersionNumber", 0);
                        build = ulong.Parse((string)key.GetValue("CurrentBuildNumber", "0"));
                        revision = (ulong)(int)key.GetValue("UBR", 0);
                    }
                }

                return (major << 48 | minor << 32 | build << 16 | revision).ToString();
            }
        }
    }
}
