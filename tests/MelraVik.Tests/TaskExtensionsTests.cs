/*
 * Checks that WithTimeoutAsync throws TimeoutException once the limit passes and also cancels the
 * underlying Windows Runtime operation.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Helpers;
using Xunit;

namespace MelraVik.Tests
{
    public class TaskExtensionsTests
    {
        [Fact]
        public async Task TimeoutCancelsTheOperation()
        {
            // The operation never finishes on its own; it ends only when its token is cancelled.
            var operation = AsyncInfo.Run(async cancellationToken =>
            {
                await Task.Delay(Timeout.Infinite, cancellationToken);
                return 0;
            });

            await Assert.ThrowsAsync<TimeoutException>(() => operation.WithTimeoutAsync(TimeSpan.FromMilliseconds(50)));
            // After the timeout the operation itself has been cancelled, so awaiting it throws.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => operation.AsTask());
        }
    }
}
