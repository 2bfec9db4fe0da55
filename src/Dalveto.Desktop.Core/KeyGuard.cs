namespace Dalveto.Desktop.Core;

/// <summary>Как приложение спрашивает сервер о ключе: простой ключа в секундах и профиль.</summary>
public sealed record KeyUsage(long? IdleSeconds = null, string? Profile = null)
{
    public static readonly KeyUsage Default = new();

    /// <summary>Ключ протокола общий для всех устройств аккаунта (AmneziaWG 3.1).</summary>
    public static bool SharedKey(string protocol) => protocol == "awg31";
}

/// <summary>Не занят ли общий ключ другим устройством аккаунта.</summary>
public static class KeyGuard
{
    public static async Task<bool> Busy(DalvetoApi api, string protocol, KeyUsage usage, CancellationToken ct)
    {
        if (!KeyUsage.SharedKey(protocol)) return false;
        // Сервер не может ответить о ключе — занятость неизвестна: подключение не останавливается, ключ проверит сам сервер.
        try { return await api.CheckTunnel(protocol, usage.IdleSeconds, ct, usage.Profile) is { Checked: true, Busy: true }; }
        catch (ApiException error) when (!error.Unauthorized) { return false; }
    }

    public static string Message(string protocolLabel) =>
        $"Ключ {protocolLabel} сейчас используется на другом устройстве вашего аккаунта. Отключите VPN там или выберите другой протокол";
}
