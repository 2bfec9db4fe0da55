/*
 * Runs a connectivity probe on a background task and lets the caller collect its outcome by
 * polling, without blocking. Each completed result is returned by exactly one Poll call, which
 * then schedules the next probe, so at most one probe runs at a time. Dispose cancels the token
 * that every probe receives.
 */
namespace Dalveto.Desktop.Core;

public sealed class BackgroundInternetCheck(
    Func<CancellationToken, Task<(bool Success, string Reason, long Latency)>> request)
    : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    private Task<(bool Success, string Reason, long Latency)>? pending;
    private DateTimeOffset next;
    private bool disposed;

    public bool Pending => pending is { IsCompleted: false };

    public (bool Success, string Reason, long Latency)? Poll()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        (bool Success, string Reason, long Latency)? result = null;
        if (pending is { IsCompleted: true })
        {
            result = pending.GetAwaiter().GetResult(); pending = null;
            // The next probe waits 20 seconds after a success and 2 seconds after a failure.
            next = DateTimeOffset.UtcNow.AddSeconds(result.Value.Success ? 20 : 2);
        }
        // Because next starts at its default minimum, the first Poll starts a probe at once.
        if (pending is null && DateTimeOffset.UtcNow >= next)
        {
            var token = stop.Token;
            pending = Task.Run(async () =>
            {
                // Faults become failure tuples here, so GetResult above reads a value rather than
                // rethrowing.
                try { return await request(token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return (false, "cancelled", 0L); }
                catch { return (false, "probe-error", 0L); }
            });
        }
        return result;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        stop.Cancel();
        stop.Dispose();
    }
}
