/*
 * xUnit tests of CommandLineHelper that pass explicit argument arrays, so the test process's own
 * arguments never count. Each test puts a FakeTelemetry in TelemetryManager.Instance to record
 * what ExtractDeepLinkContext logs. Dispose restores the home link by extracting from an empty
 * array and clears the telemetry instance, since both are static state shared across tests.
 */
using System;
using MelraVik.Helpers;
using Xunit;

namespace MelraVik.Tests
{
    public class CommandLineHelperTests : IDisposable
    {
        private const string Product = Constants.DeepLinkExtensionProductIdPath + "9NBLGGH4R315";
        private const string Home = Constants.DeepLinkExtensionHomePath + Constants.DeepLinkExtensionOcidPath;
        private readonly FakeTelemetry _telemetry = new FakeTelemetry();

        public CommandLineHelperTests()
        {
            TelemetryManager.Instance = _telemetry;
        }

        public void Dispose()
        {
            CommandLineHelper.ExtractDeepLinkContext(new string[0]);
            TelemetryManager.Instance = null;
        }

        [Fact]
        public void ArgumentValueIsTheNextArgument()
        {
            Assert.Equal("abc.1", CommandLineHelper.GetArgValue("-cv", new[] { "MelraVik.exe", "-cv", "abc.1", "-osupdate" }));
            // A flag in last place has no following argument, so its value is null.
            Assert.Null(CommandLineHelper.GetArgValue("-cv", new[] { "MelraVik.exe", "-cv" }));
            Assert.True(CommandLineHelper.IsArgPresent("-osupdate", new[] { "MelraVik.exe", "-cv", "abc.1", "-osupdate" }));
        }

        [Theory]
        [InlineData(Product, Product + Constants.DeepLinkExtensionParamConnector + Constants.DeepLinkExtensionOcidPath)]
        [InlineData(Product + "_" + Constants.GamingAppProductId, Home)]
        [InlineData(null, Home)]
        public void DeepLinkWithOneProductOpensThatProductElseHome(string linkPath, string expectedPath)
        {
            string deepLink = linkPath == null ? null : Constants.AppLaunchProtocol + linkPath;
            CommandLineHelper.ExtractDeepLinkContext(deepLink == null ? new[] { "MelraVik.exe" } : new[] { "MelraVik.exe", deepLink });

            Assert.Equal(Constants.AppLaunchProtocol + expectedPath, CommandLineHelper.GarrisonAppCommandLine);
            // With no deep link, the expected value is false, so no event may start with
            // "Deeplink:" at all.
            Assert.Equal(deepLink != null, _telemetry.Events.Exists(e => e.StartsWith("Deeplink:" + deepLink)));
            Assert.Empty(_telemetry.Exceptions);
        }

        [Fact]
        public void ProductIdOfTheWrongLengthIsAnInvalidDeepLink()
        {
            // Six characters fail the length check. An InvalidDeeplink exception is logged, and
            // the link stays at home.
            CommandLineHelper.ExtractDeepLinkContext(new[] { "MelraVik.exe", Constants.AppLaunchProtocol + Constants.DeepLinkExtensionProductIdPath + "9NBLGG" });

            Assert.Equal(Constants.AppLaunchProtocol + Home, CommandLineHelper.GarrisonAppCommandLine);
            Assert.Equal("InvalidDeeplink", Assert.Single(_telemetry.Exceptions).ExceptionTypeName);
        }
    }
}
