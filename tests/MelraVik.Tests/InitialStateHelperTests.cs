/*
 * Checks the order in which FindInitialState picks the first page: a valid -startpage wins, then
 * an OS version below the minimum, then the -osupdate flag, else the agreement page.
 */
using MelraVik.Helpers;
using Xunit;

namespace MelraVik.Tests
{
    public class InitialStateHelperTests
    {
        private const ulong Compatible = DeviceVersionHelper.MinVersionNumber;
        /// <summary>
        /// Packs 10 into the top 16 bits and 17763 into the third 16-bit field; the rows only rely
        /// on it being older than the minimum.
        /// </summary>
        private const ulong TooOld = (10UL << 48) | (17763UL << 16);

        [Theory]
        [InlineData(new[] { "MelraVik.exe", "-startpage", "AppInstall" }, TooOld, false, PageType.AppInstall)]
        [InlineData(new[] { "MelraVik.exe", "-startpage", "NoSuchPage" }, Compatible, true, PageType.AgreementAcceptance)]
        [InlineData(new[] { "MelraVik.exe", "-osupdate" }, TooOld, true, PageType.OSUpdateRequest)]
        [InlineData(new[] { "MelraVik.exe" }, TooOld, false, PageType.AppraiserRun)]
        [InlineData(new[] { "MelraVik.exe", "-osupdate" }, Compatible, true, PageType.OSUpdateSuccess)]
        [InlineData(new[] { "MelraVik.exe" }, Compatible, false, PageType.AgreementAcceptance)]
        public void FirstPageFollowsStartPageThenOsVersionThenOsUpdate(string[] args, ulong deviceVersion, bool isOsUpdateCompatible, PageType expected)
        {
            // A valid -startpage is used even on a too-old OS, while an unknown page name is
            // ignored and the remaining rules decide.
            Assert.Equal(expected, InitialStateHelper.FindInitialState(args, deviceVersion, isOsUpdateCompatible));
        }
    }
}
