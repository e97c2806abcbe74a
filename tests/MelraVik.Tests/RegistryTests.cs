/*
 * Checks the registry work of RegKeyManager and TextScaling against real keys: writing and
 * removing the startup entry, reading OS update compatibility and reporting it through telemetry,
 * and scaling font sizes by the accessibility setting. Dispose deletes the compatibility and
 * accessibility keys and clears the telemetry slot.
 */
using System;
using MelraVik.Helpers;
using Microsoft.Win32;
using Xunit;

namespace MelraVik.Tests
{
    /// <summary>
    /// Mono emulates the registry; each test removes what it wrote.
    /// </summary>
    public class RegistryTests : IDisposable
    {
        /// <summary>
        /// Under CurrentUser.
        /// </summary>
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Under LocalMachine.
        /// </summary>
        private const string CompatibilityKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\TargetVersionUpgradeExperienceIndicators\19H1";
        private const string AccessibilityKey = @"Software\Microsoft\Accessibility";
        /// <summary>
        /// The correlation vector is expected to appear after -cv in the startup command.
        /// </summary>
        private readonly FakeTelemetry _telemetry = new FakeTelemetry { CorrelationVector = "abc.1" };

        public RegistryTests()
        {
            TelemetryManager.Instance = _telemetry;
        }

        public void Dispose()
        {
            // Passing false means no exception when the test never created the key.
            Registry.LocalMachine.DeleteSubKeyTree(CompatibilityKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(AccessibilityKey, false);
            TelemetryManager.Instance = null;
        }

        [Fact]
        public void StartupEntryCarriesTheAskedArgumentsAndIsRemovedAtTheNextLaunch()
        {
            // Makes sure the Run key exists before the entry is written.
            Registry.CurrentUser.CreateSubKey(RunKey).Dispose();

            // AppInstall and true become "-startpage AppInstall -osupdate" in the command.
            RegKeyManager.AddStartupRegKey(PageType.AppInstall, true);
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // The path is quoted, so a folder name with a space cannot start another program.
                Assert.Equal("\"" + typeof(RegKeyManager).Assembly.Location + "\" -cv abc.1 -startpage AppInstall -osupdate", (string)key.GetValue("GarrisonAppInstaller"));
            }

            // The error callback rethrows, so any failure while removing the entry fails the test.
            RegKeyManager.RemoveStartupRegKey(e => throw e);
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                Assert.Null(key.GetValue("GarrisonAppInstaller"));
            }
        }

        [Fact]
        public void OsUpdateIsBlockedOnlyByAZeroStatus()
        {
            // With no compatibility key present, the update counts as compatible.
            Assert.True(RegKeyManager.IsOSUpdateCompatible());

            using (var key = Registry.LocalMachine.CreateSubKey(CompatibilityKey))
            {
                // GStatus is stored as the string "0"; RedReason is stored as a number and appears
                // in the JSON as the string "2".
                key.SetValue("GStatus", "0");
                key.SetValue("RedReason", 2);
            }

            Assert.False(RegKeyManager.IsOSUpdateCompatible());
            // The blocked state is reported with every value under the key, as JSON.
            string report = Assert.Single(_telemetry.Events, e => e.StartsWith("OsIncompatible:"));
            Assert.Contains("19H1_GStatus\":\"0\"", report, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("19H1_RedReason\":\"2\"", report, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void FontSizeFollowsTheTextScaleSetting()
        {
            // Without a TextScaleFactor value the size is unchanged.
            Assert.Equal(12, TextScaling.GetScaledFontSize(12));

            using (var key = Registry.CurrentUser.CreateSubKey(AccessibilityKey))
            {
                key.SetValue("TextScaleFactor", 150);
            }

            // Worked: 12 * 150 / 100 = 18.
            Assert.Equal(18, TextScaling.GetScaledFontSize(12));
        }
    }
}
