namespace MelraVik.Helpers
{
    using System;
    using System.Linq;

    /// <summary>
    /// Exception extension methods.
    /// </summary>
    internal static class ExceptionExtensions
    {
        /// <summary>
        /// Normalize aggregate exceptions into a single exception.
        /// </summary>
        /// <param name="exception">Input exception.</param>
        /// <returns>Normalized exception.</returns>
        public static Exception Normalize(this Exception exception)
        {
            // Only aggregate exceptions are unwrapped; any other exception, including one with its
            // own inner exception, comes back unchanged.
            if (exception is AggregateException aggregateException)
            {
                // Flatten first so nested aggregates do not leave another AggregateException as
                // the chosen inner exception.
                aggregateException = aggregateException.Flatten();
                // Falls back to the original aggregate when it holds no inner exceptions, so the
                // result is never null for a non-null input.
                exception = aggregateException.InnerException ??
                            aggregateException.InnerExceptions?.FirstOrDefault() ??
                            exception;
            }

            return exception;
        }
    }
}
