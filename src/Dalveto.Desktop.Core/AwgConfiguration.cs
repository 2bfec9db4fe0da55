/*
 * Parses an AmneziaWG-style INI profile that has one [Interface] section followed by one [Peer]
 * section, keeps only whitelisted keys and rebuilds a normalized text with " = " separators. Parse
 * is the only way to create an instance; it stores that text, the parsed DNS addresses and the raw
 * Endpoint value. WithEndpoint rewrites the Endpoint line to a given IP and keeps the port.
 * ForBridge turns that result into UAPI-style lines plus addresses, DNS and a password. Every
 * rejection is an ApiException with a user-facing message.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalveto.Desktop.Core;

public sealed class AwgConfiguration
{
    private AwgConfiguration(string text, IPAddress[] dns, string endpoint)
    {
        Text = text;
        DnsServers = dns;
        Endpoint = endpoint;
    }
    public string Text { get; }
    public IReadOnlyList<IPAddress> DnsServers { get; }
    public string Endpoint { get; }
    /// <summary>
    /// Formatting the object gives a fixed label, so the key material in Text does not show up
    /// through interpolation or logging that calls ToString.
    /// </summary>
    public override string ToString() => "AWG configuration (secret)";
    public static AwgConfiguration Parse(string text)
    {
        // Лимит нужен до любого split/LINQ.
        if (text.Length > 16 * 1024 || text.IndexOf('\0') >= 0) throw Invalid();
        Dictionary<string, string> interfaceValues = new(StringComparer.OrdinalIgnoreCase), peerValues = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? current = null;
        bool seenInterface = false, seenPeer = false;
        // Carriage returns are stripped so CRLF and LF files split into the same lines.
        foreach (string line in text.Replace("\r", "").Split('\n'))
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed[0] is '#' or ';') continue;
            // Headers are accepted only in order: [Interface] once and first, then [Peer] once. A
            // repeated or misplaced header falls through to the assignment check and, having no
            // '=', throws.
            if (trimmed.Equals("[Interface]", StringComparison.OrdinalIgnoreCase) && !seenInterface && !seenPeer) { current = interfaceValues; seenInterface = true; continue; }
            if (trimmed.Equals("[Peer]", StringComparison.OrdinalIgnoreCase) && seenInterface && !seenPeer) { current = peerValues; seenPeer = true; continue; }
            int assignment = trimmed.IndexOf('=');
            // A line before any header, or one whose '=' is missing or comes first (for example
            // "=x" gives 0), is invalid.
            if (current == null || assignment < 1) throw Invalid();
            string key = trimmed[..assignment].Trim(), value = trimmed[(assignment + 1)..].Trim();
            HashSet<string> allowed = ReferenceEquals(current, interfaceValues) ? InterfaceKeys : PeerKeys;
            // TryAdd rejects a key repeated within a section, compared case-insensitively, so
            // "DNS" and "dns" clash.
            if (!allowed.Contains(key) || !current.TryAdd(key, value)) throw new ApiException("Конфиг содержит неподдерживаемый параметр. Подключение остановлено");
        }
        // Checking required keys here means the DNS and Endpoint lookups at the end cannot miss.
        foreach (string required in new[] { "PrivateKey", "Address", "DNS" }) if (!interfaceValues.ContainsKey(required)) throw Invalid();
        foreach (string required in new[] { "PublicKey", "AllowedIPs", "Endpoint" }) if (!peerValues.ContainsKey(required)) throw Invalid();
        foreach (var pair in interfaceValues.Concat(peerValues)) Validate(pair.Key, pair.Value);
        // An empty PresharedKey passes Validate but is dropped, so the rebuilt text has no empty
        // key line.
        if (peerValues.TryGetValue("PresharedKey", out string? presharedKey) && presharedKey.Length == 0) peerValues.Remove("PresharedKey");
        // Keys keep the spelling from the input, and a blank line separates the two sections.
        StringBuilder output = new("[Interface]\n");
        foreach (var pair in interfaceValues) output.Append(pair.Key).Append(" = ").Append(pair.Value).Append('\n');
        output.Append("\n[Peer]\n");
        foreach (var pair in peerValues) output.Append(pair.Key).Append(" = ").Append(pair.Value).Append('\n');
        return new AwgConfiguration(output.ToString(), interfaceValues["DNS"].Split(',').Select(x => IPAddress.Parse(x.Trim())).ToArray(), peerValues["Endpoint"]);
    }
    private static ApiException Invalid() => new("Некорректный профиль AmneziaWG. Обновите профили или обратитесь в поддержку");

    // Только фиксированный whitelist: неизвестный параметр отклоняется.
    private static readonly HashSet<string> InterfaceKeys = new(StringComparer.OrdinalIgnoreCase) { "PrivateKey", "Address", "DNS", "MTU", "Jc", "Jmin", "Jmax", "S1", "S2", "S3", "S4", "H1", "H2", "H3", "H4", "I1", "I2", "I3", "I4", "I5", "HeaderProtectionKey", "ContentPaddingAddition", "RekeyAfterTime", "RekeyTimeout", "RejectAfterTime", "KeepaliveTimeout", "MaxHandshakeAttempts", "RandomTrailers", "DisableCookies" };
    private static readonly HashSet<string> PeerKeys = new(StringComparer.OrdinalIgnoreCase) { "PublicKey", "PresharedKey", "AllowedIPs", "Endpoint", "PersistentKeepalive" };

    /// <summary>
    /// A value is accepted as a single unsigned decimal or as a "low-high" pair, each no greater
    /// than maximum and with low not above high. NumberStyles.None rejects signs and spaces, so
    /// "10-20" passes while "20-10" and "-5" fail.
    /// </summary>
    private static bool Range(string value, uint maximum = uint.MaxValue)
    {
        string[] bounds = value.Split('-');
        return bounds.Length is 1 or 2 && bounds.All(p => uint.TryParse(p, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uint n) && n <= maximum) && (bounds.Length == 1 || uint.Parse(bounds[0], System.Globalization.CultureInfo.InvariantCulture) <= uint.Parse(bounds[1], System.Globalization.CultureInfo.InvariantCulture));
    }
    private static void Validate(string key, string value)
    {
        switch (key.ToLowerInvariant())
        {
            case "privatekey" or "publickey" or "presharedkey" or "headerprotectionkey":
                // Only PresharedKey and HeaderProtectionKey may be empty; the other keys must
                // decode.
                if (value.Length == 0 && key.ToLowerInvariant() is "presharedkey" or "headerprotectionkey") return;
                // A key must be base64 that decodes to exactly 32 bytes, and malformed base64 maps
                // to the same profile error.
                try { if (Convert.FromBase64String(value).Length != 32) throw Invalid(); } catch (FormatException) { throw Invalid(); }
                break;
            case "address":
                foreach (string item in value.Split(','))
                {
                    string[] parts = item.Trim().Split('/');
                    if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out IPAddress? address) || !int.TryParse(parts[1], out int prefix) || prefix < 1 || prefix > (address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128) || IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) throw Invalid();
                }
                break;
            case "dns":
                // At most four comma-separated addresses are allowed, and none may be unspecified.
                if (value.Split(',').Length > 4 || value.Split(',').Any(v => !IPAddress.TryParse(v.Trim(), out IPAddress? a) || a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any))) throw Invalid();
                break;
            case "allowedips":
                if (!value.Split(',').Select(v => v.Trim()).ToHashSet().SetEquals(new[] { "0.0.0.0/0", "::/0" })) throw new ApiException("Пока поддерживается только полный туннель AmneziaWG");
                break;
            case "endpoint":
                if (!Uri.TryCreate("udp://" + value, UriKind.Absolute, out Uri? endpoint) || endpoint.Port is < 1 or > 65535 || endpoint.UserInfo.Length > 0 || endpoint.AbsolutePath != "/" || endpoint.Query.Length > 0 || endpoint.Fragment.Length > 0 || endpoint.HostNameType == UriHostNameType.Unknown) throw Invalid();
                break;
            case "i1" or "i2" or "i3" or "i4" or "i5":
                // The value must be a sequence of tokens <b 0x…>, <r N>, <rd N>, <rc N> with 1 to
                // 4 digits, or <t>. An empty value also matches.
                if (value.Length > 4096 || !Regex.IsMatch(value, @"^(?:<b 0x[0-9a-fA-F]+>|<r [0-9]{1,4}>|<rd [0-9]{1,4}>|<rc [0-9]{1,4}>|<t>)*$")) throw Invalid();
                break;
            case "mtu":
                if (!uint.TryParse(value, out uint mtu) || mtu is < 576 or > 9000) throw Invalid();
                break;
            case "randomtrailers" or "disablecookies":
                if (!new[] { "on", "off", "0", "1", "true", "false" }.Contains(value.ToLowerInvariant())) throw Invalid();
                break;
            default:
                string name = key.ToLowerInvariant();
                // H1..H4, the keys containing "time" and the two named keys may use the full uint
                // range. Jc, Jmin, Jmax, S1..S4 and PersistentKeepalive are capped at 65535.
                if (!Range(value, name.StartsWith('h') || name.Contains("time") || name is "maxhandshakeattempts" or "contentpaddingaddition" ? uint.MaxValue : 65535)) throw Invalid();
                break;
        }
    }

    /// <summary>
    /// The port is read back from the stored Endpoint, and only lines keyed Endpoint are replaced.
    /// IPv6 is bracketed, so 2001:db8::1 with port 51820 gives "Endpoint = [2001:db8::1]:51820".
    /// </summary>
    public string WithEndpoint(IPAddress address)
    {
        int port = new Uri("udp://" + Endpoint).Port;
        string literal = address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
        return string.Join('\n', Text.Split('\n').Select(line => line.Split('=', 2)[0].Trim().Equals("Endpoint", StringComparison.OrdinalIgnoreCase) ? $"Endpoint = {literal}:{port}" : line));
    }

    public AwgBridgeConfiguration ForBridge(IPAddress endpoint, string password)
    {
        // Header lines have no '=' and drop out. The two whitelists share no key and Parse rejects
        // repeats, so ToDictionary meets no duplicates.
        Dictionary<string, string> values = WithEndpoint(endpoint).Split('\n').Where(l => l.Contains('=')).Select(l => l.Split('=', 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
        // Keys not listed here are only lowercased, so Jc becomes "jc" and Endpoint becomes
        // "endpoint".
        Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase)
        {
            ["PrivateKey"] = "private_key",
            ["PublicKey"] = "public_key",
            ["PresharedKey"] = "preshared_key",
            ["HeaderProtectionKey"] = "header_protection_key",
            ["ContentPaddingAddition"] = "content_padding_addition",
            ["RekeyAfterTime"] = "rekey_after_time",
            ["RekeyTimeout"] = "rekey_timeout",
            ["RejectAfterTime"] = "reject_after_time",
            ["KeepaliveTimeout"] = "keepalive_timeout",
            ["MaxHandshakeAttempts"] = "max_handshake_attempts",
            ["RandomTrailers"] = "random_trailers",
            ["DisableCookies"] = "disable_cookies",
            ["PersistentKeepalive"] = "persistent_keepalive_interval"
        };
        StringBuilder uapi = new();
        // Interface keys sort first (0), then PublicKey (1), then the other peer keys (2), so
        // every peer setting follows the public_key line.
        foreach (var pair in values.OrderBy(item => item.Key.Equals("PublicKey", StringComparison.OrdinalIgnoreCase) ? 1 : PeerKeys.Contains(item.Key) ? 2 : 0))
        {
            // Address, DNS and MTU stay out of Uapi; addresses and DNS are returned separately.
            if (new[] { "Address", "DNS", "MTU" }.Contains(pair.Key, StringComparer.OrdinalIgnoreCase)) continue;
            string name = names.GetValueOrDefault(pair.Key, pair.Key.ToLowerInvariant());
            string value = pair.Value;
            if (name is "private_key" or "public_key" or "preshared_key" or "header_protection_key")
            {
                if (value.Length == 0) continue;
                // A 32-byte key becomes 64 lowercase hex characters.
                value = Convert.ToHexString(Convert.FromBase64String(value)).ToLowerInvariant();
            }
            if (name is "random_trailers" or "disable_cookies") value = value.ToLowerInvariant() is "true" or "on" or "1" ? "true" : "false";
            if (name == "allowedips")
                foreach (string allowed in value.Split(',')) uapi.Append("allowed_ip=").Append(allowed.Trim()).Append('\n');
            else
                uapi.Append(name).Append('=').Append(value).Append('\n');
        }
        return new AwgBridgeConfiguration
        {
            Uapi = uapi.ToString(),
            Addresses = values["Address"].Split(',').Select(a => a.Trim().Split('/')[0]).ToArray(),
            Dns = DnsServers.Select(a => a.ToString()).ToArray(),
            Password = password
        };
    }
}

/// <summary>
/// Holds the output of ForBridge. ToString returns a fixed label, so the key lines and password are
/// not printed.
/// </summary>
public sealed class AwgBridgeConfiguration
{
    public override string ToString() => "Protected AWG bridge configuration";
    public string Uapi { get; init; } = "";
    public string[] Addresses { get; init; } = Array.Empty<string>();
    public string[] Dns { get; init; } = Array.Empty<string>();
    public string Password { get; init; } = "";
}
