/*
 * Runs the InstallManager singleton against fakes and checks retries, optional-product failures,
 * cancellation and overall progress. The constructor puts the fakes into the static Instance slots
 * and Dispose cancels any install and clears them; xUnit builds a new class instance for each
 * test, so each test starts with fresh fakes. RunAsync starts an install and waits for whichever
 * comes first among completion, the error callback and a progress value the test picks, with a
 * time limit. The run covers three products in order: GamingApp, then XboxIDP, then
 * GamingRuntimeServices.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MelraVik.Helpers;
using MelraVik.Interfaces;
using Windows.ApplicationModel.Store.Preview.InstallControl;
using Windows.Foundation;
using Xunit;

namespace MelraVik.Tests
{
    public class InstallManagerTests : IDisposable
    {
        private readonly FakeTelemetry _telemetry = new FakeTelemetry();
        private readonly FakeInstallState _installState = new FakeInstallState();
        private readonly FakeInstallManager _store = new FakeInstallManager();

        public InstallManagerTests()
        {
            TelemetryManager.Instance = _telemetry;
            InstallStateHelper.Instance = _installState;
            // An already completed task, so the manager gets the fake store without waiting.
            InstallManager.Instance.ManagerTask = Task.FromResult<IAppInstallManager>(_store);
        }

        public void Dispose()
        {
            // Stops an install a test left running before its fakes are removed.
            InstallManager.Instance.CancelInstall();
            TelemetryManager.Instance = null;
            InstallStateHelper.Instance = null;
            InstallManager.Instance.ManagerTask = null;
        }

        /// <summary>
        /// Runs InstallProducts as AppInstallPage does. The result is "finished", what the exception
        /// callback got ("null" for null), or what onProgress returned first that is not null.
        /// </summary>
        private static async Task<object> RunAsync(Func<InstallManager.InstallProgressChangedArgs, object> onProgress = null)
        {
            var manager = InstallManager.Instance;
            // Every outcome goes through TrySetResult, so only the first one counts and later ones
            // are ignored.
            var result = new TaskCompletionSource<object>();
            TypedEventHandler<InstallManager, object> finished = (sender, args) => result.TrySetResult("finished");
            TypedEventHandler<InstallManager, InstallManager.InstallProgressChangedArgs> progress = (sender, args) =>
            {
                object value = onProgress?.Invoke(args);
                if (value != null)
                {
                    result.TrySetResult(value);
                }
            };

            manager.InstallFinished += finished;
            manager.InstallProgressChanged += progress;
            try
            {
                // Each completion path resolves the same task, so RunAsync returns as soon as any
                // of them fires.
                manager.InstallProducts(e => result.TrySetResult(e ?? (object)"null"));
                // The test fails after 20 seconds instead of hanging when nothing resolves the
                // task.
                Assert.Same(result.Task, await Task.WhenAny(result.Task, Task.Delay(TimeSpan.FromSeconds(20))));
                return result.Task.Result;
            }
            finally
            {
                // The manager is a shared singleton, so the handlers must be removed or they would
                // run in later tests.
                manager.InstallFinished -= finished;
                manager.InstallProgressChanged -= progress;
            }
        }

        private FakeItem CompletingItem(string productId)
        {
            // Completed at 100 percent, so this item finishes as soon as the manager subscribes.
            var status = new FakeStatus { InstallState = (int)AppInstallState.Completed, PercentComplete = 100 };
            return new FakeItem(productId, status) { OnCompleted = () => { lock (_installState.Installed) _installState.Installed.Add(productId); } };
        }

        [Fact]
        public async Task WholeRunThroughTheStoreStandInEndsInInstallFinished()
        {
            // With both slots cleared the manager falls back to its own default helpers and store
            // manager.
            InstallStateHelper.Instance = null;
            InstallManager.Instance.ManagerTask = null;

            Assert.Equal("finished", await RunAsync());
            // The stand-in's package manager never reports a package, so each product is tried
            // once more and then logged as not installed.
            Assert.Equal(3, _telemetry.Events.FindAll(e => e.StartsWith("NotInstalledAfterComplete")).Count);
        }

        [Fact]
        public async Task RequiredProductThatIsNotAllowedCallsBackWithNull()
        {
            // Nothing is allowed, so the first, required product is refused before any install is
            // started.
            _store.IsAllowed = productId => false;

            Assert.Equal("null", await RunAsync());
            Assert.Empty(_store.Started);
        }

        [Fact]
        public async Task OptionalProductFailureMovesOnToTheNext()
        {
            // Only XboxIDP fails to start; the throw occurs after FakeInstallManager has recorded
            // the product as started.
            _store.CreateItem = productId => productId == Constants.XboxIDPProductId ? throw new COMException("not started", HResult.E_FAIL) : CompletingItem(productId);

            Assert.Equal("finished", await RunAsync());
            Assert.Equal(new[] { Constants.GamingAppProductId, Constants.XboxIDPProductId, Constants.GamingRuntimeServicesProductId }, _store.Started);
            // The failure is logged with a retry count of 0 and the install goes on with the next
            // product.
            Assert.Contains("NotStarted:" + Constants.XboxIDPProductId + ":0", _telemetry.Events);
        }

        [Fact]
        public async Task RetryableErrorRestartsThreeTimesThenFails()
        {
            // The test treats this code as retryable; the same exception instance is expected back
            // in the error callback.
            var error = new COMException("retryable", -1542840812);
            FakeItem item = null;
            // Keeps the last item created, whose restarts are counted below.
            _store.CreateItem = productId => item = new FakeItem(productId, new FakeStatus { InstallState = (int)AppInstallState.Error, ErrorCode = error });

            Assert.Same(error, await RunAsync());
            Assert.Equal(3, item.Restarts);
            // The failure event reports 4 while Restarts is 3.
            Assert.Contains("Failed:" + Constants.GamingAppProductId + ":4", _telemetry.Events);
        }

        [Fact]
        public async Task CancelledInstallStaysCancelledWhenItsStatusIsSeenAgain()
        {
            FakeItem item = null;
            _store.CreateItem = productId => item = new FakeItem(productId, new FakeStatus { InstallState = (int)AppInstallState.Downloading });
            // Returns at the first progress report, leaving the install in the middle of
            // downloading.
            Assert.Equal("progress", await RunAsync(a => "progress"));

            InstallManager.Instance.CancelInstall();
            item.Status.InstallState = (int)AppInstallState.Canceled;
            item.Raise();
            // The watchdog's tick or a repeated event reports the same cancel again.
            item.Raise();

            // Neither report of the cancel status produces a "Canceled:" install event after
            // CancelInstall.
            Assert.DoesNotContain(_telemetry.Events, e => e.StartsWith("Canceled:"));
        }

        [Fact]
        public async Task ProgressCountsFinishedProductsAndTheCurrentOne()
        {
            // The first product completes at once and the second stays at 50 percent, so progress
            // is measured while the second is current.
            _store.CreateItem = productId => productId == Constants.GamingAppProductId
                ? CompletingItem(productId)
                : new FakeItem(productId, new FakeStatus { InstallState = (int)AppInstallState.Downloading, PercentComplete = 50 });

            var args = (InstallManager.InstallProgressChangedArgs)await RunAsync(a => a);

            // Zero-based: the second of the three products.
            Assert.Equal(1, args.CurrentIndex);
            Assert.Equal(3, args.TotalItems);
            // The current item's own percentage, not scaled by its share.
            Assert.Equal(50, args.CurrentItemProgress);
            // 50 / 3 for the current item, plus a whole share (100 / 3, in whole numbers) for the one before.
            Assert.Equal(49.67, InstallManager.Instance.Progress, 2);
        }
    }
}
