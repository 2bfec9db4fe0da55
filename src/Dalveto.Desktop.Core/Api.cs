/*
 * Wraps the service's HTTPS JSON API for the desktop client and defines the small records and
 * login-code check it uses. Every endpoint method goes through one private Send routine. Send
 * attaches the bearer token when asked, caps both time and response size, and turns each failure
 * into an ApiException with a user-facing message. Device sign-in is a Begin/Poll pair tied
 * together by a verifier from NewVerifier. Key-issuing endpoints pass their responses through the
 * Config or Issued checks before anything reaches callers.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Dalveto.Desktop.Core;

/// <summary>
/// Positional parameters are redeclared as init properties so each can carry its JSON name; Running
/// and Failed compare State exactly, so any other state value counts as neither.
/// </summary>
public sealed record SelfhostJob(string State, string? Step, string? Message = null)
{
    [JsonPropertyName("state")] public string State { get; init; } = State;
    [JsonPropertyName("step")] public string? Step { get; init; } = Step;
    [JsonPropertyName("message")] public string? Message { get; init; } = Message;
    public bool Running => State == "running";
    public bool Failed => State == "failed";
}

/// <summary>Состояние Self-host по /selfhost.</summary>
public sealed record SelfhostInfo
{
    [JsonPropertyName("active")] public bool Active { get; init; }
    [JsonPropertyName("paid_until")] public DateTimeOffset? PaidUntil { get; init; }
    [JsonPropertyName("price")] public int Price { get; init; }
    /// <summary>
    /// Falls back to 30 when the response omits "days".
    /// </summary>
    [JsonPropertyName("days")] public int Days { get; init; } = 30;
    [JsonPropertyName("server")] public bool Server { get; init; }
    [JsonPropertyName("install")] public SelfhostJob? Install { get; init; }
    /// <summary>own = свой VPS, managed = VPS самохоста.</summary>
    [JsonPropertyName("kind")] public string? Kind { get; init; }
    [JsonPropertyName("prices")] public Dictionary<string, int>? Prices { get; init; }
    /// <summary>
    /// Yields a price only when the kind is listed with a positive value: a missing Prices map, an
    /// unknown kind or a stored 0 all give null.
    /// </summary>
    public int? PriceOf(string kind) => Prices?.TryGetValue(kind, out var p) is true && p > 0 ? p : null;
    public bool Managed => Kind == "managed";
    public bool HasSection => Active || Server;
}

/// <summary>Код входа из /appkey: 5 латинских букв и цифр.</summary>
public static class LoginCredential
{
    /// <summary>
    /// Trims and upper-cases before matching, so " ab1cd " becomes "AB1CD" and succeeds; \z rejects
    /// a trailing newline that $ would allow; on failure key is reset to "".
    /// </summary>
    public static bool TryNormalize(string? input, out string key)
    {
        key = (input ?? "").Trim().ToUpperInvariant();
        if (Regex.IsMatch(key, @"^[A-Z0-9]{5}\z")) return true;
        key = "";
        return false;
    }
}

public sealed class DalvetoApi : IDisposable
{
    public const string ProductionUrl = "https://dalveto.example/dalveto-client/v1/";
    private readonly HttpClient http;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Only this class reads the token; Send reads it on every call, so a new value applies to the
    /// next request.
    /// </summary>
    public string? Token { private get; set; }

    internal string TokenForTunnel()
        => Token ?? throw new ApiException("Войдите в приложение", true);

    public DalvetoApi() : this(GuardStatus.ApiHandler(), new Uri(ProductionUrl)) { }

    /// <summary>
    /// Refuses any non-HTTPS base address before the client exists; relative paths in the endpoint
    /// methods resolve against this address.
    /// </summary>
    public DalvetoApi(HttpMessageHandler handler, Uri address)
    {
        if (address.Scheme != "https")
            throw new ArgumentException("API требует HTTPS");
        http = new HttpClient(handler) { BaseAddress = address, Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DALVETO-Desktop/0.5.0");
    }

    /// <summary>
    /// 32 random bytes give 44 Base64 characters with one '=' padding; trimming and swapping '+'
    /// and '/' leaves a 43-character URL-safe string.
    /// </summary>
    public static string NewVerifier() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Begin sends this lowercase hex SHA-256 of the verifier, and Poll later sends the verifier
    /// itself, so only the holder of the verifier can finish the sign-in.
    /// </summary>
    public static string Challenge(string verifier) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).ToLowerInvariant();

    /// <summary>
    /// 256 KiB ceiling on any response body, success or error.
    /// </summary>
    private const int MaxBody = 262_144;
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(30);

    private async Task<T> Send<T>(HttpMethod method, string path, object? body, bool authenticated, CancellationToken ct)
    {
        // При ResponseHeadersRead HttpClient.Timeout не ограничивает чтение тела;
        // отдельный дедлайн рвёт и потоковое чтение.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Deadline);
        var bounded = deadline.Token;

        using var request = new HttpRequestMessage(method, path);
        if (authenticated)
        {
            // Authenticated calls fail locally, with no request sent, when no token has been set.
            if (string.IsNullOrEmpty(Token))
                throw new ApiException("Войдите в приложение", true);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, bounded);
            // A declared oversized length is rejected before any of the body is read.
            if (response.Content.Headers.ContentLength is long len && len > MaxBody)
                throw new ApiException("Сервис вернул слишком большой ответ", false);
            await using var stream = await response.Content.ReadAsStreamAsync(bounded);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int n;
            while ((n = await stream.ReadAsync(chunk, bounded)) > 0)
            {
                // Checked before each write, so the buffer never exceeds the cap: with 260,000
                // bytes held, an 8,192-byte chunk would make 268,192 and throws.
                if (buffer.Length + n > MaxBody)
                    throw new ApiException("Сервис вернул слишком большой ответ", false);
                buffer.Write(chunk, 0, n);
            }
            // The body is read in full before the status check, so oversized error bodies are
            // rejected too, and the 409 branch can read the server's reason.
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.Conflict)
                    throw new ApiException(ConflictText(buffer.ToArray()) ?? "DALVETO отклонил запрос", false, false, 409);
                string text = response.StatusCode switch
                {
                    HttpStatusCode.NotFound => "Эта функция DALVETO сейчас недоступна",
                    HttpStatusCode.Unauthorized => "Код неверен, использован или истёк, либо вход отозван. Новый код — /appkey в боте или у владельца сервера",
                    HttpStatusCode.TooManyRequests => "Слишком много запросов. Попробуйте через минуту",
                    HttpStatusCode.Forbidden => "Сервис отклонил запрос. Проверьте адрес и версию приложения",
                    _ => "Сервис временно недоступен. Попробуйте позже"
                };
                // Arguments after the text mark a 401, mark any 5xx status, and carry the numeric
                // status, which Tenant checks for 404.
                throw new ApiException(text, response.StatusCode == HttpStatusCode.Unauthorized, (int)response.StatusCode >= 500, (int)response.StatusCode);
            }
            // A body that deserializes to null, such as the literal null, is reported as an empty
            // reply.
            return JsonSerializer.Deserialize<T>(buffer.ToArray(), Json)
                ?? throw new ApiException("Пустой ответ сервиса", false);
        }
        catch (HttpRequestException)
        {
            throw new ApiException("Нет связи с DALVETO. Проверьте интернет и повторите", false, true);
        }
        catch (JsonException)
        {
            throw new ApiException("Не удалось прочитать ответ DALVETO");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ApiException("DALVETO не ответил вовремя. Попробуйте другую сеть", false, true);
        }
    }

    /// <summary>Текст причины из тела 409.</summary>
    private static string? ConflictText(byte[] body)
    {
        // Gives null for malformed JSON, a non-object root, a missing or non-string "error", or
        // blank text; otherwise the trimmed text cut to at most 200 characters.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("error", out var message)
                || message.ValueKind != JsonValueKind.String)
                return null;
            string text = (message.GetString() ?? "").Trim();
            return text.Length == 0 ? null : text[..Math.Min(200, text.Length)];
        }
        catch (JsonException) { return null; }
    }

    public Task<DeviceGrant> Begin(string verifier, CancellationToken ct) =>
        Send<DeviceGrant>(HttpMethod.Post, "auth/device",
            new { challenge = Challenge(verifier), name = Environment.MachineName }, false, ct);

    /// <summary>
    /// The id comes from the DeviceGrant returned by Begin, and the verifier must be the one Begin
    /// hashed.
    /// </summary>
    public Task<PollResult> Poll(string id, string verifier, CancellationToken ct) =>
        Send<PollResult>(HttpMethod.Post, "auth/poll",
            new { id, verifier }, false, ct);

    public Task<SessionTicket> Login(string key, CancellationToken ct)
    {
        // The key is normalized and checked locally, so a malformed code fails before any request.
        if (!LoginCredential.TryNormalize(key, out string normal))
            throw new ApiException("Введите код из 5 латинских букв и цифр из /appkey");
        return Send<SessionTicket>(HttpMethod.Post, "auth/key",
            new { key = normal, name = Environment.MachineName }, false, ct);
    }

    public Task<ProfileBundle> Profiles(CancellationToken ct) =>
        Send<ProfileBundle>(HttpMethod.Get, "profiles", null, true, ct);

    /// <summary>
    /// Two bodies keep "profile" out of the JSON unless one is given; idle_seconds is always sent,
    /// as null when absent, because the Web serializer defaults do not drop nulls.
    /// </summary>
    public Task<TunnelCheck> CheckTunnel(string protocol, long? idleSeconds, CancellationToken ct, string? profile = null)
        => profile is null
            ? Send<TunnelCheck>(HttpMethod.Post, "tunnel/check", new { protocol, idle_seconds = idleSeconds }, true, ct)
            : Send<TunnelCheck>(HttpMethod.Post, "tunnel/check", new { protocol, idle_seconds = idleSeconds, profile }, true, ct);

    public Task<JsonElement> Logout(CancellationToken ct) =>
        Send<JsonElement>(HttpMethod.Post, "logout", null, true, ct);

    public Task<DeviceList> Devices(CancellationToken ct) =>
        Send<DeviceList>(HttpMethod.Get, "devices", null, true, ct);

    public async Task RevokeDevice(int id, CancellationToken ct)
    {
        // Non-positive ids are rejected without a request, and a reply without Ok set is treated
        // as failure.
        if (id <= 0)
            throw new ApiException("Некорректное устройство");
        var ok = await Send<OkResult>(HttpMethod.Post, "devices/revoke", new { id }, true, ct);
        if (!ok.Ok)
            throw new ApiException("Сервер не подтвердил отзыв устройства. Обновите список");
    }

    public async Task<int> SendDiagnostics(string appVersion, string comment, string report, CancellationToken ct)
    {
        // The report must be non-empty and within SupportReport.MaxReport, and the comment within
        // MaxComment; one message covers all three cases.
        if (report.Length > SupportReport.MaxReport || report.Length == 0 || comment.Length > SupportReport.MaxComment)
            throw new ApiException("Слишком большой отчёт диагностики");
        var ticket = await Send<SupportTicket>(HttpMethod.Post, "support/diagnostics",
            new { platform = "windows", app_version = appVersion, comment, report }, true, ct);
        // Any id of zero or below counts as no ticket.
        if (ticket.TicketId <= 0)
            throw new ApiException("Сервис не вернул номер обращения");
        return ticket.TicketId;
    }

    public Task<SelfhostInfo> Selfhost(CancellationToken ct) =>
        Send<SelfhostInfo>(HttpMethod.Get, "selfhost", null, true, ct);

    /// <summary>own = свой VPS, managed = VPS самохоста.</summary>
    public async Task RequestSelfhost(string kind, CancellationToken ct)
    {
        // Only the two kinds the server accepts are sent; anything else fails locally.
        if (kind is not ("own" or "managed"))
            throw new ApiException("Неизвестный вариант Self-host");
        await Send<JsonElement>(HttpMethod.Post, "selfhost/request", new { kind }, true, ct);
    }

    public async Task InstallSelfhost(SshForm form, CancellationToken ct)
    {
        // Validate returns a message when the form is unusable and null when it is complete; only
        // a complete form is posted.
        string? problem = form.Validate();
        if (problem is not null) throw new ApiException(problem);
        await Send<JsonElement>(HttpMethod.Post, "selfhost/install", form.Body(), true, ct);
    }

    /// <summary>Панель тенанта. 404 — панели ещё нет, ответ null.</summary>
    public async Task<TenantResponse?> Tenant(CancellationToken ct)
    {
        // Only status 404 becomes null; every other ApiException still propagates.
        try { return await Send<TenantResponse>(HttpMethod.Get, "tenant", null, true, ct); }
        catch (ApiException e) when (e.Status == 404) { return null; }
    }

    public async Task<TenantRelay> ChangeTenantRelay(string target, CancellationToken ct)
    {
        var response = await Send<TenantRelayResponse>(HttpMethod.Post, "tenant/endpoint",
            new { target }, true, ct);
        return response.Relay ?? throw new ApiException("DALVETO не подтвердил выбор входа релея");
    }

    public async Task<IssuedCode> CreateTenantKey(string label, CancellationToken ct, int? days = null)
    {
        // The label is trimmed first, so "  " counts as empty and 65 visible characters are
        // rejected.
        label = (label ?? "").Trim();
        if (label is { Length: 0 or > 64 })
            throw new ApiException("Подпись ключа — от 1 до 64 знаков");
        var r = await Send<IssuedCodeResponse>(HttpMethod.Post, "tenant/keys", KeyBody(label, TenantKeyKinds.Dalveto, days), true, ct);
        return Issued(r, label);
    }

    private static Dictionary<string, object?> KeyBody(string label, string kind, int? days)
    {
        // A null days passes this check and the field is left out; 0 or 366 throw. For example,
        // label "Home" with days 30 gives {"label":"Home","days":30}.
        if (days is < 1 or > 365)
            throw new ApiException("Срок ключа — от 1 до 365 дней");
        Dictionary<string, object?> body = new() { ["label"] = label };
        // The kind field is omitted for the default key kind, so only Amnezia keys send it.
        if (kind != TenantKeyKinds.Dalveto) body["kind"] = kind;
        if (days is int d) body["days"] = d;
        return body;
    }

    /// <summary>
    /// One endpoint pair handles both directions: true pauses and false resumes.
    /// </summary>
    public async Task PauseTenantKey(TenantKey key, bool pause, CancellationToken ct)
        => await Send<JsonElement>(HttpMethod.Post,
            pause ? "tenant/keys/pause" : "tenant/keys/resume",
            new { id = key.Id }, true, ct);

    public async Task<KeyConfig> CreateAmneziaKey(string label, CancellationToken ct, int? days = null)
    {
        label = (label ?? "").Trim();
        if (label is { Length: 0 or > 64 })
            throw new ApiException("Подпись ключа — от 1 до 64 знаков");
        var r = await Send<KeyConfigResponse>(HttpMethod.Post, "tenant/keys",
            KeyBody(label, TenantKeyKinds.Amnezia, days), true, ct);
        return Config(r, label);
    }

    public async Task<KeyConfig> OwnKeyConfig(CancellationToken ct)
    {
        var r = await Send<KeyConfigResponse>(HttpMethod.Post, "tenant/own/config",
            new { }, true, ct);
        return Config(r, "Мой сервер");
    }

    public async Task<KeyConfig> TenantKeyConfig(TenantKey key, CancellationToken ct)
    {
        var r = await Send<KeyConfigResponse>(HttpMethod.Post, "tenant/keys/config",
            new { id = key.Id }, true, ct);
        return Config(r, key.Title);
    }

    public async Task<IssuedCode> TenantKeyCode(TenantKey key, CancellationToken ct)
    {
        var r = await Send<IssuedCodeResponse>(HttpMethod.Post, "tenant/keys/code",
            new { id = key.Id }, true, ct);
        return Issued(r, key.Title);
    }

    public async Task RevokeTenantKey(TenantKey key, CancellationToken ct)
    {
        var r = await Send<OkResult>(HttpMethod.Post, "tenant/keys/revoke",
            new { id = key.Id }, true, ct);
        if (!r.Ok)
            throw new ApiException("DALVETO не подтвердил отзыв ключа");
    }

    /// <summary>QR проверяется по сигнатуре PNG.</summary>
    private static KeyConfig Config(KeyConfigResponse response, string label)
    {
        var c = response.Config;
        if (c is not { VpnLink: { } link, Conf: { } conf, QrPng: { } qr }
            || !link.StartsWith("vpn://", StringComparison.Ordinal)
            || !conf.Contains("[Interface]", StringComparison.Ordinal))
            throw new ApiException("DALVETO не выдал файл ключа");
        byte[] png;
        try
        {
            // Invalid Base64 surfaces as a missing-QR error instead of a FormatException.
            png = Convert.FromBase64String(qr);
        }
        catch (FormatException)
        {
            throw new ApiException("DALVETO не выдал QR ключа");
        }
        if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(
                new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            throw new ApiException("DALVETO не выдал QR ключа");
        // When the server gives no file name, the label is used, and either passes through
        // KeyConfig.SafeFileName.
        return new KeyConfig(label,
            KeyConfig.SafeFileName(c.FileName ?? label), conf, link, png);
    }

    private static IssuedCode Issued(IssuedCodeResponse response, string label)
    {
        string code = response.Code ?? "";
        // The code must be exactly five upper-case letters or digits, the same shape
        // LoginCredential accepts.
        if (!Regex.IsMatch(code, "^[A-Z0-9]{5}$"))
            throw new ApiException("DALVETO не выдал код");
        return new IssuedCode(label, code, response.ExpiresAt);
    }

    /// <summary>
    /// HttpClient built over a handler disposes that handler as well, so the instance cannot be
    /// reused after this.
    /// </summary>
    public void Dispose() => http.Dispose();
}
