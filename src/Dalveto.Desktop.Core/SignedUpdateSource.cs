/*
 * Fetches a signed JSON release feed for a channel from several HTTPS origins and checks its RSA
 * signature, app, channel and time window. It then downloads only the packages that feed listed.
 * VerifyFeed builds a map of accepted file names with size and SHA-256, and DownloadReleaseEntry,
 * VerifyDownloaded and RemoveInvalidCachedPackage consult that map. So a feed must be verified
 * before any package is accepted. Feed origins are tried with the last successful one first.
 * Package origins are tried in order, and each package is rehashed before it replaces the target
 * file.
 */
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace Dalveto.Desktop.Core;

public sealed class SignedUpdateSource : IUpdateSource, IDisposable
{
    /// <summary>
    /// Fixed after construction: feed origins, package origins, the PEM public key and the clock
    /// used for every expiry check.
    /// </summary>
    private readonly HttpClient http; private readonly Uri[] origins; private readonly Uri[] packageOrigins; private readonly string publicKey; private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// State replaced by each successful VerifyFeed: trusted is swapped for a freshly built map
    /// rather than edited, and verifiedUntil takes the feed's ExpiresAt. preferred is set by
    /// GetReleaseFeed to the origin that served the accepted feed.
    /// </summary>
    private Dictionary<string, TrustedAsset> trusted = new(StringComparer.Ordinal); private Uri? preferred; private string? verifiedChannel = "stable"; private DateTimeOffset verifiedUntil;
    /// <summary>
    /// Highest version among full packages of the last verified feed, or null when it lists none.
    /// </summary>
    public string? LatestVersion { get; private set; }
    /// <summary>
    /// If origins are passed without packageOrigins, package origins become empty rather than the
    /// policy defaults, and DownloadReleaseEntry then has no source to try and throws. Any origin
    /// failing IsHttpsOrigin makes construction throw.
    /// </summary>
    public SignedUpdateSource(Uri[]? origins=null,string? publicKey=null,HttpMessageHandler? handler=null,Func<DateTimeOffset>? clock=null,Uri[]? packageOrigins=null)
    { this.origins=origins??UpdatePolicy.Origins; this.packageOrigins=packageOrigins??(origins==null?UpdatePolicy.PackageOrigins:Array.Empty<Uri>()); if(this.origins.Length==0 || !this.origins.All(IsHttpsOrigin) || !this.packageOrigins.All(IsHttpsOrigin)) throw new ArgumentException("Требуется HTTPS-источник обновлений"); this.publicKey=publicKey??UpdatePolicy.PublicKey;
        this.clock=clock??(static()=>DateTimeOffset.UtcNow);
        // This default applies only when no handler is passed: redirects are off so requests stay
        // on configured origins, the proxy is bypassed, and connecting times out after eight
        // seconds.
        handler??=new SocketsHttpHandler{AllowAutoRedirect=false,UseProxy=false,ConnectTimeout=TimeSpan.FromSeconds(8)};
        // The client timeout is infinite because each call sets its own limit by token: 30 seconds
        // per feed attempt, and 15 seconds idle with 20 minutes in total for packages.
        http=new HttpClient(handler){Timeout=System.Threading.Timeout.InfiniteTimeSpan};
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DALVETO-Updater/1.0");
    }

    private static bool IsHttpsOrigin(Uri uri)=>uri.IsAbsoluteUri && uri.Scheme=="https" && uri.UserInfo=="" && uri.Query=="" && uri.Fragment=="" && uri.AbsolutePath.EndsWith('/');

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger? logger,string appId,string channel,Guid? stagingId=null,VelopackAsset? latestLocalRelease=null)
    {
        // OrderBy is stable, so after the preferred origin the rest keep their configured order.
        // Each failure is logged, the next origin is tried, and the last exception becomes the
        // inner exception of the final throw.
        Exception? last=null; var ordered=origins.OrderBy(u=>u==preferred?0:1).ToArray();
        foreach(var origin in ordered)
        {
            try {
                var uri=new Uri(origin,$"{channel}.json");
                // One 30-second budget covers the feed request, its body and the signature fetch.
                using var cts=new CancellationTokenSource(TimeSpan.FromSeconds(30));
                using var response=await http.GetAsync(uri,cts.Token);
                if(!response.IsSuccessStatusCode) throw new ApiException("Источник обновлений недоступен", false, false, (int)response.StatusCode);
                var bytes=await ReadLimited(response,256*1024,cts.Token);
                // The detached signature sits at the feed URL plus .sig and is read as base64 text
                // for VerifyFeed.
                using var signatureResponse=await http.GetAsync(new Uri(uri+".sig"),cts.Token); var signature=await signatureResponse.Content.ReadAsStringAsync(cts.Token);
                var feed=VerifyFeed(bytes,signature,channel);
                // Reached only after verification passed, so preferred only ever names an origin
                // that served an accepted feed.
                preferred=origin;
                return feed;
            } catch(Exception ex){last=ex;logger?.Warn($"Release source failed {origin}: {ex.Message}");}
        }
        throw new ApiException("Источники обновлений недоступны или не прошли проверку",false,false,0,last);
    }

    /// <summary>
    /// Checks run in this order: size and channel name, the signature over the exact bytes, the
    /// signed Schema, AppId and Channel fields, timing, then each asset. State is assigned only at
    /// the end, so any throw leaves the previous trusted map in place.
    /// </summary>
    public VelopackAssetFeed VerifyFeed(byte[] body,string signature,string channel)
    {
        if(body.Length>256*1024 || channel is not ("stable" or "beta")) throw new ApiException("Неверный индекс обновлений", false, false, 0);
        // Malformed base64 makes Convert.FromBase64String throw, and GetReleaseFeed treats that
        // like any other failed origin.
        using var rsa=RSA.Create(); rsa.ImportFromPem(publicKey.AsSpan()); if(!rsa.VerifyData(body,Convert.FromBase64String(signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)) throw new CryptographicException("Подпись обновления не прошла проверку");
        using var document=JsonDocument.Parse(body,new JsonDocumentOptions{MaxDepth=20}); var root=document.RootElement;
        // These fields lie inside the signed body, so a feed signed for another app or channel is
        // refused under this channel's URL.
        if(root.GetProperty("Schema").GetInt32()!=1 || root.GetProperty("AppId").GetString()!=UpdatePolicy.AppId || root.GetProperty("Channel").GetString()!=channel) throw new ApiException("Релиз предназначен другому приложению или каналу", false, false, 0);
        // GeneratedAt may be at most five minutes ahead of now, the feed must not have expired,
        // and its window must be positive and at most 31 days. For example, generated two days ago
        // and expiring in ten days passes, while a 40-day window fails.
        var generated=root.GetProperty("GeneratedAt").GetDateTimeOffset(); var expires=root.GetProperty("ExpiresAt").GetDateTimeOffset(); var now=clock(); if(generated>now.AddMinutes(5) || expires<=now || expires<=generated || expires-generated>TimeSpan.FromDays(31)) throw new ApiException("Индекс обновлений устарел или имеет неверное время", false, false, 0);
        var feed=VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(body)); if(feed.Assets==null || feed.Assets.Length>500) throw new ApiException("Неверный список пакетов", false, false, 0); var assets=new Dictionary<string,TrustedAsset>(StringComparer.Ordinal);
        // Each asset needs this app's id, a version, a safe .nupkg name, a size from 1 byte to 1
        // GiB and a 64-digit hex SHA-256. TryAdd rejects a duplicate file name, and one bad asset
        // rejects the whole feed.
        foreach(var asset in feed.Assets) if(asset.PackageId!=UpdatePolicy.AppId || asset.Version==null || !SafeFileName(asset.FileName) || asset.Size<=0 || asset.Size>1024L*1024*1024 || asset.SHA256==null || !Regex.IsMatch(asset.SHA256,"^[a-fA-F0-9]{64}$") || !assets.TryAdd(asset.FileName,new TrustedAsset(asset.Size,asset.SHA256))) throw new ApiException("Неверные параметры пакета обновления", false, false, 0);
        trusted=assets; verifiedChannel=channel; verifiedUntil=expires; LatestVersion=feed.Assets.Where(a=>a.Type==VelopackAssetType.Full).OrderByDescending(a=>a.Version).FirstOrDefault()?.Version.ToString(); return feed;
    }

    /// <summary>
    /// Allows 1 to 160 letters, digits, dots, underscores or dashes before .nupkg, starting with a
    /// letter or digit, and no "..", so the name stays inside the origin path and the target
    /// folder.
    /// </summary>
    private static bool SafeFileName(string? name)=>name!=null && Regex.IsMatch(name,"^[A-Za-z0-9][A-Za-z0-9._-]{0,159}\\.nupkg$") && !name.Contains("..");

    public async Task DownloadReleaseEntry(IVelopackLogger? logger,VelopackAsset releaseEntry,string localFile,Action<int> progress,CancellationToken cancelToken=default)
    {
        // Only full packages whose name, size and hash match the verified map pass. The hash
        // compare ignores case because the feed may use either case while Convert.ToHexString
        // yields upper case.
        if(releaseEntry is not ({ Type: VelopackAssetType.Full }) || !trusted.TryGetValue(releaseEntry.FileName,out var asset) || releaseEntry.Size!=asset.Size || !string.Equals(releaseEntry.SHA256,asset.Sha256,StringComparison.OrdinalIgnoreCase) || !SafeFileName(releaseEntry.FileName)) throw new ApiException("Пакет отсутствует в проверенном списке обновлений", false, false, 0);
        // The target folder must already exist; it is not created here.
        var directory=Path.GetDirectoryName(localFile); if(string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) throw new IOException("Папка обновлений недоступна");
        // An existing file is reused only if its size and hash match, and deleted otherwise. A
        // leftover .partial file is kept so TransferPackage can resume it.
        var partial=localFile+".partial"; if(File.Exists(localFile)) { if(await MatchesPackage(localFile,asset,cancelToken)) { progress(100); return; } File.Delete(localFile); }
        Exception? last=null;
        foreach(var origin in packageOrigins)
        {
            try
            {
                await TransferPackage(new Uri(origin, releaseEntry.FileName), partial, asset.Size, progress, cancelToken);
                if (!await MatchesPackage(partial, asset, cancelToken)) throw new CryptographicException("Скачанный пакет обновления изменён");
                // The rename happens only after the hash matched, so this method never leaves
                // unverified bytes at localFile.
                File.Move(partial, localFile, true); progress(100); return;
            }
            catch (OperationCanceledException) when (cancelToken.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                last = ex; logger?.Warn($"Release package source failed {origin}: {ex.Message}");
                // Removing the partial file makes the next origin start from zero instead of
                // appending to rejected bytes. Delete errors are swallowed so the loop goes on.
                try { File.Delete(partial); } catch { }
            }
        }
        throw new ApiException("Все источники пакетов недоступны или не прошли проверку", false, false, 0, last);
    }

    private async Task TransferPackage(Uri uri,string partial,long size,Action<int> progress,CancellationToken cancelToken)
    {
        // The resume offset is the length of any leftover partial file. One already at or past the
        // expected size throws, and the caller's catch deletes it.
        var existing=new FileInfo(partial); long offset=existing.Exists ? existing.Length : 0; if(offset>=size) throw new IOException("Недопустимый размер частичного пакета");
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
        deadline.CancelAfter(TimeSpan.FromMinutes(20));
        // deadline caps the whole transfer at 20 minutes. idle is linked to it and re-armed before
        // each wait, cutting off a stalled server without limiting a slow but steady one.
        using var idle=CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
        using var request=new HttpRequestMessage(HttpMethod.Get,uri);
        // Identity encoding keeps the received byte count equal to the package size, which the
        // length checks rely on.
        request.Headers.AcceptEncoding.ParseAdd("identity");
        if(offset>0) request.Headers.Range=new RangeHeaderValue(offset,null);
        idle.CancelAfter(TimeSpan.FromSeconds(15));
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,idle.Token);
        // A 200 means the Range header was ignored and the full file follows, so writing restarts
        // at zero. A 206 is accepted only when resuming and must cover exactly the remaining
        // bytes: for size 1000 and offset 400, bytes 400-999/1000.
        if(response.StatusCode==HttpStatusCode.OK) offset=0;
        else if(response.StatusCode!=HttpStatusCode.PartialContent || offset==0 || response.Content.Headers.ContentRange is not ({ Unit: "bytes" } range) || range.From!=offset || range.To!=size-1 || range.Length!=size) throw new IOException("Неверный диапазон пакета обновления");
        if(response.Content.Headers.ContentEncoding.Any(encoding=>!encoding.Equals("identity",StringComparison.OrdinalIgnoreCase)))throw new IOException("Неверный размер или формат пакета обновления");
        // A Content-Length, when sent, must equal the remaining bytes.
        if(response.Content.Headers.ContentLength is {} contentLength && contentLength!=size-offset)throw new IOException("Неверный размер или формат пакета обновления");
        await using var input=await response.Content.ReadAsStreamAsync(idle.Token);
        // Create truncates for a fresh start; Append continues the resumed file.
        await using var output=new FileStream(partial,offset==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None,131072,true);
        var buffer=new byte[131072];long total=offset;int percent=(int)(total*100/size);progress(percent);
        while(total<size)
        {
            // The idle timer is armed only around the read and disarmed after it, so time spent
            // writing to disk does not count as network idleness.
            idle.CancelAfter(TimeSpan.FromSeconds(15)); int read=await input.ReadAsync(buffer,idle.Token); idle.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
            // A zero read before size is reached means a truncated body, and a read larger than
            // what remains means more data than declared.
            if(read==0 || read>size-total) throw new IOException("Неполный или превышающий заявленный размер пакет обновления");
            // Progress is scaled to 99 so that 100 is reported only after the hash check and
            // rename; 500 of 1000 bytes reports 49.
            await output.WriteAsync(buffer.AsMemory(0,read),deadline.Token); total+=read; int p=(int)(total*99/size); if(p>percent){percent=p;progress(percent);}
        }
    }

    private static async Task<bool> MatchesPackage(string file,TrustedAsset asset,CancellationToken token)
    {
        await using var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read,131072,true);
        // The length is compared first, and && skips hashing a file of the wrong size.
        return stream.Length==asset.Size && Convert.ToHexString(await SHA256.HashDataAsync(stream,token)).Equals(asset.Sha256,StringComparison.OrdinalIgnoreCase);
    }

    public async Task VerifyDownloaded(VelopackAsset asset,string file,CancellationToken ct)
    {
        // Before any feed is verified, verifiedUntil is DateTimeOffset.MinValue, so this fails. It
        // also fails once the feed's expiry is reached or when the name is not in the verified
        // map.
        if(clock()>=verifiedUntil || !trusted.TryGetValue(asset.FileName,out var expected) || !File.Exists(file) || new FileInfo(file).Length!=expected.Size) throw new ApiException("Скачанный пакет недоступен. Проверьте обновления заново", false, false, 0);
        if(!await MatchesPackage(file,expected,ct)) throw new CryptographicException("Скачанный пакет изменён. Обновление остановлено");
    }

    public async Task RemoveInvalidCachedPackage(VelopackAsset asset,string file,CancellationToken ct)
    {
        if(!File.Exists(file)) return;
        // An expired or missing feed throws ApiException too, so the file is then deleted even if
        // its bytes are intact. Other exceptions such as IO errors or cancellation propagate and
        // leave the file.
        try { await VerifyDownloaded(asset,file,ct); }
        catch(Exception ex) when(ex is ApiException or CryptographicException) { File.Delete(file); }
    }

    private static async Task<byte[]> ReadLimited(HttpResponseMessage response,int limit,CancellationToken ct)
    {
        // This rejects early on a declared length over the limit. The loop still enforces the
        // limit when the header is absent or understates the body.
        if(response.Content.Headers.ContentLength>limit) throw new ApiException("Слишком большой индекс обновлений", false, false, 0);
        await using var stream=await response.Content.ReadAsStreamAsync(ct); using var data=new MemoryStream(); var buffer=new byte[8192]; int read; while((read=await stream.ReadAsync(buffer,ct))>0) { if(data.Length+read>limit) throw new ApiException("Слишком большой индекс обновлений", false, false, 0); data.Write(buffer,0,read); } return data.ToArray();
    }

    /// <summary>
    /// Disposing the client also disposes its handler, including one passed to the constructor.
    /// </summary>
    public void Dispose()=>http.Dispose();
    /// <summary>
    /// Size and hex SHA-256 taken from the signed feed, keyed by file name in trusted.
    /// </summary>
    private sealed record TrustedAsset(long Size,string Sha256);
}
