/*
 * Wraps tasks and Windows Runtime async actions and operations with timeouts and fault logging.
 * Every WithTimeoutAsync overload first races the work against a delay in
 * WaitForTaskWithTimeoutAsync, which throws TimeoutException if the delay wins. It then awaits the
 * work itself so its result or exception reaches the caller. Faults go through HandleFailure to
 * telemetry, and only Ensure ends the process.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace MelraVik.Helpers
{
    static class TaskExtensions
    {
        /// <summary>
        /// Logs the fault as fatal or observed depending on failFast; when failFast is true it then
        /// terminates the process at once, so no finally blocks or other handlers run.
        /// </summary>
        private static void HandleFailure(Task task, bool failFast)
        {
            var exception = task.Exception.Normalize();
            TelemetryManager.Instance.LogException(new ExceptionFormatter(failFast ? ExceptionType.FatalTaskException : ExceptionType.ObservedTaskException, exception));
            if (failFast)
                Environment.FailFast(exception.Message, exception);
        }

        public static void Ensure(this Task task)
        {
            // The continuation runs only if the task faults; a successful or canceled task is left
            // alone.
            task.ContinueWith(t => HandleFailure(task, true), TaskContinuationOptions.OnlyOnFaulted);
        }

        public static void Observe(this Task task)
        {
            task.ContinueWith(t => HandleFailure(task, false), TaskContinuationOptions.OnlyOnFaulted);
        }

        private static async Task WaitForTaskWithTimeoutAsync(Task task, TimeSpan timeout, string caller)
        {
            using (var cts = new CancellationTokenSource())
            {
                // Whichever finishes first ends the wait; the delay's token lets the timer be
                // stopped early instead of staying pending for the full timeout.
                await Task.WhenAny (task, Task.Delay (timeout, cts.Token)).ConfigureAwait (false);
                if (task.IsCompleted)
                {
                    cts.Cancel();
                }
                else
                {
                    // The timed-out task keeps running; observing it means a later fault is logged
                    // instead of going unnoticed, without ending the process.
                    task.Observe ();
                    throw new TimeoutException ($"Timed out waiting for task to complete; Caller:{caller} Timeout:{timeout}");
                }
            }
        }

        public static async Task WithTimeoutAsync(this Task task, TimeSpan timeout, [CallerMemberName] string caller = null)
        {
            await WaitForTaskWithTimeoutAsync (task, timeout, caller).ConfigureAwait (false);
            // The earlier wait only proves completion; awaiting again rethrows the task's own
            // exception or cancellation.
            await task.ConfigureAwait (false);
        }

        public static async Task<T> WithTimeoutAsync<T>(this Task<T> task, TimeSpan timeout, [CallerMemberName] string caller = null)
        {
            await WaitForTaskWithTimeoutAsync (task, timeout, caller).ConfigureAwait (false);
            return await task.ConfigureAwait (false);
        }

        private static async Task WaitForAsyncInfoWithTimeoutAsync(Task task, IAsyncInfo asyncInfo, TimeSpan timeout, string caller)
        {
            try
            {
                await WaitForTaskWithTimeoutAsync(task, timeout, caller).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                try
                {
                    // Asks the Windows Runtime operation to stop; any error from Cancel is
                    // swallowed so the caller still sees the TimeoutException, rethrown with its
                    // original stack.
                    asyncInfo.Cancel();
                }
                catch { }

                throw;
            }
        }

        public static async Task WithTimeoutAsync(this IAsyncAction action, TimeSpan timeout, [CallerMemberName] string caller = null)
        {
            var task = action.AsTask();
            await WaitForAsyncInfoWithTimeoutAsync(task, action, timeout, caller).ConfigureAwait(false);
            await task.ConfigureAwait(false);
        }

        public static async Task<T> WithTimeoutAsync<T>(this IAsyncOperation<T> operation, TimeSpan timeout, [CallerMemberName] string caller = null)
        {
            var task = operation.AsTask();
            await WaitForAsyncInfoWithTimeoutAsync(task, operation, timeout, caller).ConfigureAwait(false);
            return await task.ConfigureAwait(false);
        }
    }
}
