using System.Linq;
using Windows.Management.Deployment;

namespace MelraVik.Helpers
{
    public static class PackageManagerHelper
    {
        /// <summary>
        /// The package volume on the drive that holds Windows.
        /// </summary>
        public static PackageVolume GetOsVolume()
        {
            return new PackageManager().FindPackageVolumes().First(volume => volume.IsSystemVolume);
        }
    }
}
