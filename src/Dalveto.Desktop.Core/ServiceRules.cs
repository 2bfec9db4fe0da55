/*
 * Holds the signed route catalog that adds server-supplied domains to the built-in service lists.
 * Refresh either re-verifies the cached signed envelope or downloads the catalog from each update
 * origin in turn. Every body goes through Verify, which checks the RSA signature, the header
 * fields, the validity window and each service's domains, then builds a snapshot. The accepted
 * snapshot is kept in one shared static field. For, Version and Summary read that field and fall
 * back to built-in rules once it is null or expired.
 */
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dalveto.Desktop.Core;

public static class ServiceRules
{
    /// <summary>
    /// Lets only one Refresh run at a time, so two calls never write the cache file or swap the
    /// snapshot together.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Readers copy this to a local first, so the null check, the expiry check and the later use
    /// all see the same snapshot.
    /// </summary>
    private static ServiceRuleSnapshot? current;
    /// <summary>
    /// These three ids may be missing from the catalog without failing the completeness check.
    /// </summary>
    private static bool Optional(string id) => id is "battlenet" or "antigravity" or "stalcraft";
    public static string Version {
        get {
            var snapshot=current;
            return snapshot is not null && snapshot.ExpiresAt>DateTimeOffset.UtcNow ? snapshot.Version : "встроенные";
        }
    }
    /// <summary>
    /// Returns fallback unchanged when no live snapshot has the id. Otherwise built-in domains come
    /// first: ["a.com","b.com"] plus server ["b.com","c.com"] gives ["a.com","b.com","c.com"].
    /// </summary>
    public static string[] For(string id, string[] fallback)
    {
        var snapshot=current;
        if(snapshot is null || snapshot.ExpiresAt<=DateTimeOffset.UtcNow ||
            !snapshot.Services.TryGetValue(id, out var server)) return fallback;
        return fallback.Concat(server).Distinct(StringComparer.Ordinal).ToArray();
    }
    public static string Summary
    {
        get
        {
            var snapshot=current;
            return snapshot is null || snapshot.ExpiresAt<=DateTimeOffset.UtcNow ? "встроенные правила" : $"{snapshot.Services.Count} сервисов · {snapshot.GeneratedAt.LocalDateTime:dd.MM HH:mm}";
        }
    }

    /// <summary>Проверяет подпись и содержимое самого тела каталога.</summary>
    public static ServiceRuleSnapshot Verify(byte[] body, string signature, string? publicKey=null, DateTimeOffset? clock=null)
    {
        // Size limits apply before any key import or parsing: 524,288 bytes of body and 2,048
        // signature characters.
        if(body.Length>524_288 || signature.Length>2_048) throw new ApiException("Слишком большой каталог правил", false, false, 0);
        using var trusted = RSA.Create();
        trusted.ImportFromPem((publicKey??UpdatePolicy.PublicKey).AsSpan());
        // The signature is RSA PKCS#1 v1.5 with SHA-256 over the exact body bytes. It uses
        // publicKey when given, otherwise the update key.
        if(!trusted.VerifyData(body, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new ApiException("Подпись правил не прошла проверку", false, false, 0);
        using var document=JsonDocument.Parse(body, new JsonDocumentOptions{MaxDepth=8});
        var root=document.RootElement;
        if(root.GetProperty("Schema").GetInt32()!=1 || root.GetProperty("AppId").GetString()!=UpdatePolicy.AppId || root.GetProperty("Purpose").GetString()!="service-routes") throw new ApiException("Неизвестный каталог правил", false, false, 0);
        var now = clock ?? DateTimeOffset.UtcNow;
        var generated=root.GetProperty("GeneratedAt").GetDateTimeOffset();
        var expires=root.GetProperty("ExpiresAt").GetDateTimeOffset();
        // GeneratedAt may be up to 5 minutes ahead of the clock. If generated now, a lifetime of
        // 30 days passes and 32 days fails.
        if(generated>now.AddMinutes(5) || expires<=now || expires<=generated || expires-generated>TimeSpan.FromDays(31)) throw new ApiException("Каталог правил устарел", false, false, 0);
        var version = root.GetProperty("Version").GetString()??"";
        // Version must be 1 to 64 characters, using only ASCII letters, digits, '-' and '.'.
        if(version.Length is < 1 or > 64 || version.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not('-' or '.'))) throw new ApiException("Некорректная версия правил", false, false, 0);
        var services = new Dictionary<string,string[]>(StringComparer.Ordinal);
        void ReadService(JsonProperty item)
        {
            // Each id must exist in SplitSettings.Catalog and hold an array of 1 to 512 entries.
            if(!SplitSettings.Catalog.Any(p=>p.Id==item.Name) || item.Value.ValueKind!=JsonValueKind.Array || item.Value.GetArrayLength() is < 1 or > 512) throw new ApiException("Некорректный сервис в каталоге", false, false, 0);
            var domains=item.Value.EnumerateArray().Select(v=>v.GetString()??"").Select(d=>{
                // "ru" and "xn--p1ai" are accepted as they are only under "russian". Every other
                // domain must already be in normalized form, and the excluded domain and its
                // subdomains are refused.
                var exactRussianDomain=item.Name=="russian" && (d=="ru" || d=="xn--p1ai");
                var normalized=exactRussianDomain ? d : SplitSettings.NormalizeDomain(d);
                if(normalized!=d || d=="mivavan.ru" || d.EndsWith(".mivavan.ru", StringComparison.Ordinal)) throw new ApiException("Некорректный домен сервиса", false, false, 0);
                return d;
            }).Distinct(StringComparer.Ordinal).ToArray();
            // TryAdd also rejects an id that appears in both Services and AdditionalServices.
            if(!services.TryAdd(item.Name, domains)) throw new ApiException("Повторный сервис в каталоге", false, false, 0);
        }
        foreach(var item in root.GetProperty("Services").EnumerateObject())
            ReadService(item);
        // This check runs before AdditionalServices is read, so every required service must appear
        // in Services itself.
        if(SplitSettings.Catalog.Any(p=>!Optional(p.Id) && !services.ContainsKey(p.Id))) throw new ApiException("Каталог сервисов неполон", false, false, 0);
        if(root.TryGetProperty("AdditionalServices", out var additional))
            foreach(var item in additional.EnumerateObject())
                if(Optional(item.Name)) ReadService(item);
        return new(version, generated, expires, services);
    }

    /// <summary>Загружает подписанный каталог правил и обновляет его кэш.</summary>
    public static async Task<string> Refresh(string directory, bool force=false, CancellationToken cancel=default)
    {
        await Gate.WaitAsync(cancel);
        try
        {
            var path=Path.Combine(directory,"service-rules.json");
            try
            {
                // 800,000 bytes leaves room for a base64 body at the 512 KiB limit (about 699,000
                // characters) plus the JSON wrapping.
                if(File.Exists(path) && new FileInfo(path).Length <= 800_000)
                {
                    var envelope=JsonSerializer.Deserialize<Envelope>(await File.ReadAllTextAsync(path,cancel));
                    if(envelope is null || string.IsNullOrEmpty(envelope.Body) || string.IsNullOrEmpty(envelope.Signature)) throw new ApiException("Кэш правил повреждён", false, false, 0);
                    // The cache is verified again on each load. An expired or altered cache
                    // throws, is ignored below, and leaves current unchanged.
                    current=Verify(Convert.FromBase64String(envelope.Body), envelope.Signature);
                    // A cache written less than a day ago ends the refresh unless force is set. An
                    // older cache stays active while a download is tried.
                    if(!force && DateTime.UtcNow-File.GetLastWriteTimeUtc(path)<TimeSpan.FromDays(1)) return "Правила актуальны · "+Summary;
                }
            }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or System.FormatException or CryptographicException or ApiException or KeyNotFoundException or InvalidOperationException) { }
            // Redirects and the system proxy are turned off. The client timeout is unlimited
            // because each origin gets its own 6-second deadline, which covers both headers and
            // body.
            using var handler=new SocketsHttpHandler{AllowAutoRedirect=false,UseProxy=false};
            using var http=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan};
            http.DefaultRequestHeaders.UserAgent.ParseAdd("DALVETO-ServiceRules/1.0");
            foreach(var origin in UpdatePolicy.Origins)
            {
                try
                {
                    using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    deadline.CancelAfter(TimeSpan.FromSeconds(6));
                    using var response=await http.GetAsync(new Uri(origin,"routes/catalog.json"),HttpCompletionOption.ResponseHeadersRead,deadline.Token);
                    response.EnsureSuccessStatusCode();
                    // A missing or repeated signature header throws, and the catch then moves on
                    // to the next origin.
                    var signature=response.Headers.GetValues("X-DALVETO-Signature").Single();
                    // This early Content-Length check is only a shortcut; the read loop enforces
                    // the same cap when the header is absent or wrong.
                    if(response.Content.Headers.ContentLength is > 524_288) throw new ApiException("Слишком большой каталог правил", false, false, 0);
                    await using var reply=await response.Content.ReadAsStreamAsync(deadline.Token);
                    using var stream=new MemoryStream();
                    var chunk=new byte[8192]; int read;
                    while((read=await reply.ReadAsync(chunk.AsMemory(),deadline.Token))>0)
                    {
                        if(stream.Length+read>524_288) throw new ApiException("Слишком большой каталог правил", false, false, 0);
                        stream.Write(chunk,0,read);
                    }
                    var body=stream.ToArray();
                    var verified=Verify(body,signature);
                    var active=current;
                    // Refuses a catalog generated before the active one, so an older signed copy
                    // cannot replace newer rules.
                    if(active is not null && verified.GeneratedAt<active.GeneratedAt) throw new ApiException("Получена прежняя версия правил", false, false, 0);
                    Directory.CreateDirectory(directory);
                    // Writing to a uniquely named file and then moving it replaces the cache
                    // whole. The finally removes a leftover temporary file, and File.Delete does
                    // not throw once the move has taken it.
                    var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
                    try
                    {
                        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new Envelope(Convert.ToBase64String(body),signature)),cancel);
                        File.Move(temporary,path,true);
                    }
                    finally { File.Delete(temporary); }
                    // The snapshot changes only after the cache is saved.
                    current=verified;
                    return "Правила обновлены · "+Summary;
                }
                catch(Exception ex) when(ex is HttpRequestException or IOException or UnauthorizedAccessException or JsonException or System.FormatException or CryptographicException or ApiException or KeyNotFoundException or InvalidOperationException || ex is OperationCanceledException && !cancel.IsCancellationRequested) { continue; }
            }
            // Reached when every origin has failed; the last loaded snapshot, if any, stays in
            // use.
            return "Обновление недоступно · используются правила "+Version;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Keeps the exact signed bytes as base64, so a later load can check the signature byte for
    /// byte.
    /// </summary>
    private sealed record Envelope(string Body,string Signature);
}
