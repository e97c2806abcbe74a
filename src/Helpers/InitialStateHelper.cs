using System;

namespace MelraVik.Helpers
{
    public static class InitialStateHelper
    {
        /// <summary>
        /// Picks the first page after the splash screen: the page that -startpage names, else the
        /// OS update request (or the compatibility check, when the update is blocked) on an OS that
        /// is too old, else the agreement, in its "OS updated" form after -osupdate.
        /// </summary>
        public static PageType FindInitialState(string[] args, ulong deviceVersion, bool isOsUpdateCompatible)
        {
            string startPage = CommandLineHelper.GetArgValue(Constants.StartPageCommandLineArgIndicator, args);
            if (startPage != null && Enum.IsDefined(typeof(PageType), startPage))
            {
                return (PageType)Enum.Parse(typeof(PageType), startPage);
            }

            if (!DeviceVersionHelper.IsCompatibleDeviceVersion(deviceVersion))
            {
                return isOsUpdateCompatible ? PageType.OSUpdateRequest : PageType.AppraiserRun;
            }

            if (CommandLineHelper.IsArgPresent(Constants.OsUpdateCommandLineArgIndicator, args))
            {
                return PageType.OSUpdateSuccess;
            }

            return PageType.AgreementAcceptance;
        }
    }
}
