/*
 * Checks HResult's conversions to and from Win32 error codes, including how values outside the
 * Win32 range are handled in each direction.
 */
using MelraVik.Helpers;
using Xunit;

namespace MelraVik.Tests
{
    public class HResultTests
    {
        [Fact]
        public void Win32CodesRoundTripAndOtherHResultsBecomeInvalidParameter()
        {
            // The -enableservices exit code for a failure with this HResult.
            Assert.Equal(0x422, HResult.ToWin32ErrorCode(HResult.ERROR_SERVICE_DISABLED));
            // Success stays zero.
            Assert.Equal(0, HResult.ToWin32ErrorCode(HResult.S_OK));
            // An HResult that does not wrap a Win32 code maps to 0x57, the invalid parameter
            // error.
            Assert.Equal(0x57, HResult.ToWin32ErrorCode(HResult.HTTP_E_STATUS_NOT_FOUND));

            Assert.Equal(HResult.ERROR_ACCESS_DENIED, HResult.FromWin32ErrorCode(5));
            // Zero converts back to success rather than to a failure HResult.
            Assert.Equal(HResult.S_OK, HResult.FromWin32ErrorCode(0));
            // A value that is already a non-Win32 HResult passes through unchanged.
            Assert.Equal(HResult.HTTP_E_STATUS_NOT_FOUND, HResult.FromWin32ErrorCode(HResult.HTTP_E_STATUS_NOT_FOUND));
        }
    }
}
