/*
 * Answers, for a given product id, whether the app is installed and what its status text is.
 */
namespace MelraVik.Interfaces
{
    public interface IInstallStateHelper
    {
        bool IsInstalled(string productId);
        string GetStatus(string productId);
    }
}
