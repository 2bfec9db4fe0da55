/*
 * Builds the title, detail and suggested action shown for a failed connection. A busy key wins
 * over any other kind, and its action lists the other protocols the user could use instead.
 */
namespace Dalveto.Desktop.Core;

public enum ErrorKind { Connection, Blocked, KeyBusy }

/// <summary>Карточка сбоя: что случилось и что может сделать пользователь.</summary>
public sealed record ErrorCard(ErrorKind Kind, string Title, string Detail, string Action)
{
    public static ErrorCard Create(ErrorKind kind, string? detail = null, string? protocol = null, IEnumerable<string>? available = null, bool keyBusy = false)
    {
        // The keyBusy flag forces the KeyBusy card whatever kind is passed.
        if (keyBusy || kind == ErrorKind.KeyBusy)
        {
            var label = protocol ?? "AmneziaWG 3.1";
            // Shared-key protocols are dropped, since they would be busy too, and the rest are
            // turned into display labels where a label exists. For example, available ["awg31",
            // "vless", "vless"] leaves a single vless entry.
            var others = (available ?? []).Where(p => !KeyUsage.SharedKey(p)).Distinct()
                .Select(p => DesignTokens.Protocols.TryGetValue(p, out var token) ? token.Label : p).ToList();
            return new(ErrorKind.KeyBusy, "Ключ занят другим устройством", detail ?? KeyGuard.Message(label),
                others.Count > 0 ? "Можно подключиться через " + string.Join(" или ", others) : "Отключите VPN на другом устройстве и повторите");
        }
        // Any kind other than KeyBusy or Blocked gets the generic not-connected card.
        return kind == ErrorKind.Blocked
            ? new(kind, "Интернет заблокирован защитой", detail ?? "VPN не подключён, а Kill Switch не выпускает трафик мимо DALVETO", "Переподключитесь или нажмите «Восстановить обычный интернет»")
            : new(kind, "VPN не подключён", detail ?? "Подключение не удалось", "Повторите подключение или выберите другой протокол");
    }
}
