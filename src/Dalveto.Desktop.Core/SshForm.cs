/*
 * Checks and packages an SSH server form, and maps the tenant data read back as JSON.
 * SshForm.Validate returns the first failing rule as a Russian message, or null when every field
 * passes. Body turns the same fields into a request dictionary. Body parses Port with int.Parse,
 * so call it only after Validate returns null, or a bad port throws. The tenant records map
 * snake_case JSON names onto properties, and traffic and relay may be absent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace Dalveto.Desktop.Core;

public sealed record SshForm(string Host, string Port, string Username, string Secret, bool UseKey, string Name)
{
    public override string ToString()
        => $"SSH {Username}@{Host}:{Port}";

    public string? Validate()
    {
        var host = Host.Trim();
        if (!Regex.IsMatch(host, @"^\d{1,3}(\.\d{1,3}){3}$")
            || !IPAddress.TryParse(host, out IPAddress? parsed)
            || host.Split('.').Any(part => int.Parse(part) > 255)
            || parsed.AddressFamily != AddressFamily.InterNetwork)
            return "Укажите IPv4-адрес сервера";
        if (!int.TryParse(Port.Trim(), out var port) || port < 1 || port > 65535)
            return "Неверный порт SSH";
        var user = Username.Trim();
        if (user.Length is < 1 or > 32 || user.Any(char.IsWhiteSpace))
            return "Укажите логин SSH";
        if (string.IsNullOrWhiteSpace(Secret))
            return UseKey ? "Вставьте приватный ключ" : "Укажите пароль";
        // This only looks for a marker: a key pasted without its header and footer lines lacks
        // this text.
        if (UseKey && !Secret.Contains("PRIVATE KEY", StringComparison.Ordinal))
            return "Вставьте приватный ключ OpenSSH целиком, вместе с первой и последней строками";
        // The limit is measured on the untrimmed secret.
        if (Secret.Length > (UseKey ? 16384 : 256))
            return UseKey ? "Слишком длинный ключ" : "Слишком длинный пароль";
        return null;
    }

    public Dictionary<string, object> Body()
    {
        var body = new Dictionary<string, object>
        {
            ["host"] = Host.Trim(),
            ["port"] = int.Parse(Port.Trim()),
            ["username"] = Username.Trim(),
            ["name"] = string.IsNullOrWhiteSpace(Name) ? "Мой сервер" : Name.Trim()[..Math.Min(64, Name.Trim().Length)],
        };
        // The key is trimmed, but the password is sent exactly as typed, surrounding spaces
        // included.
        if (UseKey) body["private_key"] = Secret.Trim();
        else body["password"] = Secret;
        return body;
    }
}
public sealed record TenantResponse(
    [property: JsonPropertyName("tenant")] TenantInfo Tenant,
    [property: JsonPropertyName("keys")] List<TenantKey> Keys);
public sealed record TenantInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("usable")] bool Usable,
    [property: JsonPropertyName("paid_until")] DateTimeOffset? PaidUntil,
    [property: JsonPropertyName("key_limit")] int KeyLimit,
    [property: JsonPropertyName("node")] TenantNode Node,
    [property: JsonPropertyName("traffic")] TenantTraffic? Traffic = null,
    [property: JsonPropertyName("relay")] TenantRelay? Relay = null)
{
    public string Title => string.IsNullOrWhiteSpace(Name) ? "Мой сервер" : Name.Trim();
}

public sealed record TenantRelay(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("target")] string Target,
    [property: JsonPropertyName("automatic_target")] string AutomaticTarget,
    [property: JsonPropertyName("choices")] string[] Choices,
    [property: JsonPropertyName("pending")] bool Pending)
{
    /// <summary>
    /// Only the choice equal to AutomaticTarget gets the "automatic" prefix; every other target is
    /// shown unchanged.
    /// </summary>
    public string Label(string target) => target == AutomaticTarget
        ? $"Автоматически · {target}"
        : target;
}

public sealed record TenantRelayResponse(
    [property: JsonPropertyName("relay")] TenantRelay Relay);

public sealed record TenantNode([property: JsonPropertyName("ok")] bool Ok);
