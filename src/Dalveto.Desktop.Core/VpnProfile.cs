/*
 * Models a VPN profile read from JSON, with snake_case names on some fields, and adds display text
 * plus runtime state that the UI observes. The derived title, hint and key properties branch on
 * People first, then SelfHost, then Protocol. SetAvailability and SetAutoChoice are the only
 * writers of the mutable state, and each raises PropertyChanged so bound views refresh. Owner and
 * Entitlement are small JSON records.
 */
#pragma warning disable SA1649, SA1402
namespace Dalveto.Desktop.Core;

using System;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

public sealed record Owner(
    [property: JsonPropertyName("telegram_id")] long TelegramId,
    [property: JsonPropertyName("name")] string Name);

public sealed record Entitlement(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt);

public sealed class VpnProfile : INotifyPropertyChanged
{
    public string Id { get; init; } = "";

    public string Protocol { get; init; } = "";

    public string Name { get; init; } = "";

    [JsonPropertyName("owner_name")]
    public string OwnerName { get; init; } = "";

    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }

    public string Format { get; init; } = "";

    public string Payload { get; init; } = "";

    /// <summary>Показанное владельцем имя сервера; от названия самого конфига сюда идти нечего.</summary>
    [JsonPropertyName("server_name")]
    public string ServerName { get; init; } = "";

    [JsonPropertyName("selfhost")]
    public bool SelfHost { get; init; }

    /// <summary>Протокол по имени, как его скажут пользователю.</summary>
    [JsonIgnore]
    public string ProtocolLabel => DesignTokens.Protocols.TryGetValue(Protocol, out var meta) ? meta.Label : Protocol == "awg" ? "AmneziaWG Legacy" : "Профиль VPN";

    [JsonIgnore]
    public string ProtocolHint => DesignTokens.Protocols.TryGetValue(Protocol, out var meta) ? meta.Hint : "";

    [JsonIgnore]
    public string ExpiryLabel => $"Доступ до {ExpiresAt.ToLocalTime():dd.MM.yyyy}";

    /// <summary>Только AWG 3.1, VLESS и Hysteria2 можно включить.</summary>
    [JsonIgnore]
    public bool CanConnect => Protocol is "awg31" or "vless" or "hysteria2";

    public const string PeopleGroup = "Серверы людей";

    /// <summary>По умолчанию false, как и сам флаг; тогда поведение для каталога без него не меняется.</summary>
    [JsonPropertyName("people")]
    public bool People { get; init; }

    /// <summary>Группа для списка.</summary>
    [JsonIgnore]
    public string Group => People ? PeopleGroup : "";

    /// <summary>Свой сервер, а не конфиг из DALVETO.</summary>
    [JsonIgnore]
    public bool OwnServer => SelfHost && !People;

    /// <summary>
    /// People profiles are keyed by their own Id, and every self-hosted profile shares the key
    /// "selfhost". Other profiles fall back to Protocol, so two catalog profiles with the same
    /// protocol get the same key.
    /// </summary>
    [JsonIgnore]
    public string KeyId => People ? Id : SelfHost ? "selfhost" : Protocol;

    /// <summary>
    /// A self-hosted profile is never eligible here, even when its protocol passes CanConnect.
    /// </summary>
    [JsonIgnore]
    public bool AutoEligible => CanConnect && !SelfHost;

    /// <summary>
    /// Accepts the three fixed ids, or an id fully matching the pattern: "tenant-" plus 1 to 9
    /// digits with no leading zero, or exactly 24 lowercase hex characters. For example,
    /// "tenant-42" passes while "tenant-0" and "tenant-" fail. Null returns false, because the
    /// pattern check fails first and the null guard then short-circuits.
    /// </summary>
    public static bool ConnectableId(string id) => id is "awg31" or "awg" or "selfhost" || (id != null && Regex.IsMatch(id, "^(tenant-[1-9][0-9]{0,8}|[a-f0-9]{24})$"));

    /// <summary>
    /// A people profile with ServerName "Berlin" shows "Berlin". If ServerName is blank, it shows
    /// Name, then the fixed fallback. Self-hosted profiles use Name or "Мой сервер", and catalog
    /// profiles use ProtocolLabel.
    /// </summary>
    [JsonIgnore]
    public string Title => !People ? (SelfHost ? (string.IsNullOrWhiteSpace(Name) ? "Мой сервер" : Name) : ProtocolLabel) : !string.IsNullOrWhiteSpace(ServerName) ? ServerName : !string.IsNullOrWhiteSpace(Name) ? Name : "Сервер человека";

    [JsonIgnore]
    public string FullTitle => People && !string.IsNullOrWhiteSpace(OwnerName) ? Title + " · " + OwnerName : Title;

    /// <summary>
    /// People profiles combine owner and protocol, with a placeholder when the owner is blank.
    /// Self-hosted profiles append a self-host note to the label, and all others use the catalog
    /// hint.
    /// </summary>
    [JsonIgnore]
    public string Hint => People ? (string.IsNullOrWhiteSpace(OwnerName) ? "Владелец не указан" : OwnerName) + " · " + ProtocolLabel : SelfHost ? ProtocolLabel + " · ваш Self-host, не из подписки" : ProtocolHint;

    [JsonIgnore]
    public string AvailabilityText { get; private set; } = "Не проверено";

    [JsonIgnore]
    public string AvailabilityHint { get; private set; } = "Проверка выполняется до подключения DALVETO из текущей сети";

    [JsonIgnore]
    public bool AvailabilityFailed { get; private set; }

    [JsonIgnore]
    public long? AvailabilityMs { get; private set; }

    /// <summary>
    /// Overwrites all four values together, so a call without ms clears any earlier timing. It
    /// raises one event per property, even for values that did not change.
    /// </summary>
    public void SetAvailability(string text, string hint, bool failed = false, long? ms = null)
    {
        AvailabilityText = text;
        AvailabilityHint = hint;
        AvailabilityFailed = failed;
        AvailabilityMs = ms;
        foreach (var name in new[] { nameof(AvailabilityText), nameof(AvailabilityHint), nameof(AvailabilityFailed), nameof(AvailabilityMs) })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    private bool autoChoice;

    [JsonIgnore]
    public bool IsAutoChoice => autoChoice;

    public void SetAutoChoice(bool value)
    {
        // Skipping equal values keeps listeners from getting an event when nothing changed.
        if (autoChoice == value)
        {
            return;
        }
        autoChoice = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAutoChoice)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses the raw Name rather than Title, so it can end in an empty name.
    /// </summary>
    public override string ToString() => ProtocolLabel + ": " + Name;
}
