using System;
using MelraVik.Helpers;
using Xunit;

namespace MelraVik.Tests
{
    public class CommandLineHelperTests : IDisposable
    {
        private const string Home = "msxbox://home/?ocid=cmmn5wq7m2w";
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
            Assert.Null(CommandLineHelper.GetArgValue("-cv", new[] { "MelraVik.exe", "-cv" }));
            Assert.True(CommandLineHelper.IsArgPresent("-osupdate", new[] { "MelraVik.exe", "-cv", "abc.1", "-osupdate" }));
        }

        [Theory]
        [InlineData("msxbox://game/?productId=9NBLGGH4R315", "msxbox://game/?productId=9NBLGGH4R315&ocid=cmmn5wq7m2w")]
        [InlineData("msxbox://game/?productId=9NBLGGH4R315_9MV0B5HZVK9Z", Home)]
        [InlineData(null, Home)]
        public void DeepLinkWithOneProductOpensThatProductElseHome(string deepLink, string expected)
        {
            CommandLineHelper.ExtractDeepLinkContext(deepLink == null ? new[] { "MelraVik.exe" } : new[] { "MelraVik.exe", deepLink });

            Assert.Equal(expected, CommandLineHelper.GarrisonAppCommandLine);
            Assert.Equal(deepLink != null, _telemetry.Events.Exists(e => e.StartsWith("Deeplink:" + deepLink)));
            Assert.Empty(_telemetry.Exceptions);
        }

        [Fact]
        public void ProductIdOfTheWrongLengthIsAnInvalidDeepLink()
        {
            CommandLineHelper.ExtractDeepLinkContext(new[] { "MelraVik.exe", "msxbox://game/?productId=9NBLGG" });

            Assert.Equal(Home, CommandLineHelper.GarrisonAppCommandLine);
            Assert.Equal("InvalidDeeplink", Assert.Single(_telemetry.Exceptions).ExceptionTypeName);
        }
    }
}
