using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelraVik.Helpers;
using MelraVik.Pages;

namespace MelraVik
{
    /// <summary>
    /// The main entry point for the GamingServicesInbox app
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Name of the named mutex that allows one running copy per session. A second launch that
        /// fails to take it brings the first window forward and returns.
        /// </summary>
        private const string _singleInstanceGuid = "e34f5b96-2db3-4676-8550-658bc5c8f82e";

        private readonly IntPtr _oldRedirectionValue;

        [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("USER32.DLL")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        /// <summary>
        /// This function restarts the app if the .NET Framework version is too low
        /// </summary>
        private static void EnsureSupportedDotNetFrameworkVersion()
        {
            // Any failure here is only logged, and startup continues on whatever framework version
            // is loaded.
            try
            {
                var assemblyPath = Assembly.GetExecutingAssembly().Location;
                var configFilePath = assemblyPath + ".config";

                // The config file is written only when it is absent, so a relaunch that is still
                // unsupported does not loop. With the file present, this check is skipped.
                if (!RegKeyManager.IsSupportedDotNetFrameworkVersion() &&
                    !File.Exists(configFilePath))
                {
                    // Create App.config file at runtime if the current .NET Framework version is too low and App.config doesn't exist
                    using (var config = Assembly.GetExecutingAssembly().GetManifestResourceStream("MelraVik.App.config"))
                    {
                        using (var file = File.OpenWrite(configFilePath))
                        {
                            // File.OpenWrite does not truncate, but the file is new here because
                            // its absence was checked.
                            config.CopyTo(file);
                            file.Flush();
                        }
                    }

                    // Restart the application
                    var startInfo = new ProcessStartInfo()
                    {
                        FileName = assemblyPath,
                        UseShellExecute = true,
                    };
                    // The new process loads the config written above. This process exits at once
                    // with code 0 so that two copies do not run.
                    Process.Start(startInfo)?.Dispose();
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                TelemetryManager.Instance.LogException(new ExceptionFormatter(ex));
            }
        }

        [STAThread]
        [DebuggerNonUserCode]
        public static void Main()
        {
            // This must run before anything else, because it may end the process and relaunch it.
            EnsureSupportedDotNetFrameworkVersion();

            // The correlation vector is only taken when it is non-empty and shorter than 50
            // characters. Otherwise telemetry keeps its own value.
            string cv = CommandLineHelper.GetArgValue(Constants.CVCommandLineArgIndicator);

            // Some of the parameters may be passed by arbitrary user code which is vulnerable to code injection
            // Only expect attacks against this since the risk against it is low due to FDO deployment and telemetry aggregation
            if (!string.IsNullOrEmpty(cv) && 
                cv.Length < 50)
            {
                TelemetryManager.Instance.CorrelationVector = cv;
            }

            // Services mode shows no UI and takes no mutex. The process exit code tells the caller
            // the result.
            if (CommandLineHelper.IsArgPresent(Constants.EnableServicesCommandLineArgIndicator))
            {
                TelemetryManager.Instance.LogUserAction(UserAction.EnableWin32ServicesAccepted);
                // Services are enabled one at a time, in the order returned. The first failure
                // stops the loop, so later services stay disabled.
                var task = Win32Service.GetDisabledServicesAsync().ContinueWith(t =>
                {
                    try
                    {
                        // Result and Wait wrap failures in AggregateException. The catch below
                        // unwraps one level so the native error code can be reached.
                        var disabledServices = t.Result;
                        foreach (var service in disabledServices)
                        {
                            service.EnableServiceAsync().Wait();
                        }
                        // Exit code 0 means every service found disabled was enabled, including
                        // the case where none were found.
                        Environment.Exit(0);
                    }
                    catch (Exception e)
                    {
                        var ae = e as AggregateException;
                        if (ae != null && ae.InnerException != null)
                        {
                            e = ae.InnerException;
                        }
                        try
                        {
                            // If telemetry fails to load, we don't care, we'll still exit correctly
                            TelemetryManager.Instance.LogException(new ExceptionFormatter(e));
                        }
                        catch { }
                        // A Win32 failure exits with its native error code. Any other failure
                        // exits with its HResult converted to a Win32 code.
                        if (e is Win32Exception win32Ex)
                        {
                            Environment.Exit(win32Ex.NativeErrorCode);
                        }
                        Environment.Exit(HResult.ToWin32ErrorCode(e.HResult));
                    }
                });

                // Main blocks here, because returning from Main would end the process before the
                // continuation sets the exit code.
                task.Wait(); // Won't work if bootstrapper.exe closes first, but it will be faster in the average case
            }
            else
            {
                using (Mutex mutex = new Mutex(false, _singleInstanceGuid))
                {
                    // A zero timeout makes this a non-blocking check for an already running copy.
                    if (!mutex.WaitOne(0, false))
                    {
                        // The running window is found by its localized title, so this only matches
                        // when both copies use the same UI language.
                        var windowPtr = FindWindow(null, LocalizationHelper.Instance.GetString("InstallerTitle"));
                        if (windowPtr != IntPtr.Zero)
                        {
                            SetForegroundWindow(windowPtr);
                        }
                        return;
                    }

                    // The mutex stays held for the whole app run and is released when the using
                    // block ends.
                    var app = new App();
                    app.InitializeComponent();
                    app.Run();
                }
            }
        }

        private App()
        {
            _oldRedirectionValue = IntPtr.Zero;
            // This turns off WOW64 file system redirection for this thread, so a 32-bit process
            // reaches the real System32 paths. The saved state is kept in _oldRedirectionValue and
            // is never restored.
            Wow64DisableWow64FsRedirection(ref _oldRedirectionValue);

            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // Any pending startup registry entry is removed on every normal launch. A failure is
            // only logged.
            RegKeyManager.RemoveStartupRegKey( e => TelemetryManager.Instance.LogException(new ExceptionFormatter(e)));

            var appResources = new ResourceDictionary();
            appResources.Source = new Uri(";component/Themes/AppStyleSheet.xaml", UriKind.RelativeOrAbsolute);

            if (SystemParameters.HighContrast)
            {
                var themeSource = new Uri(";component/Themes/HighContrastModeTheme.xaml", UriKind.RelativeOrAbsolute);
                var themeResources = new ResourceDictionary();
                themeResources.Source = themeSource;

                // The high contrast theme replaces the whole app style sheet. Only keys containing
                // "image" or "deeplink" are carried over from the first merged dictionary, so
                // images and deep link values keep working.
                foreach (var resourceKey in appResources.MergedDictionaries[0].Keys)
                {
                    if (resourceKey is string key &&
                        (key.ToLower().Contains("image") || key.ToLower().Contains("deeplink")))
                    {
                        themeResources.Add(resourceKey, appResources[resourceKey]);
                    }
                }

                appResources = themeResources;
            }

            this.Resources = appResources;
        }

        private void LogUnhandledException(ExceptionType exceptionType, Exception exception)
        {
            try
            {
                // Only one level is unwrapped, and only when an inner exception exists. A null
                // exception is passed through as null.
                if (exception?.InnerException != null)
                {
                    // If we have an inner exception, we're actually more interested in
                    // that exception because it's probably the root cause.
                    exception = exception.InnerException;
                }

                TelemetryManager.Instance?.LogException(new ExceptionFormatter(exceptionType, exception));
            }
            catch { }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            this.LogUnhandledException(ExceptionType.UnhandledException, e.ExceptionObject as Exception);
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            this.LogUnhandledException(ExceptionType.UnobservedTaskException, e.Exception);
        }
    }
}
