using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Store.Preview.InstallControl;
using Windows.Foundation;
using Windows.System;
using MelraVik.Interfaces;

namespace MelraVik.Helpers {
    /// <summary>
    /// Wraps a store AppInstallItem behind IAppInstallItem and re-raises its status events with
    /// this shim as the sender.
    /// </summary>
    public class AppInstallItemShim : IAppInstallItem {
        public string ProductId { get { return _installItem.ProductId; } }

        public event TypedEventHandler<IAppInstallItem, object> StatusChanged {
            add {
                _statusChanged += value;

                // There is an underlying issue with StatusChanged where if we register too late we will
                // not receive status changed notifications for sometime. Because of this we need to fire off a 
                // status changed immediately just to ensure that we are in the proper state on creation of a new page
                var onStatus = Task.Run(() => value.Invoke(this, null));
                // A fault in that first call is only logged. Nothing awaits the task, so without
                // this the exception would go unobserved.
                onStatus.ContinueWith(t => {
                    if (t.IsFaulted) {
                        TelemetryManager.Instance.LogException(new ExceptionFormatter(t.Exception.InnerException));
                    }
                });
            }

            remove {
                _statusChanged -= value;
            }
        }
        public event TypedEventHandler<IAppInstallItem, object> Completed {
            add {
            }

            remove {
            }
        }

        public AppInstallItemShim(AppInstallItem installItem) {
            _installItem = installItem;

            // Subscribed once for the shim's lifetime; every real status change is forwarded to
            // the current _statusChanged handlers.
            _installItem.StatusChanged += OnStatusChanged;
        }

        public void Cancel() {
            try {
                _installItem?.Cancel();
            } catch (Exception e) {
                // Only this HResult is swallowed on cancel. Any other failure is logged and
                // rethrown to the caller.
                if (e.HResult != HResult.E_BOUNDS) {
                    TelemetryManager.Instance.LogException(new ExceptionFormatter(e));

                    throw;
                }
            }
        }

        public IAppInstallStatus GetCurrentStatus() {
            // A new status shim is built on each call, wrapping that moment's status.
            return new AppInstallStatusShim(_installItem.GetCurrentStatus());
        }

        private void OnStatusChanged(AppInstallItem item, object args) {
            _statusChanged?.Invoke(this, args);
        }

        public void Restart() {
            _installItem.Restart();
        }

        private event TypedEventHandler<IAppInstallItem, object> _statusChanged;
        private AppInstallItem _installItem;
    }
}
