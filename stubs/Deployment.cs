// Stand-in for Windows.Management.Deployment, which comes with Microsoft.Windows.SDK.Contracts (not
// served here). The package manager is part of the host: this one knows the system volume and has
// no installed packages.
using System.Collections.Generic;
using System.Linq;

namespace Windows.Management.Deployment
{
    public sealed class PackageVolume
    {
        internal PackageVolume(bool isSystemVolume)
        {
            IsSystemVolume = isSystemVolume;
        }

        public bool IsSystemVolume { get; }
    }

    public sealed class PackageStatus
    {
        public bool VerifyIsOK()
        {
            return true;
        }
    }

    public sealed class Package
    {
        private Package()
        {
        }

        public PackageStatus Status { get; } = new PackageStatus();
    }

    public sealed class PackageManager
    {
        public IEnumerable<PackageVolume> FindPackageVolumes()
        {
            return new[] { new PackageVolume(true) };
        }

        /// <summary>
        /// An empty user security ID means the current user.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            return Enumerable.Empty<Package>();
        }
    }
}
