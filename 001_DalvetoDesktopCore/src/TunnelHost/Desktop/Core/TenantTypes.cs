using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalveto.Desktop.Core
{
    /// <summary>Трафик арендатора за месяц — по тому же правилу, что квота узла.</summary>
    public sealed record TenantTraffic(
        [property: JsonPropertyName("month_bytes")] long MonthBytes,
        [property: JsonPropertyName("limit_bytes")] long LimitBytes)
    {
        public string Text => LimitBytes <= 0
            ? "Трафик за месяц: " + TenantFormat.Bytes(MonthBytes)
            : $"Трафик за месяц: {TenantFormat.Bytes(MonthBytes)} из {TenantFormat.Bytes(LimitBytes)} " +
              $"({Math.Min(999, MonthBytes * 100 / LimitBytes)} %)";
    }

    /// <summary>Профиль арендатора: ключ клиента (обычный или для Amnezia).</summary>
    public sealed record TenantKey(
        [property: JsonPropertyName("id")] int Id,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("address")] string Address,
        [property: JsonPropertyName("latest_handshake")] long? LatestHandshake,
        [property: JsonPropertyName("rx_bytes")] long RxBytes,
        [property: JsonPropertyName("tx_bytes")] long TxBytes,
        [property: JsonPropertyName("kind")] string? Kind = null,
        [property: JsonPropertyName("status")] string? KeyStatus = null,
        [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt = null)
    {
        public string Title => string.IsNullOrWhiteSpace(Label) ? "Без подписи" : Label.Trim();
        public bool Paused => KeyStatus == "paused";
        public bool ForAmnezia => Kind == "amnezia";

        /// <summary>Когда видели клиента и сколько он прокачал.</summary>
        public string Status(DateTimeOffset now)
        {
            var seen = "ещё не подключался";
            if (LatestHandshake is { } h && h > 0)
            {
                var minutes = Math.Max(0, (long)(now - DateTimeOffset.FromUnixTimeSeconds(h)).TotalMinutes);
                seen = minutes < 3 ? "в сети"
                    : minutes < 60 ? $"был в сети {minutes} мин назад"
                    : minutes < 60 * 24 ? $"был в сети {minutes / 60} ч назад"
                    : $"был в сети {minutes / (60 * 24)} дн назад";
            }
            var total = Math.Max(0, RxBytes) + Math.Max(0, TxBytes);
            var text = total > 0 ? seen + " · " + TenantFormat.Bytes(total) : seen;
            if (Paused)
                text = "приостановлен · " + text;
            if (ExpiresAt is { } until)
                text += $" · до {until.ToLocalTime():dd.MM HH:mm}";
            return text;
        }
    }

    /// <summary>Конфиг ключа для скачивания: сам файл, его имя, QR и подписка.</summary>
    public sealed record KeyConfig(string Label, string FileName, string Conf, string VpnLink, byte[] QrPng)
    {
        public override string ToString() => $"KeyConfig {{ Label = {Label}, FileName = {FileName} }}";

        /// <summary>Имя файла из подписи: без символов, непригодных для ФС.</summary>
        public static string SafeFileName(string name)
        {
            var clean = new string((name ?? "").Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray()).Trim(' ', '.');
            if (clean.EndsWith(".conf", StringComparison.OrdinalIgnoreCase))
                clean = clean[..^".conf".Length].TrimEnd(' ', '.');
            return (clean.Length == 0 ? "dalveto" : clean[..Math.Min(60, clean.Length)]) + ".conf";
        }
    }
    internal sealed record KeyConfigResponse([property: JsonPropertyName("config")] KeyConfigBody Config);

    internal sealed record KeyConfigBody(
        [property: JsonPropertyName("filename")] string FileName,
        [property: JsonPropertyName("conf")] string Conf,
        [property: JsonPropertyName("vpn_link")] string VpnLink,
        [property: JsonPropertyName("qr_png")] string QrPng)
    {
        public override string ToString() => "KeyConfigBody";
    }

    /// <summary>Готовый код для клиента: отдельный или из стопки — только на выдаче, в список кодов не входит.</summary>
    public sealed record IssuedCode(string Label, string Code, DateTimeOffset? ExpiresAt);
}
