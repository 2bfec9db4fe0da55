using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalveto.Desktop.Core;

// Периодическая проверка доступа к профилю, пока туннель поднят: Poll раз в период
// запрашивает профили в фоне. Истечение подписки или отзыв профиля отключают туннель,
// сетевые ошибки пропускаются до следующей попытки.
public sealed class BackgroundProfileCheck : IDisposable
{
    private readonly Func<CancellationToken, Task<ProfileBundle>> request;
    private readonly string profileId;
    private readonly string protocol;
    private readonly CancellationTokenSource stop = new();
    private readonly TimeSpan period;
    private Task<ProfileBundle>? pending;
    private DateTimeOffset next;
    private DateTimeOffset expiry;
    private bool disposed;

    public BackgroundProfileCheck(Func<CancellationToken, Task<ProfileBundle>> request,
                                  string profileId, DateTimeOffset expires,
                                  TimeSpan? interval = null, string protocol = "")
    {
        this.request = request;
        this.profileId = profileId;
        this.protocol = protocol;
        period = interval ?? TimeSpan.FromSeconds(60);
        next = DateTimeOffset.UtcNow + period;
        expiry = expires;
    }

    public void Poll()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (DateTimeOffset.UtcNow >= expiry)
            throw new ApiException("Подписка закончилась. Туннель отключён", true);
        if (pending is { IsCompleted: true } done)
        {
            pending = null;
            next = DateTimeOffset.UtcNow + period;
            try
            {
                var bundle = done.GetAwaiter().GetResult();
                var mine = bundle.Profiles.SingleOrDefault(p => p.Id == profileId);
                // Профиль, которого нет в списке, но который числится среди незавершённых
                // (для VLESS/Hysteria2 — также по протоколу), не считается отозванным:
                // решение откладывается до следующего опроса.
                if (mine == null &&
                    (bundle.IncompleteProfiles?.Contains(profileId) == true ||
                     (protocol is "vless" or "hysteria2" &&
                      bundle.IncompleteProfiles?.Contains(protocol) == true)))
                    return;
                if (mine == null || mine.ExpiresAt <= DateTimeOffset.UtcNow)
                    throw new ApiException("Доступ к профилю отозван. Туннель отключён", true);
                expiry = mine.ExpiresAt;
            }
            catch (ApiException ex) when (!ex.Unauthorized)
            {
                // Нет сети или сервер недоступен — живём до следующей попытки
            }
        }
        if (pending == null && DateTimeOffset.UtcNow >= next)
        {
            var token = stop.Token;
            pending = Task.Run(() => request(token));
            // Исключение наблюдается здесь, чтобы не всплыть как ненаблюдаемое;
            // результат разбирает следующий Poll
            _ = pending.ContinueWith(t => _ = t.Exception,
                TaskContinuationOptions.OnlyOnFaulted |
                TaskContinuationOptions.ExecuteSynchronously);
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
