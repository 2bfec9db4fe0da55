using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dalveto.Desktop.Core;

public sealed class AwgConfiguration
{
    private static readonly HashSet<string> InterfaceKeys = new(StringComparer.OrdinalIgnoreCase)
    { "PrivateKey", "Address", "DNS", "MTU", "Jc", "Jmin", "Jmax", "S1", "S2", "S3", "S4", "H1", "H2", "H3", "H4", "I1", "I2", "I3", "I4", "I5", "HeaderProtectionKey", "ContentPaddingAddition", "RekeyAfterTime", "RekeyTimeout", "RejectAfterTime", "KeepaliveTimeout", "MaxHandshakeAttempts", "RandomTrailers", "DisableCookies" };
    private static readonly HashSet<string> PeerKeys = new(StringComparer.OrdinalIgnoreCase)
    { "PublicKey", "PresharedKey", "AllowedIPs", "Endpoint", "PersistentKeepalive" };

    public string Text { get; }
    public IReadOnlyList<IPAddress> DnsServers { get; }
    public string Endpoint { get; }
    private AwgConfiguration(string text, IPAddress[] dns, string endpoint) { Text = text; DnsServers = dns; Endpoint = endpoint; }
    /// <summary>Never expose the private key through diagnostics or debugger output.</summary>
    public override string ToString() => "AWG configuration (secret)";

    public static AwgConfiguration Parse(string text)
    {
        if (text.Length > 16_384 || text.IndexOf('\0') >= 0) throw Invalid();
        var iface = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var peer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? section = null;
        bool sawInterface = false, sawPeer = false;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim(); if (line.Length == 0 || line[0] is '#' or ';') continue;
            if (line.Equals("[Interface]", StringComparison.OrdinalIgnoreCase) && !sawInterface && !sawPeer) { section = iface; sawInterface = true; continue; }
            if (line.Equals("[Peer]", StringComparison.OrdinalIgnoreCase) && sawInterface && !sawPeer) { section = peer; sawPeer = true; continue; }
            var index = line.IndexOf('='); if (section is null || index < 1) throw Invalid();
            var key = line[..index].Trim(); var value = line[(index + 1)..].Trim(); var allowed = section == iface ? InterfaceKeys : PeerKeys;
            if (!allowed.Contains(key) || !section.TryAdd(key, value)) throw new ApiException("Конфиг содержит неподдерживаемый параметр. Подключение остановлено", false);
        }
        foreach (var required in new[] { "PrivateKey", "Address", "DNS" }) if (!iface.ContainsKey(required)) throw Invalid();
        foreach (var required in new[] { "PublicKey", "AllowedIPs", "Endpoint" }) if (!peer.ContainsKey(required)) throw Invalid();
        foreach (var entry in iface.Concat(peer)) Validate(entry.Key, entry.Value);
        if (peer.TryGetValue("PresharedKey", out var invalidPsk) && invalidPsk.Length == 0) peer.Remove("PresharedKey");
        var normalized = new StringBuilder("[Interface]\n"); foreach (var i in iface) normalized.Append(i.Key).Append(" = ").Append(i.Value).Append('\n');
        normalized.Append("\n[Peer]\n"); foreach (var p in peer) normalized.Append(p.Key).Append(" = ").Append(p.Value).Append('\n');
        var dns = iface["DNS"].Split(',').Select(x => IPAddress.Parse(x.Trim())).ToArray();
        return new AwgConfiguration(normalized.ToString(), dns, peer["Endpoint"]);
    }

    public string WithEndpoint(IPAddress address)
    {
        var endpointPort = new Uri("udp://" + Endpoint).Port;
        var literal = address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
        return string.Join('\n', Text.Split('\n').Select(line => line.Split('=', 2)[0].Trim().Equals("Endpoint", StringComparison.OrdinalIgnoreCase) ? $"Endpoint = {literal}:{endpointPort}" : line));
    }

    public AwgBridgeConfiguration ForBridge(IPAddress endpoint, string password)
    {
        var pairs = WithEndpoint(endpoint).Split('\n').Where(l => l.Contains('=')).Select(l => l.Split('=', 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
        var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["PrivateKey"] = "private_key", ["PublicKey"] = "public_key", ["PresharedKey"] = "preshared_key", ["HeaderProtectionKey"] = "header_protection_key", ["ContentPaddingAddition"] = "content_padding_addition", ["RekeyAfterTime"] = "rekey_after_time", ["RekeyTimeout"] = "rekey_timeout", ["RejectAfterTime"] = "reject_after_time", ["KeepaliveTimeout"] = "keepalive_timeout", ["MaxHandshakeAttempts"] = "max_handshake_attempts", ["RandomTrailers"] = "random_trailers", ["DisableCookies"] = "disable_cookies", ["PersistentKeepalive"] = "persistent_keepalive_interval" };
        var builder = new StringBuilder();
        foreach (var item in pairs.OrderBy(item => item.Key.Equals("PublicKey", StringComparison.OrdinalIgnoreCase) ? 1 : PeerKeys.Contains(item.Key) ? 2 : 0))
        {
            if (new[] { "Address", "DNS", "MTU" }.Contains(item.Key, StringComparer.OrdinalIgnoreCase)) continue;
            var target = keys.GetValueOrDefault(item.Key, item.Key.ToLowerInvariant()); var value = item.Value;
            if (target is "private_key" or "public_key" or "preshared_key" or "header_protection_key") { if (value.Length == 0) continue; value = Convert.ToHexString(Convert.FromBase64String(value)).ToLowerInvariant(); }
            if (target is "random_trailers" or "disable_cookies") { var b = value.ToLowerInvariant(); value = b is "true" or "on" or "1" ? "true" : "false"; }
            if (target == "allowedips") { foreach (var address in value.Split(',')) builder.Append("allowed_ip=").Append(address.Trim()).Append('\n'); continue; }
            builder.Append(target).Append('=').Append(value).Append('\n');
        }
        return new AwgBridgeConfiguration { Uapi = builder.ToString(), Addresses = pairs["Address"].Split(',').Select(a => a.Trim().Split('/')[0]).ToArray(), Dns = DnsServers.Select(a => a.ToString()).ToArray(), Password = password };
    }

    private static ApiException Invalid() => new("Некорректный профиль AmneziaWG. Обновите профили или обратитесь в поддержку", false);
    private static bool Range(string value, uint maximum = uint.MaxValue)
    {
        var parts = value.Split('-');
        return parts.Length is 1 or 2 && parts.All(p => uint.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number <= maximum)
            && (parts.Length == 1 || uint.Parse(parts[0], CultureInfo.InvariantCulture) <= uint.Parse(parts[1], CultureInfo.InvariantCulture));
    }

    private static void Validate(string key, string value)
    {
        var normalized = key.ToLowerInvariant();
        if (normalized is "privatekey" or "publickey" or "presharedkey" or "headerprotectionkey")
        {
            if (value.Length == 0 && normalized is "presharedkey" or "headerprotectionkey") return;
            try { if (Convert.FromBase64String(value).Length != 32) throw Invalid(); } catch (FormatException) { throw Invalid(); }
        }
        else if (normalized == "address")
        {
            foreach (var cidr in value.Split(','))
            {
                var parts = cidr.Trim().Split('/'); if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var ip) || !int.TryParse(parts[1], out var prefix) || prefix < 1 || prefix > (ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128) || IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) throw Invalid();
            }
        }
        else if (normalized == "dns")
        {
            if (value.Split(',').Length > 4 || value.Split(',').Any(v => !IPAddress.TryParse(v.Trim(), out var ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))) throw Invalid();
        }
        else if (normalized == "allowedips")
        {
            if (!new HashSet<string>(value.Split(',').Select(v => v.Trim())).SetEquals(["0.0.0.0/0", "::/0"])) throw new ApiException("Пока поддерживается только полный туннель AmneziaWG", false);
        }
        else if (normalized == "endpoint")
        {
            if (!Uri.TryCreate("udp://" + value, UriKind.Absolute, out var endpoint) || endpoint.Port is < 1 or > 65535 || endpoint.UserInfo.Length != 0 || endpoint.AbsolutePath != "/" || endpoint.Query.Length != 0 || endpoint.Fragment.Length != 0 || endpoint.HostNameType == UriHostNameType.Unknown) throw Invalid();
        }
        else if (System.Text.RegularExpressions.Regex.IsMatch(normalized, "^i[1-5]$"))
        {
            if (value.Length > 4096 || !System.Text.RegularExpressions.Regex.IsMatch(value, "^(?:<b 0x[0-9a-fA-F]+>|<r [0-9]{1,4}>|<rd [0-9]{1,4}>|<rc [0-9]{1,4}>|<t>)*$")) throw Invalid();
        }
        else if (normalized is "randomtrailers" or "disablecookies") { if (!new[] { "on", "off", "0", "1", "true", "false" }.Contains(value.ToLowerInvariant())) throw Invalid(); }
        else if (normalized == "mtu") { if (!uint.TryParse(value, out var mtu) || mtu is < 576 or > 9000) throw Invalid(); }
        else { var maximum = normalized.StartsWith('h') || normalized.Contains("time") || normalized is "maxhandshakeattempts" or "contentpaddingaddition" ? uint.MaxValue : 65535; if (!Range(value, maximum)) throw Invalid(); }
    }
}

public sealed class AwgBridgeConfiguration
{
    public string[] Addresses { get; init; } = [];
    public string[] Dns { get; init; } = [];
    public string Password { get; init; } = "";
    public string Uapi { get; init; } = "";
    public override string ToString() => "Protected AWG bridge configuration";
}
