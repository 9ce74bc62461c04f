namespace PellaRen.Protocol;

/// <summary>
/// Fixed-delay retry. No exponential backoff, strictly sequential
/// (one attempt at a time, never overlapping).
///
///   - same delay before EVERY retry
///   - at most MaxAttempts TOTAL attempts, first attempt included
///   - every non-final retryable failure is followed by a delay first
///   - the final attempt's own failure is never followed by a delay before the caller sees the error
/// </summary>
public sealed class RetryPolicy
{
    private readonly Action<int> _delay;
    private readonly Func<int, CancellationToken, Task> _asyncDelay;

    public int MaxAttempts { get; }
    public int DelayMs { get; }

    /// <param name="maxAttempts">>= 1. Defaults to 3.</param>
    /// <param name="delayMs">>= 0.</param>
    /// <param name="delay">Sync delay hook. Defaults to <see cref="Thread.Sleep(int)"/>. Tests inject this to avoid real sleeps.</param>
    /// <param name="asyncDelay">Async delay hook. Defaults to <see cref="Task.Delay(int, CancellationToken)"/>.</param>
    public RetryPolicy(
        int maxAttempts = 3,
        int delayMs = 500,
        Action<int>? delay = null,
        Func<int, CancellationToken, Task>? asyncDelay = null)
    {
        // At least one attempt guarantees lastError is set whenever the loop falls through.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxAttempts, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(delayMs);

        MaxAttempts = maxAttempts;
        DelayMs = delayMs;
        // The Thread.Sleep method group matches Action<int> directly.
        _delay = delay ?? Thread.Sleep;
        _asyncDelay = asyncDelay ?? ((ms, ct) => Task.Delay(ms, ct));
    }

    /// <summary>
    /// The 3x500ms policy applied to the file-list request.
    /// </summary>
    public static RetryPolicy FileListDefault { get; } = new();

    /// <summary>
    /// Runs <paramref name="attempt"/> (1-based) until it returns, or <see cref="MaxAttempts"/>
    /// attempts have been made.
    ///
    /// Without <paramref name="isRetryable"/> every exception is retried; a supplied predicate
    /// decides which exceptions are retried, and any other exception propagates immediately.
    /// The delay goes BEFORE the next attempt. Once every attempt has failed a
    /// <see cref="RetryExhaustedException"/> wrapping the last error is thrown.
    /// </summary>
    public T Execute<T>(Func<int, T> attempt, Predicate<Exception>? isRetryable = null)
    {
        ArgumentNullException.ThrowIfNull(attempt);

        Exception? lastError = null;
        for (var attemptNumber = 1; attemptNumber <= MaxAttempts; attemptNumber++)
        {
            // An exception is caught only when isRetryable returns true or is null. If the
            // predicate itself throws, the filter counts as false and the original exception
            // propagates.
            try
            {
                return attempt(attemptNumber);
            }
            catch (Exception ex) when (isRetryable?.Invoke(ex) ?? true)
            {
                lastError = ex;
                // No delay follows the last attempt. With 3 attempts at 500 ms, a total failure
                // waits at most 2 × 500 = 1000 ms.
                if (attemptNumber < MaxAttempts)
                {
                    // An exception from the delay hook propagates as is and is not wrapped in
                    // RetryExhaustedException.
                    _delay(DelayMs);
                }
            }
        }

        // The null-forgiving operator holds because reaching here means every attempt was caught.
        throw new RetryExhaustedException(MaxAttempts, lastError!);
    }

    /// <summary>
    /// Async counterpart to <see cref="Execute{T}"/>. Lets tests use a zero-delay hook (or cancel
    /// mid-retry) without blocking a thread the way the sync version does.
    /// </summary>
    public async Task<T> ExecuteAsync<T>(
        Func<int, CancellationToken, Task<T>> attempt,
        Predicate<Exception>? isRetryable = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attempt);

        Exception? lastError = null;
        for (var attemptNumber = 1; attemptNumber <= MaxAttempts; attemptNumber++)
        {
            try
            {
                // Without a predicate, an OperationCanceledException from attempt is retried like
                // any other error.
                return await attempt(attemptNumber, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (isRetryable?.Invoke(ex) ?? true)
            {
                lastError = ex;
                if (attemptNumber < MaxAttempts)
                {
                    // A cancelled delay throws from inside the catch block and escapes unwrapped,
                    // ending the retries.
                    await _asyncDelay(DelayMs, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        throw new RetryExhaustedException(MaxAttempts, lastError!);
    }
}

/// <summary>Thrown by <see cref="RetryPolicy.Execute{T}"/> once every attempt has failed.</summary>
public sealed class RetryExhaustedException : Exception
{
    /// <summary>The attempt number that was tried last (== the configured total attempt count).</summary>
    public int Attempts { get; }

    /// <summary>
    /// Callers pass MaxAttempts, so this equals the configured total.
    /// </summary>
    public RetryExhaustedException(int attempts, Exception inner)
        : base($"All {attempts} attempt(s) failed.", inner) =>
        Attempts = attempts;
}
