/*
 * FakeServer plugs into DalvetoApi as its HTTP handler. It records each request's path and body
 * and answers through a delegate. The tests check how the client turns status codes, bodies and
 * transport failures into ApiException messages and flags. They also check that bad input is
 * refused locally, with Requests still empty. The remaining tests cover pure helpers: device
 * order, SSH form checks, safe file names and tenant key status text.
 */
using System.Net;
using System.Text;

namespace Dalveto.Desktop.Core.Tests;

/// <summary>Answers the client's requests in the test instead of a server.</summary>
internal sealed class FakeServer(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Requests are kept in arrival order. An empty list proves that the client refused input
    /// before sending anything.
    /// </summary>
    public readonly List<(string Path, string? Body)> Requests = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The base address ends in "/v1/", so relative API paths resolve beneath it, as in
    /// "/v1/tunnel/check". A null token stands for a signed-out client.
    /// </summary>
    public DalvetoApi Api(string? token = "session") => new(this, new Uri("https://api.test/v1/")) { Token = token };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before the delegate runs, so it is recorded even when the delegate
        // throws.
        Requests.Add((request.RequestUri!.AbsolutePath, request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
        return respond(request);
    }
}

public class ApiTests
{
    [Fact]
    public void Api_requires_https()
    {
        // A plain http address is rejected in the constructor itself.
        Assert.Throws<ArgumentException>(() => new DalvetoApi(new FakeServer(_ => FakeServer.Json("{}")), new Uri("http://api.test/")));
    }

    [Fact]
    public async Task Api_turns_server_answers_into_messages_for_the_user()
    {
        // Each response is served to a Devices call, which must fail with ApiException.
        async Task<ApiException> Fails(HttpResponseMessage response) =>
            await Assert.ThrowsAsync<ApiException>(() => new FakeServer(_ => response).Api().Devices(default));
        var unauthorized = await Fails(FakeServer.Json("{}", HttpStatusCode.Unauthorized));
        // A 401 marks the error as unauthorized and not transient, and keeps the status code.
        Assert.Equal((true, false, 401), (unauthorized.Unauthorized, unauthorized.Transient, unauthorized.Status));
        // The server's "error" text is trimmed and shown as the message.
        var conflict = await Fails(FakeServer.Json("""{"error":"  Ключ занят другим устройством  "}""", HttpStatusCode.Conflict));
        Assert.Equal(("Ключ занят другим устройством", 409), (conflict.Message, conflict.Status));
        // A body that is not a JSON object with an error falls back to a generic refusal message.
        Assert.Equal("DALVETO отклонил запрос", (await Fails(FakeServer.Json("[]", HttpStatusCode.Conflict))).Message);
        // A 502 is transient and not unauthorized. That is the only combination
        // ProfileCache.UseCacheFor accepts for connecting from saved profiles.
        var down = await Fails(FakeServer.Json("{}", HttpStatusCode.BadGateway));
        Assert.Equal((true, false), (down.Transient, down.Unauthorized));
        // A body of about 300,000 characters is refused as too large before it is parsed.
        Assert.Equal("Сервис вернул слишком большой ответ", (await Fails(FakeServer.Json("[" + new string(' ', 300_000) + "]"))).Message);
        // Truncated JSON becomes a read-failure message.
        Assert.Equal("Не удалось прочитать ответ DALVETO", (await Fails(FakeServer.Json("{\"devices\":"))).Message);
        // A network failure thrown by the handler is reported as transient.
        var offline = await Assert.ThrowsAsync<ApiException>(() => new FakeServer(_ => throw new HttpRequestException()).Api().Devices(default));
        Assert.True(offline.Transient);
        // Without a session token, a profile request fails as unauthorized.
        var signedOut = await Assert.ThrowsAsync<ApiException>(() => new FakeServer(_ => FakeServer.Json("{}")).Api(null).Profiles(default));
        Assert.True(signedOut.Unauthorized);
    }

    [Fact]
    public async Task Login_sends_only_a_normalised_code()
    {
        // "ABC-1" fails the code rules, so no request goes out. " ab1cd " is sent as "AB1CD" under
        // the "key" field.
        var server = new FakeServer(_ => FakeServer.Json("""{"token":"t","expires_at":"2027-01-01T00:00:00Z"}"""));
        await Assert.ThrowsAsync<ApiException>(() => server.Api(null).Login("ABC-1", default));
        Assert.Empty(server.Requests);
        Assert.Equal("t", (await server.Api(null).Login(" ab1cd ", default)).Token);
        Assert.Contains("\"key\":\"AB1CD\"", server.Requests.Single().Body);
    }

    [Fact]
    public async Task Tenant_is_null_when_the_panel_does_not_exist_yet()
    {
        // A 404 means the tenant panel does not exist yet and yields null, while a 500 still
        // throws.
        Assert.Null(await new FakeServer(_ => FakeServer.Json("{}", HttpStatusCode.NotFound)).Api().Tenant(default));
        await Assert.ThrowsAsync<ApiException>(() => new FakeServer(_ => FakeServer.Json("{}", HttpStatusCode.InternalServerError)).Api().Tenant(default));
    }

    /// <summary>
    /// One key record is shared by several tests and varied through with-expressions.
    /// </summary>
    static readonly TenantKey Key = new(7, "Мама", "10.0.0.7", null, 0, 0);
    const string Conf = "[Interface]\nPrivateKey = x";

    [Fact]
    public async Task Tenant_keys_check_label_term_code_and_qr()
    {
        // Paths ending in "/code" get a three-character code, which the client refuses as "no code
        // issued". Every other path gets a valid five-character code with an expiry.
        var server = new FakeServer(request => request.RequestUri!.AbsolutePath.EndsWith("/code")
            ? FakeServer.Json("""{"code":"ABC"}""")
            : FakeServer.Json("""{"code":"AB12C","expires_at":"2027-01-01T00:00:00Z"}"""));
        var api = server.Api();
        // The label is trimmed and must be 1 to 64 characters, and the term must be 1 to 365 days.
        // Blank, 65-character, 366-day and 0-day inputs all fail before any request.
        Assert.Equal("Подпись ключа — от 1 до 64 знаков", (await Assert.ThrowsAsync<ApiException>(() => api.CreateTenantKey("  ", default))).Message);
        Assert.Equal("Подпись ключа — от 1 до 64 знаков", (await Assert.ThrowsAsync<ApiException>(() => api.CreateTenantKey(new string('к', 65), default))).Message);
        Assert.Equal("Срок ключа — от 1 до 365 дней", (await Assert.ThrowsAsync<ApiException>(() => api.CreateTenantKey("Мама", default, 366))).Message);
        Assert.Equal("Срок ключа — от 1 до 365 дней", (await Assert.ThrowsAsync<ApiException>(() => api.CreateAmneziaKey("Мама", default, 0))).Message);
        Assert.Empty(server.Requests);
        var issued = await api.CreateTenantKey(" Мама ", default, 30);
        Assert.Equal(("Мама", "AB12C"), (issued.Label, issued.Code));
        Assert.Equal("""{"label":"Мама","days":30}""", System.Text.RegularExpressions.Regex.Unescape(server.Requests.Single().Body!));
        Assert.Equal("DALVETO не выдал код", (await Assert.ThrowsAsync<ApiException>(() => api.TenantKeyCode(Key, default))).Message);
    }

    [Fact]
    public async Task Key_configuration_needs_a_png_qr()
    {
        // This helper serves a key configuration whose QR field is the given bytes in Base64.
        static FakeServer Config(byte[] qr) => new(_ => FakeServer.Json(System.Text.Json.JsonSerializer.Serialize(new
        { config = new { filename = "mama/1.conf", conf = Conf, vpn_link = "vpn://abc", qr_png = Convert.ToBase64String(qr) } })));
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1 };
        var config = await Config(png).Api().TenantKeyConfig(Key, default);
        // The slash in "mama/1.conf" becomes an underscore in the file name, and the label comes
        // from the key record.
        Assert.Equal(("Мама", "mama_1.conf", "vpn://abc"), (config.Label, config.FileName, config.VpnLink));
        // A QR payload that does not pass the PNG check is refused, for the account's own key as
        // well.
        Assert.Equal("DALVETO не выдал QR ключа", (await Assert.ThrowsAsync<ApiException>(() => Config("GIF89a.."u8.ToArray()).Api().OwnKeyConfig(default))).Message);
    }

    [Fact]
    public async Task RevokeDevice_needs_the_servers_confirmation()
    {
        // A reply of "ok": false is an error, "ok": true succeeds, and device id 0 is refused.
        Assert.Equal("Сервер не подтвердил отзыв устройства. Обновите список",
            (await Assert.ThrowsAsync<ApiException>(() => new FakeServer(_ => FakeServer.Json("""{"ok":false}""")).Api().RevokeDevice(3, default))).Message);
        await new FakeServer(_ => FakeServer.Json("""{"ok":true}""")).Api().RevokeDevice(3, default);
        await Assert.ThrowsAsync<ApiException>(() => new FakeServer(_ => FakeServer.Json("""{"ok":true}""")).Api().RevokeDevice(0, default));
    }

    [Fact]
    public void Devices_are_ordered_current_first_then_by_activity()
    {
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Device 3 is the current one and goes first. The rest follow by their latest date: device
        // 2 at start plus five days, device 4 at plus three, then device 1 at the start.
        var ordered = DeviceInfo.Ordered([
            new(1, "old", "windows", start, null, false), new(2, "phone", "android", start, start.AddDays(5), false),
            new(3, "this", "windows", start, null, true), new(4, "new", "windows", start.AddDays(3), null, false),
        ]);
        Assert.Equal([3, 2, 4, 1], ordered.Select(d => d.Id));
    }

    /// <summary>
    /// A null expected value means the form is valid. Only dotted IPv4 passes, so octet 256 and
    /// host names fail. Port 70000 is out of range. A space in the login fails. In key mode the
    /// secret must be a complete OpenSSH private key.
    /// </summary>
    [Theory]
    [InlineData("203.0.113.5", "22", "root", "pw", false, null)]
    [InlineData("203.0.113.256", "22", "root", "pw", false, "Укажите IPv4-адрес сервера")]
    [InlineData("vps.example.com", "22", "root", "pw", false, "Укажите IPv4-адрес сервера")]
    [InlineData("203.0.113.5", "70000", "root", "pw", false, "Неверный порт SSH")]
    [InlineData("203.0.113.5", "22", "ro ot", "pw", false, "Укажите логин SSH")]
    [InlineData("203.0.113.5", "22", "root", " ", true, "Вставьте приватный ключ")]
    [InlineData("203.0.113.5", "22", "root", "ssh-rsa AAAA", true, "Вставьте приватный ключ OpenSSH целиком, вместе с первой и последней строками")]
    public void SshForm_validate(string host, string port, string user, string secret, bool key, string? problem) =>
        Assert.Equal(problem, new SshForm(host, port, user, secret, key, "").Validate());

    /// <summary>
    /// ':', '?' and '\' become '_', and ".conf" is appended. A label of only dots and spaces falls
    /// back to "dalveto.conf".
    /// </summary>
    [Theory]
    [InlineData("Мама: телефон?.conf", "Мама_ телефон_.conf")]
    [InlineData(" .. ", "dalveto.conf")]
    [InlineData("a\\b", "a_b.conf")]
    public void KeyConfig_safe_file_name(string label, string file) => Assert.Equal(file, KeyConfig.SafeFileName(label));

    [Fact]
    public void TenantKey_status_says_when_it_was_seen_its_traffic_and_state()
    {
        var now = DateTimeOffset.UtcNow;
        // With no handshake the key has never connected. A handshake 60 s ago counts as online,
        // with traffic of 1024 + 1024 bytes shown as 2 КБ. Older handshakes are shown as hours or
        // days ago. A paused state is put first, and an expiry appends " · до ".
        Assert.Equal("ещё не подключался", Key.Status(now));
        Assert.Equal("в сети · 2 КБ", (Key with { LatestHandshake = now.ToUnixTimeSeconds() - 60, RxBytes = 1024, TxBytes = 1024 }).Status(now));
        Assert.Equal("был в сети 2 ч назад", (Key with { LatestHandshake = now.AddHours(-2).ToUnixTimeSeconds() }).Status(now));
        Assert.StartsWith("приостановлен · был в сети 3 дн назад", (Key with { LatestHandshake = now.AddDays(-3).ToUnixTimeSeconds(), KeyStatus = "paused" }).Status(now));
        Assert.Contains(" · до ", (Key with { ExpiresAt = now.AddDays(3) }).Status(now));
    }
}
