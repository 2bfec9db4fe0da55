/*
 * Defines the JSON shapes exchanged with the server, using snake_case names through
 * System.Text.Json attributes, plus display helpers marked JsonIgnore so they are never written.
 * ProfileBundle.Visible and DeviceInfo.Ordered return new filtered or sorted lists and leave their
 * input as it was. ApiException carries an HTTP-style status and flags that callers can branch on.
 */
using System.Text.Json.Serialization;

namespace Dalveto.Desktop.Core;

/// <summary>Снимок сервера и публичные профили.</summary>
public sealed record ProfileBundle(
    [property: JsonPropertyName("user")] Owner User,
    [property: JsonPropertyName("entitlements")] Dictionary<string, Entitlement> Entitlements,
    [property: JsonPropertyName("profiles")] List<VpnProfile> Profiles,
    [property: JsonPropertyName("warnings")] List<string> Warnings)
{
    [JsonPropertyName("tenant")] public TenantMembership? Tenant { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an absent "incomplete_profiles" field still yields a non-null
    /// value.
    /// </summary>
    [JsonPropertyName("incomplete_profiles")] public string[] IncompleteProfiles { get; init; } = [];
    /// <summary>
    /// A null Tenant gives false, the same as a tenant that reports member false.
    /// </summary>
    [JsonIgnore] public bool Member => Tenant?.Member == true;

    /// <summary>
    /// The with expression copies every other property, including Tenant and IncompleteProfiles,
    /// and swaps in a new list holding only profiles where CanConnect is true.
    /// </summary>
    public ProfileBundle Visible() => this with { Profiles = Profiles.Where(p => p.CanConnect).ToList() };
}

/// <summary>Участие аккаунта в сервере владельца (Self-host).</summary>
public sealed record TenantMembership([property: JsonPropertyName("member")] bool Member);

/// <summary>Состояние общего туннеля ОС.</summary>
public sealed record TunnelCheck(
    [property: JsonPropertyName("busy")] bool Busy,
    [property: JsonPropertyName("checked")] bool Checked);

public sealed class ApiException(string message, bool unauthorized = false, bool transient = false, int status = 0, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// Stays 0 when no status is passed.
    /// </summary>
    public int Status { get; } = status;
    public bool Unauthorized { get; } = unauthorized;
    public bool Transient { get; } = transient;
}

public sealed record DeviceInfo(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("last_seen_at")] DateTimeOffset? LastSeenAt = null,
    [property: JsonPropertyName("current")] bool Current = false)
{
    /// <summary>
    /// A whitespace-only name falls back to the placeholder, and "  PC " becomes "PC".
    /// </summary>
    [JsonIgnore] public string Title => string.IsNullOrWhiteSpace(Name) ? "Без имени" : Name.Trim();

    /// <summary>
    /// Matching is exact and case-sensitive, so "Windows" falls through to the fallback label.
    /// </summary>
    [JsonIgnore]
    public string PlatformLabel => Platform switch
    {
        "windows" => "Windows",
        "android" => "Android",
        _ => "Другое",
    };

    [JsonIgnore]
    public string Details => $"{PlatformLabel} · вход {CreatedAt.ToLocalTime():dd.MM.yyyy}"
        + (LastSeenAt is { } seen ? $" · активность {seen.ToLocalTime():dd.MM.yyyy HH:mm}" : " · активности не было");

    [JsonIgnore] public string RevokeLabel => Current ? "Выйти" : "Отозвать";

    /// <summary>
    /// The current device comes first, then others by latest LastSeenAt, or CreatedAt if never
    /// seen. A device seen yesterday sorts after one created today and never seen.
    /// </summary>
    public static List<DeviceInfo> Ordered(IEnumerable<DeviceInfo> list) => list
        .OrderByDescending(d => d.Current)
        .ThenByDescending(d => d.LastSeenAt ?? d.CreatedAt)
        .ToList();
}

public sealed record DeviceList(
    [property: JsonPropertyName("devices")] List<DeviceInfo> Devices);

public sealed record OkResult(
    [property: JsonPropertyName("ok")] bool Ok);

public sealed record SupportTicket(
    [property: JsonPropertyName("ticket_id")] int TicketId);
