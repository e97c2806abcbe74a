using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelraVik.Interfaces
{
    /// <summary>
    /// The store install calls that InstallManager makes, so that a test can stand in for the store.
    /// </summary>
    public interface IAppInstallManager
    {
        Task<bool> GetIsAppAllowedToInstallAsync(string productId);
        void MoveToFrontOfDownloadQueue(string productId, string correlationVector);
        Task<IReadOnlyList<IAppInstallItem>> StartProductInstallAsync(string productId, string flightId, string clientId, string correlationVector, IAppInstallOptions installOptions);
    }
}
