/*
 * A lazily created singleton maps three known product IDs to their package family names. It looks
 * each family up among the current user's packages, and a product counts as installed when at
 * least one package is found. The internal setter lets code in the assembly put another
 * IInstallStateHelper in its place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Management.Deployment;
using MelraVik.Interfaces;

namespace MelraVik.Helpers
{
    /// <summary>
    /// Asks the package manager whether the current user has a product's package.
    /// </summary>
    public class InstallStateHelper : IInstallStateHelper
    {
        private static IInstallStateHelper _instance;
        public static IInstallStateHelper Instance
        {
            get
            {
                // Created on first read, unless a replacement was set before then.
                _instance = _instance ?? new InstallStateHelper();
                return _instance;
            }
            internal set { _instance = value; }
        }

        /// <summary>
        /// Lookups ignore case. A product ID missing from this map makes the indexer in FindPackage
        /// throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> _packageFamilyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { Constants.GamingAppProductId, Constants.GamingAppPackageFamilyName },
            { Constants.GamingRuntimeServicesProductId, Constants.GamingRuntimeServicesPackageFamilyName },
            { Constants.XboxIDPProductId, Constants.XboxIDPPackageFamilyName }
        };

        /// <summary>
        /// Protected, so instances come only from Instance or from subclasses.
        /// </summary>
        protected InstallStateHelper() { }

        public bool IsInstalled(string productId)
        {
            return FindPackage(productId) != null;
        }

        public string GetStatus(string productId)
        {
            Package package = FindPackage(productId);

            if (package == null)
            {
                return "NotInstalled";
            }

            // Only the first package found is checked, and its status check decides between OK and
            // NotOK.
            return package.Status.VerifyIsOK() ? "OK" : "NotOK";
        }

        private static Package FindPackage(string productId)
        {
            // An empty user security ID asks for the current user's packages.
            return new PackageManager().FindPackagesForUser(string.Empty, _packageFamilyNames[productId]).FirstOrDefault();
        }
    }
}
