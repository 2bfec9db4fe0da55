namespace Dalveto.Desktop.Core;

/// <summary>Thin-client session monitor: silent refresh, immediate removal, governed server-side expiry.</summary>
public sealed class BackgroundProfileCheck(
    Func<CancellationToken, Task<ProfileBundle>> request,
    string profileId,
    DateTimeOffset expires,
    TimeSpan? interval = null,
    string protocol = "") : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    private Task<ProfileBundle>? pending;
    private readonly TimeSpan period = interval ?? TimeSpan.FromSeconds(60);
    private DateTimeOffset next = DateTimeOffset.UtcNow + (interval ?? TimeSpan.FromSeconds(60));
    private DateTimeOffset expiry = expires;
    private bool disposed;

    public void Poll()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (DateTimeOffset.UtcNow >= expiry)
            throw new ApiException("Подписка закончилась. Туннель отключён", true);
        if (pending is { IsCompleted: true })
        {
            var task = pending; pending = null; next = DateTimeOffset.UtcNow + period;
            try
            {
                var bundle = task.GetAwaiter().GetResult();
                var current = bundle.Profiles.SingleOrDefault(p => p.Id == profileId);
                if (current is null && ((bundle.IncompleteProfiles?.Contains(profileId) ?? false)
                    || protocol is "vless" or "hysteria2" && (bundle.IncompleteProfiles?.Contains(protocol) ?? false)))
                {
                    return;
                }
                if (current is null || current.ExpiresAt <= DateTimeOffset.UtcNow)
                    throw new ApiException("Доступ к профилю отозван. Туннель отключён", true);
                expiry = current.ExpiresAt;
            }
            catch (ApiException ex) when (!ex.Unauthorized) { }
        }
        if (pending is null && DateTimeOffset.UtcNow >= next)
        {
            var token = stop.Token;
            pending = Task.Run(() => request(token));
            pending.ContinueWith(static task => _ = task.Exception,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        stop.Cancel();
        stop.Dispose();
    }
}
