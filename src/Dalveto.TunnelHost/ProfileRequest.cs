using Dalveto.Desktop.Core;

namespace Dalveto.TunnelHost;

/// <summary>Один запрос профилей брокера в пределах бюджета времени.</summary>
internal static class ProfileRequest
{
    public static async Task<ProfileBundle> Run(Func<CancellationToken, Task<ProfileBundle>> request, TimeSpan budget, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(budget);
        try { return await request(limit.Token).WaitAsync(limit.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ApiException($"DALVETO не ответил за {budget.TotalSeconds:0} с: сервер недоступен", false, true);
        }
    }
}

/// <summary>Когда брокер подключает по сохранённым профилям.</summary>
internal static class ProfileCache
{
    // Только «сервер недоступен»: отказ или отзыв входа и испорченный ответ кэшем не обходятся.
    public static bool UseCacheFor(Exception error) => error is TimeoutException or ApiException { Transient: true, Unauthorized: false };
}
