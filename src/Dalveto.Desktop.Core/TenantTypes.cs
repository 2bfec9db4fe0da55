/*
 * These records map tenant-panel JSON (monthly traffic, client keys, key configs, issued codes)
 * onto C# values through JsonPropertyName, and turn them into short Russian UI captions.
 * TenantFormat.Bytes is the shared size formatter used by both the traffic text and each key's
 * status line. Health checks tenant conditions in a fixed order and returns the first failing one.
 * SafeFileName turns a key label into a downloadable .conf name.
 */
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
        /// <summary>
        /// A limit of zero or less means no quota is shown. Otherwise the percentage is
        /// integer-divided and capped at 999, so 1536 MiB of a 1024 MiB limit reads 150 %.
        /// </summary>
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
        [property: JsonPropertyName("latest_handshake")] long? LatestHandshake = null,
        [property: JsonPropertyName("rx_bytes")] long RxBytes = 0,
        [property: JsonPropertyName("tx_bytes")] long TxBytes = 0,
        [property: JsonPropertyName("kind")] string? Kind = null,
        [property: JsonPropertyName("status")] string? KeyStatus = null,
        [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt = null)
    {
        public string Title => string.IsNullOrWhiteSpace(Label) ? "Без подписи" : Label.Trim();
        public bool Paused => KeyStatus == "paused";
        public bool ForAmnezia => Kind == TenantKeyKinds.Amnezia;

        /// <summary>Когда видели клиента и сколько он прокачал.</summary>
        public string Status(DateTimeOffset now)
        {
            var seen = "ещё не подключался";
            // A null or zero handshake both count as never connected.
            if (LatestHandshake is { } h && h > 0)
            {
                // Clamping to zero keeps a handshake stamped slightly in the future from giving
                // negative minutes. For example, 150 minutes gives "2 ч назад" and 3000 minutes
                // gives "2 дн назад".
                var minutes = Math.Max(0, (long)(now - DateTimeOffset.FromUnixTimeSeconds(h)).TotalMinutes);
                seen = minutes < 3 ? "в сети"
                    : minutes < 60 ? $"был в сети {minutes} мин назад"
                    : minutes < 60 * 24 ? $"был в сети {minutes / 60} ч назад"
                    : $"был в сети {minutes / (60 * 24)} дн назад";
            }
            // Negative counters are treated as zero, so they cannot cancel out the other
            // direction.
            var total = Math.Max(0, RxBytes) + Math.Max(0, TxBytes);
            var text = total > 0 ? seen + " · " + TenantFormat.Bytes(total) : seen;
            // The pause prefix is added after the traffic part so that it always comes first.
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
        /// <summary>
        /// Only the label and file name are printed, so the config text, link and QR bytes stay out
        /// of logs.
        /// </summary>
        public override string ToString() => $"KeyConfig {{ Label = {Label}, FileName = {FileName} }}";

        /// <summary>Имя файла из подписи: без символов, непригодных для ФС.</summary>
        public static string SafeFileName(string name)
        {
            // Control characters and the characters `< > : " / \ | ? *` become '_'. Leading and
            // trailing spaces and dots are then trimmed. For example, "a/b.conf " becomes
            // "a_b.conf".
            var clean = new string((name ?? "").Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray()).Trim(' ', '.');
            // An existing .conf suffix is stripped so the extension is not doubled ("a_b.conf" →
            // "a_b").
            if (clean.EndsWith(".conf", StringComparison.OrdinalIgnoreCase))
                clean = clean[..^".conf".Length].TrimEnd(' ', '.');
            // An empty result falls back to "dalveto". The stem is cut to 60 characters before
            // ".conf" is appended.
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
        /// <summary>
        /// Only the type name is printed, keeping the body contents out of logs.
        /// </summary>
        public override string ToString() => "KeyConfigBody";
    }

    internal sealed record IssuedCodeResponse(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt);

    /// <summary>Короткие подписи панели арендатора.</summary>
    public static class TenantFormat
    {
        private static readonly string[] Units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];

        public static string Bytes(long bytes)
        {
            double value = Math.Max(0, bytes);
            var unit = 0;
            // The value is divided by 1024 until it is under 1024 or has reached ТБ. For example,
            // 1536 becomes 1.5 in КБ.
            while (value >= 1024 && unit < Units.Length - 1) { value /= 1024; unit++; }
            // Plain bytes are shown whole. Values under 10 keep one decimal with the ru-RU comma,
            // so 1536 reads "1,5 КБ".
            return unit == 0 ? $"{value:0} {Units[0]}"
                : value.ToString(value < 10 ? "0.#" : "0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " " + Units[unit];
        }

        /// <summary>Состояние сервера арендатора: текст и признак исправности.</summary>
        public static (string Text, bool Healthy) Health(TenantInfo tenant, int keyCount)
        {
            var now = DateTimeOffset.UtcNow;
            // Expired payment is checked first, so it outranks the usable and node checks.
            if (tenant.PaidUntil is { } expired && expired <= now)
                return ($"оплата закончилась {expired.ToLocalTime():dd.MM.yyyy}", false);
            if (!tenant.Usable)
                return (tenant.Status is { Length: > 0 } status ? $"недоступен · {status}" : "недоступен", false);
            // A missing node counts the same as one that reports not ok.
            if (tenant.Node?.Ok != true)
                return ("узел не отвечает", false);
            var keys = $"ключей {keyCount} из {tenant.KeyLimit}";
            // Healthy is true only when every earlier check has passed.
            return (tenant.PaidUntil is { } paid ? $"работает · {keys} · до {paid.ToLocalTime():dd.MM.yyyy}" : $"работает · {keys}", true);
        }
    }

    /// <summary>Готовый код для клиента: отдельный или из стопки — только на выдаче, в список кодов не входит.</summary>
    public sealed record IssuedCode(string Label, string Code, DateTimeOffset? ExpiresAt);
}
