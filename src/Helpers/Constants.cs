using System;

namespace MelraVik.Helpers
{
    /// <summary>
    /// Central location for constants used throughout this project
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Protocol which Windows should intercept in order to launch this app
        /// </summary>
        public const string AppLaunchProtocol = "msxbox://";

        /// <summary>
        /// Argument indicating that the correlation vector to associate with this run follows
        /// </summary>
        public const string CVCommandLineArgIndicator = "-cv";

        /// <summary>
        /// Argument indicating the page on which to start the UI experience
        /// </summary>
        public const string StartPageCommandLineArgIndicator = "-startpage";

        /// <summary>
        /// Argument indicating that the services should be enabled
        /// </summary>
        public const string EnableServicesCommandLineArgIndicator = "-enableservices";

        /// <summary>
        /// Argument indicating that the Windows OS update flow should be entered
        /// </summary>
        public const string OsUpdateCommandLineArgIndicator = "-osupdate";

        /// <summary>
        /// Resource entry for DeepLinkExtension.resw
        /// </summary>
        public const string DeepLinkExtensionResourceKey = "DeepLinkExtension";

        /// <summary>
        /// Separator character used to separate product IDs when passing multiple
        /// products installation.
        /// </summary>
        public const char DeepLinkExtensionProductIdSeparator = '_';

        /// <summary>
        /// Parameter connector character used when launching UI
        /// </summary>
        public const string DeepLinkExtensionParamConnector = "&";

        /// <summary>
        /// First run flag when launching UI
        /// </summary>
        public const string DeepLinkExtensionFirstRun = "&firstRun";

        /// <summary>
        /// The time to wait for an install to be started
        /// </summary>
        public static readonly TimeSpan DeepLinkExtensionInstallTimeout = TimeSpan.FromSeconds(270);

        /// <summary>
        /// The amount of time to wait to retry cancel install
        /// </summary>
        public static readonly TimeSpan DeepLinkExtensionCancelDelayInMs = TimeSpan.FromMilliseconds(2500);

        /// <summary>
        /// Number of times to check if install was cancelled
        /// </summary>
        public const uint DeepLinkExtensionCancelRetryCount = 240;

        /// <summary>
        /// Number of times to retry if given null install items
        /// </summary>
        public const uint DeepLinkExtensionMaxInstallRetryCount = 3;

        /// <summary>
        /// Expected product ID length of single app to install
        /// </summary>
        public const int DeepLinkExtensionProductIdLength = 12;

        /// <summary>
        /// Appends to the end of path to open a specific game's modern store page
        /// </summary>
        public const string DeepLinkExtensionProductIdPath = "game/?productId=";

        /// <summary>
        /// Appends to the end of path to open modern store page
        /// </summary>
        public const string DeepLinkExtensionHomePath = "home/?";

        /// <summary>
        /// Ocid string used to open store page landing home
        /// </summary>
        public const string DeepLinkExtensionOcidPath = "ocid=cmmn5wq7m2w";

        /// <summary>
        /// The package family name, product ID, and top-level name of the Gaming App
        /// </summary>
        public const string GamingAppPackageFamilyName = "Microsoft.GamingApp_8wekyb3d8bbwe";

        /// <summary>
        /// Like the other product IDs here, this is 12 characters, matching
        /// DeepLinkExtensionProductIdLength. Lookups compare product IDs without regard to case.
        /// </summary>
        public const string GamingAppProductId = "9MV0B5HZVK9Z";

        /// <summary>
        /// The package family name and product ID of the Gaming Runtime Services
        /// </summary>
        public const string GamingRuntimeServicesPackageFamilyName = "Microsoft.GamingServices_8wekyb3d8bbwe";

        /// <summary>
        /// Shares the summary above with the package family name. The ID also fits the 12-character
        /// single-product length.
        /// </summary>
        public const string GamingRuntimeServicesProductId = "9MWPM2CQNLHN";

        /// <summary>
        /// The package family name and product ID of the Xbox Identity Provider
        /// </summary>
        public const string XboxIDPProductId = "9WZDNCRD1HKW";

        /// <summary>
        /// Package family names contain '_' themselves. Only product IDs are split on
        /// DeepLinkExtensionProductIdSeparator, and none of the product IDs here contain '_', so
        /// each one splits out intact.
        /// </summary>
        public const string XboxIDPPackageFamilyName = "Microsoft.XboxIdentityProvider_8wekyb3d8bbwe";

        /// <summary>
        /// Name of this installer
        /// </summary>
        public const string InstallerName = "GarrisonAppInstaller";

        /// <summary>
        /// The downloader URL to use if the OS version is too low
        /// </summary>
        public static readonly Uri OSUpdaterUri = new Uri("https://go.microsoft.com/fwlink/?linkid=2093125");

        /// <summary>
        /// URL for learn more link in the Error Page
        /// </summary>
        public const string OSIncompatibleLearnMoreLink = "https://aka.ms/WindowsReleaseHealth";
    }
}
