/*
 * Test doubles for the installer's telemetry, install-state check and store install manager.
 * FakeInstallManager hands out FakeItems built by a delegate each test sets; a FakeItem reports
 * its status to a listener as soon as it subscribes and again on each Restart or Raise, and a
 * completed item marks its product installed in FakeInstallState before listeners run.
 * FakeTelemetry keeps only some events, as "name:productId:retries" style strings that tests
 * search.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelraVik.Helpers;
using MelraVik.Interfaces;
using Windows.ApplicationModel.Store.Preview.InstallControl;
using Windows.Foundation;
using Windows.System;
using Xunit;

// The installer keeps its helpers in static instances, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelraVik.Tests
{
    /// <summary>
    /// Each recording method locks the list it writes, so calls made on different threads cannot
    /// interleave their adds; tests read the lists only after a run has settled.
    /// </summary>
    internal class FakeTelemetry : ITelemetryManager
    {
        public List<string> Events { get; } = new List<string>();
        public List<ExceptionFormatter> Exceptions { get; } = new List<ExceptionFormatter>();
        public string CorrelationVector { get; set; } = "cv";

        public void LogPageAction(PageType destination, PageType? source = null) { }
        public void LogException(ExceptionFormatter e) { lock (Exceptions) Exceptions.Add(e); }
        public void LogUserAction(UserAction action) { }
        /// <summary>
        /// The hresult and service dependencies are dropped; tests match on name, product and retry
        /// count alone.
        /// </summary>
        public void LogInstallEvent(string name, string productId, int retries = 0, int hresult = 0, string serviceDependencies = null) { lock (Events) Events.Add($"{name}:{productId}:{retries}"); }
        public void LogInstallComplete(long totalTimeInMilliseconds, long garrisonInstallTime, long grtsInstallTime) { }
        public void LogInstallTime(string productId, long installTime) { }
        public void LogInstallerClosed(PageType activePage, double displayedProgress, double realProgress) { }
        public void LogDeeplink(string context, string productId = "") { lock (Events) Events.Add($"Deeplink:{context}:{productId}"); }
        /// <summary>
        /// Only the registry text is kept, which is where the JSON dump of the compatibility key
        /// ends up.
        /// </summary>
        public void LogOsIncompatible(string reason, string registry, string architecture) { lock (Events) Events.Add("OsIncompatible:" + registry); }
    }

    /// <summary>
    /// A product counts as installed once its fake install completed.
    /// </summary>
    internal class FakeInstallState : IInstallStateHelper
    {
        /// <summary>
        /// Filled by CompletingItem's OnCompleted under a lock on this same set.
        /// </summary>
        public HashSet<string> Installed { get; } = new HashSet<string>();
        public bool IsInstalled(string productId) { lock (Installed) return Installed.Contains(productId); }
        /// <summary>
        /// The status text is fixed; tests decide installed-or-not only through IsInstalled.
        /// </summary>
        public string GetStatus(string productId) => "NotInstalled";
    }

    /// <summary>
    /// Settable state, error and percentage let a test move an item through install states by hand;
    /// sizes stay zero.
    /// </summary>
    internal class FakeStatus : IAppInstallStatus
    {
        public ulong BytesDownloaded => 0;
        public ulong DownloadSizeInBytes => 0;
        public Exception ErrorCode { get; set; }
        public int InstallState { get; set; }
        public double PercentComplete { get; set; }
        public bool ReadyForLaunch => false;
        public User User => null;
    }

    /// <summary>
    /// Reports its status to each new listener at once, as AppInstallItemShim does, and again on
    /// every Restart.
    /// </summary>
    internal class FakeItem : IAppInstallItem
    {
        /// <summary>
        /// A backing delegate is kept so that subscribing can fire the event at once.
        /// </summary>
        private TypedEventHandler<IAppInstallItem, object> _statusChanged;

        public FakeItem(string productId, FakeStatus status) { ProductId = productId; Status = status; }

        public string ProductId { get; }
        /// <summary>
        /// Tests change the status in place and then call Raise to report it.
        /// </summary>
        public FakeStatus Status { get; set; }
        public int Restarts { get; private set; }
        public Action OnCompleted { get; set; }

        public event TypedEventHandler<IAppInstallItem, object> StatusChanged
        {
            // A new subscriber immediately receives the current status, so an item already
            // Completed or in Error is handled without waiting for a later event.
            add { _statusChanged += value; Raise(); }
            remove { _statusChanged -= value; }
        }
        /// <summary>
        /// Completion is never signalled here; the code under test must notice it through
        /// StatusChanged.
        /// </summary>
        public event TypedEventHandler<IAppInstallItem, object> Completed { add { } remove { } }

        public void Cancel() { }
        public IAppInstallStatus GetCurrentStatus() => Status;
        /// <summary>
        /// The count lets tests check how many retries happened; the unchanged status is reported
        /// again, so an Error item fails again on each restart.
        /// </summary>
        public void Restart() { Restarts++; Raise(); }

        /// <summary>
        /// Tests also call this directly to replay a status, as a repeated store event would.
        /// </summary>
        public void Raise()
        {
            if (Status.InstallState == (int)AppInstallState.Completed)
            {
                // Runs before the listeners, so the product is already marked installed when the
                // listener checks IsInstalled.
                OnCompleted?.Invoke();
            }
            _statusChanged?.Invoke(this, null);
        }
    }

    internal class FakeInstallManager : IAppInstallManager
    {
        /// <summary>
        /// By default every product may be installed.
        /// </summary>
        public Func<string, bool> IsAllowed { get; set; } = productId => true;
        /// <summary>
        /// Must be set by the test before any install starts.
        /// </summary>
        public Func<string, FakeItem> CreateItem { get; set; }
        /// <summary>
        /// Products in the order their install was requested.
        /// </summary>
        public List<string> Started { get; } = new List<string>();

        public Task<bool> GetIsAppAllowedToInstallAsync(string productId) => Task.FromResult(IsAllowed(productId));
        public void MoveToFrontOfDownloadQueue(string productId, string correlationVector) { }

        public Task<IReadOnlyList<IAppInstallItem>> StartProductInstallAsync(string productId, string flightId, string clientId, string correlationVector, IAppInstallOptions installOptions)
        {
            // Recorded before the item is created, so a product whose CreateItem throws still
            // appears as started.
            Started.Add(productId);
            // Completes synchronously with exactly one item per product.
            return Task.FromResult<IReadOnlyList<IAppInstallItem>>(new[] { CreateItem(productId) });
        }
    }
}
