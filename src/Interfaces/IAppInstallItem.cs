/*
 * Abstracts one app installation: progress and completion events, its product id, and calls to
 * cancel it, restart it or read its status.
 */
using Windows.Foundation;

namespace MelraVik.Interfaces
{
    public interface IAppInstallItem
    {
        event TypedEventHandler<IAppInstallItem, object> StatusChanged;
        event TypedEventHandler<IAppInstallItem, object> Completed;

        string ProductId { get; }

        void Cancel();
        IAppInstallStatus GetCurrentStatus();
        void Restart();
    }
}
