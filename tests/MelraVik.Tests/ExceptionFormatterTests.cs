/*
 * Checks how ExceptionFormatter classifies failures: the error type comes from the page the
 * failure happened on together with the HResult or the exception's own type, AggregateExceptions
 * are unwrapped before classifying, and whether a retry button is offered depends only on the
 * error type. The same HResult can give different types on different pages, and a code with no
 * mapping falls back to a generic type for that page.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using MelraVik.Helpers;
using Xunit;

namespace MelraVik.Tests
{
    public class ExceptionFormatterTests
    {
        [Theory]
        [InlineData(HResult.ERROR_DISK_FULL, PageType.AppInstall, ExceptionType.AppInstallDiskSpace)]
        [InlineData(HResult.ERROR_INSTALL_OUT_OF_DISK_SPACE, PageType.OSUpdate, ExceptionType.DownloadDiskSpace)]
        [InlineData(HResult.ERROR_WINHTTP_CANNOT_CONNECT, PageType.AppInstall, ExceptionType.AppInstallNetworkConnection)]
        [InlineData(HResult.DO_E_BLOCKED_BY_NO_NETWORK, PageType.OSUpdate, ExceptionType.DownloadNetworkConnection)]
        [InlineData(HResult.EPT_NT_NOT_REGISTERED, PageType.AgreementAcceptance, ExceptionType.ServicesFailure)]
        [InlineData(HResult.INSTALL_AGENT_E_ACQUISITION_WU_SCAN_EMPTY, PageType.AppInstall, ExceptionType.AppInstallIncompatible)]
        [InlineData(HResult.ERROR_ACCESS_DENIED, PageType.AppInstall, ExceptionType.AppInstallDenied)]
        [InlineData(HResult.XI_E_REGION_NOT_SUPPORTED, PageType.AppInstall, ExceptionType.AppInstallRegionNotSupported)]
        [InlineData(HResult.E_FAIL, PageType.AppInstall, ExceptionType.UnknownAppInstall)]
        [InlineData(HResult.E_FAIL, PageType.OSUpdate, ExceptionType.UnknownDownload)]
        [InlineData(HResult.E_FAIL, PageType.SplashScreen, ExceptionType.Unknown)]
        public void TypeComesFromThePageAndTheHResult(int hresult, PageType page, ExceptionType expected)
        {
            // The HResult rides on a COMException, so the formatter has to read the code from the
            // exception rather than from a separate argument.
            var formatter = new ExceptionFormatter(new COMException("failed", hresult), page);

            Assert.Equal(expected.ToString(), formatter.ExceptionTypeName);
            // The formatter reports the code it was given unchanged, whatever type it picked.
            Assert.Equal(hresult, formatter.HResult);
        }

        [Fact]
        public void TypedFailuresOutsideTheHResultTable()
        {
            // The exception type decides the category here: the wrapped COMException's code is not
            // needed for the region result.
            Assert.Equal("AppInstallRegionNotSupported", new ExceptionFormatter(new UnsupportedRegionException(new COMException("region", -2145844844)), PageType.AppInstall).ExceptionTypeName);
            // HttpRequestException carries no code from the mapping, yet on the OS update page it
            // still counts as a network failure.
            Assert.Equal("DownloadNetworkConnection", new ExceptionFormatter(new HttpRequestException("offline"), PageType.OSUpdate).ExceptionTypeName);
            // The same exception on the app install page gets only the generic app install type,
            // so the network category for it depends on the page.
            Assert.Equal("UnknownAppInstall", new ExceptionFormatter(new HttpRequestException("offline"), PageType.AppInstall).ExceptionTypeName);
        }

        [Fact]
        public void AggregateIsReportedAsItsInnerException()
        {
            var inner = new COMException("disk full", HResult.ERROR_DISK_FULL);
            // Two levels of AggregateException are peeled off, so unwrapping repeats until a
            // non-aggregate exception is reached.
            var formatter = new ExceptionFormatter(new AggregateException(new AggregateException(inner)), PageType.AppInstall);

            Assert.Equal("AppInstallDiskSpace", formatter.ExceptionTypeName);
            // The message is the innermost exception's own text, not the aggregate's generated
            // message.
            Assert.Equal("disk full", formatter.Message);
        }

        [Theory]
        [InlineData(ExceptionType.AppInstallDenied, false)]
        [InlineData(ExceptionType.AppInstallDisallowed, false)]
        [InlineData(ExceptionType.AppInstallIncompatible, false)]
        [InlineData(ExceptionType.AppInstallRegionNotSupported, false)]
        [InlineData(ExceptionType.InvalidDeeplink, false)]
        [InlineData(ExceptionType.AppInstallNetworkConnection, true)]
        public void RetryIsOfferedUnlessTryingAgainCannotHelp(ExceptionType type, bool hasRetry)
        {
            // This constructor takes the type directly with no exception, which is how error pages
            // without a failure are built.
            Assert.Equal(hasRetry, new ExceptionFormatter(type).HasRetryAction);
        }
    }
}
