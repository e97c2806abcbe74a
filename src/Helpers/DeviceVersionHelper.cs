/*
 * Gives the OS version as one 64-bit number, with major, minor, build and revision taking 16 bits
 * each from high to low, and checks it against a fixed minimum.
 */
using System;
using Windows.System.Profile;

namespace MelraVik.Helpers
{
    public class DeviceVersionHelper
    {
        /// <summary>
        /// Packs 10.0.18362.0, with 10 in bits 48-63 and 18362 in bits 16-31.
        /// </summary>
        public const ulong MinVersionNumber = (10UL << 48) | (0 << 32) | (18362 << 16) | (0);

        public static bool IsCompatibleDeviceVersion(ulong deviceVersion) { return deviceVersion >= MinVersionNumber; }

        public static ulong VersionNumber {
            get {
                try {
                    return GetVersionNumber();
                } catch (TypeLoadException) {
                    Version version = Environment.OSVersion.Version;
                    return ((ulong)(uint)version.Major << 48 | (ulong)(uint)version.Minor << 32
                        | (uint)version.Build << 16 | (uint)version.Revision);
                }
            }
        }

        private static ulong GetVersionNumber() {
            return ulong.Parse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion);
        }
    }
}
