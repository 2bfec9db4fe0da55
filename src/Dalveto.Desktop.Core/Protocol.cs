/*
 * Records for login and session responses, mapped from snake_case JSON names; the ToString
 * overrides keep tokens out of printed text.
 */
using System;
using System.Text.Json.Serialization;

namespace Dalveto.Desktop.Core;

/// <summary>
/// ToString returns fixed text, so printing the ticket never shows the token.
/// </summary>
public sealed record SessionTicket(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt)
{ public override string ToString() => "DALVETO session (protected)"; }

public sealed record DeviceGrant(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("confirmation_code")] string ConfirmationCode,
    [property: JsonPropertyName("telegram_url")] string TelegramUrl,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

/// <summary>
/// Only the status is printed; the token is left out.
/// </summary>
public sealed record PollResult(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt)
{ public override string ToString() => "DALVETO login: " + Status; }
