using System;
using System.Linq;

namespace MelraVik.Helpers
{
    /// <summary>
    /// Reads the installer's arguments. A null args reads the process's own arguments.
    /// </summary>
    public static class CommandLineHelper
    {
        private const string _productIdParameter = "productId=";

        /// <summary>
        /// The deep link that opens the installed app: the product's page when the installer was
        /// started with a deep link naming one product, else the app's home. Set by
        /// ExtractDeepLinkContext.
        /// </summary>
        public static string GarrisonAppCommandLine { get; private set; } = HomeCommandLine;

        private static string HomeCommandLine =>
            Constants.AppLaunchProtocol + Constants.DeepLinkExtensionHomePath + Constants.DeepLinkExtensionOcidPath;

        public static string GetArgValue(string arg, string[] args = null)
        {
            args = args ?? Environment.GetCommandLineArgs();
            int index = Array.FindIndex(args, a => string.Equals(a, arg, StringComparison.OrdinalIgnoreCase));

            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }

        public static bool IsArgPresent(string arg, string[] args = null)
        {
            args = args ?? Environment.GetCommandLineArgs();

            return args.Any(a => string.Equals(a, arg, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Finds the deep link among the arguments, logs it, and sets GarrisonAppCommandLine from it.
        /// </summary>
        public static void ExtractDeepLinkContext(string[] args = null)
        {
            args = args ?? Environment.GetCommandLineArgs();
            string context = args.FirstOrDefault(a => a.StartsWith(Constants.AppLaunchProtocol, StringComparison.OrdinalIgnoreCase));
            GarrisonAppCommandLine = HomeCommandLine;

            if (context == null)
            {
                return;
            }

            string productIds = string.Empty;
            int idsIndex = context.IndexOf(_productIdParameter, StringComparison.OrdinalIgnoreCase);
            if (idsIndex >= 0)
            {
                productIds = context.Substring(idsIndex + _productIdParameter.Length).Split(Constants.DeepLinkExtensionParamConnector[0])[0];
                string[] ids = productIds.Split(Constants.DeepLinkExtensionProductIdSeparator);

                if (ids.Any(id => id.Length != Constants.DeepLinkExtensionProductIdLength))
                {
                    TelemetryManager.Instance.LogException(new ExceptionFormatter(ExceptionType.InvalidDeeplink, new ArgumentException("Invalid product ID in deep link: " + productIds)));
                }
                else if (ids.Length == 1)
                {
                    GarrisonAppCommandLine = Constants.AppLaunchProtocol + Constants.DeepLinkExtensionProductIdPath + ids[0] +
                        Constants.DeepLinkExtensionParamConnector + Constants.DeepLinkExtensionOcidPath;
                }
            }

            TelemetryManager.Instance.LogDeeplink(context, productIds);
        }
    }
}
