using System;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    /// <summary>
    /// Run through the Appraiser. <see cref="AppraiserRunPage"/>
    /// </summary>
    public partial class AppraiserRunPage : Page
    {
        /// <summary>
        /// The scheduled task path under Task Scheduler that schtasks.exe is asked to run; the
        /// quotes added below are needed because it contains spaces.
        /// </summary>
        private const string _compatibilityCheckerPath = @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser";
        private const string _scheduledTasksLauncherName = "schtasks.exe";
        /// <summary>
        /// The runas verb asks for elevation, which requires UseShellExecute, the default on .NET
        /// Framework.
        /// </summary>
        private readonly ProcessStartInfo _compatibilityCheckerTaskStartInfo =
                new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, _scheduledTasksLauncherName), $"/Run /TN \"{_compatibilityCheckerPath}\"")
                { Verb = "runas" };

        private MainWindow _window;
        /// <summary>
        /// Baseline read before the task starts; completion is detected only when the registry
        /// timestamp moves past this value.
        /// </summary>
        private long _appraiserLastRunEndTimestamp = 0;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, so both
        /// handlers run off the dispatcher.
        /// </summary>
        private Timer _timeoutTimer =  new Timer(180 * 1000); // 3 minutes to keep user from seeing this exact UI in unpredictable scenarios
        private Timer _pollTimer = new Timer(3 * 1000); // 3 seconds
        /// <summary>
        /// Set to 1 by the first of Cancel, poll and timeout to finish the run.
        /// </summary>
        private int _finished = 0;

        /// <summary>
        /// Run appraiser.
        ///  <see cref="AppraiserRunPage"/> class.
        /// </summary>
        public AppraiserRunPage(MainWindow window)
        {
            _window = window;
            _window.ChangeImage(null, string.Empty);
            Loaded += (sender, e) => 
            {
                _window.SetInitialPageFocus(CancelButton, AppraiserRunPageTitleText);

                // Starts the scheduled task.
                _appraiserLastRunEndTimestamp = RegKeyManager.GetAppraiserLastRunEndTimestamp();
                // Started only once the page has loaded, so the baseline above is always read
                // before the task can finish and write a new timestamp.
                try
                {
                    Process.Start(_compatibilityCheckerTaskStartInfo);
                }
                catch (Exception ex)
                {
                    // A declined elevation prompt, or any failure to start the task, ends the run
                    // as Cancel does.
                    TelemetryManager.Instance.LogException(new ExceptionFormatter(ex));
                    FinishAppraiserRun(CancelButton, null);
                    return;
                }

                // Setup polling and timeout timers to monitor status of task.
                _pollTimer.Elapsed += CheckCompatibilityTaskStatus;
                _pollTimer.Start();
                _timeoutTimer.Elapsed += FinishAppraiserRun;
                _timeoutTimer.Start();
            };

            // The Loaded handler is attached before InitializeComponent but only runs later, after
            // the named controls it uses exist.
            InitializeComponent();
        }

        /// <summary>
        /// Check if status of load appraiser. 
        /// </summary>
        private void CheckCompatibilityTaskStatus(object sender, EventArgs e)
        {
            // A strictly greater timestamp means a run finished after this page started it; an
            // equal value means no new run has completed yet.
            if (RegKeyManager.GetAppraiserLastRunEndTimestamp() > _appraiserLastRunEndTimestamp)
            { 
                // A null sender marks a finished run, which sends the flow back through the
                // initial state check below.
                FinishAppraiserRun(null, null);
            }
        }

        /// <summary>
        /// When Cancel Button or Polling Timer triggered then move to next page.
        /// </summary>
        private void FinishAppraiserRun(object sender, EventArgs e)
        {
            // The timers fire on different pool threads and may come together with Cancel; only
            // the first of them finishes the run.
            if (System.Threading.Interlocked.Exchange(ref _finished, 1) != 0)
            {
                return;
            }

            // Done with the timer.
            if (_timeoutTimer != null)
            {
                // Both timers are stopped, unhooked and disposed first, so no later poll or
                // timeout fires.
                _timeoutTimer.Stop();
                _timeoutTimer.Elapsed -= FinishAppraiserRun;
                _timeoutTimer.Dispose();
            }
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Elapsed -= CheckCompatibilityTaskStatus;
                _pollTimer.Dispose();
            }

            // Cancel and timeout both fall through to the incompatible page.
            PageType nextPageType = PageType.OSIncompatible;

            // set up telemetry
            if (sender == null)
            {
                // coming from successful run or timer, go back to initial state helper, where we will recheck OS state
                nextPageType = InitialStateHelper.FindInitialState(Environment.GetCommandLineArgs(), DeviceVersionHelper.VersionNumber, RegKeyManager.IsOSUpdateCompatible());
                // If the recheck still asks for the appraiser, going to the incompatible page
                // instead keeps this page from looping on itself.
                nextPageType = nextPageType == PageType.AppraiserRun ? PageType.OSIncompatible : nextPageType;
            }
            else if (sender is Button)
            {
                TelemetryManager.Instance.LogUserAction(UserAction.CompatibilityCheckCanceled);
            }
            else
            {
                // we timed out, log as exception
                TelemetryManager.Instance.LogException(new ExceptionFormatter(ExceptionType.AppraiserTimeout));
            }
            
            _window.ChangePage(nextPageType, PageType.AppraiserRun);
        }
    }
}
