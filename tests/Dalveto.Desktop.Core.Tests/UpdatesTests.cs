/*
 * These tests cover an update source that checks a signed release feed and then downloads only the
 * packages that feed lists. Each test builds the feed as JSON from a dictionary and signs those
 * exact bytes with a test key pair. It passes the bytes and signature to VerifyFeed, and later
 * download calls are judged against the feed it accepted. A fixed clock and a fake HTTP server
 * keep every result repeatable.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Velopack;

namespace Dalveto.Desktop.Core.Tests;

public class UpdatesTests
{
    /// <summary>
    /// The SHA-256 of these bytes, as hex, is the hash both the feed and the asset claim by
    /// default.
    /// </summary>
    static readonly byte[] Package = "the package"u8.ToArray();
    /// <summary>
    /// The default feed counts as generated an hour before this instant and expires seven days
    /// after it.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);
    const string File = "MivaVan.DALVETO-1.4.0-full.nupkg";

    /// <summary>
    /// The change callback runs after the defaults are set, so a test can overwrite one field
    /// before the bytes are serialized and signed.
    /// </summary>
    static byte[] Feed(Action<Dictionary<string, object>>? change = null, string file = File, string? sha = null)
    {
        var root = new Dictionary<string, object>
        {
            ["Schema"] = 1, ["AppId"] = "MivaVan.DALVETO", ["Channel"] = "stable", ["GeneratedAt"] = Now.AddHours(-1), ["ExpiresAt"] = Now.AddDays(7),
            ["Assets"] = new[] { new Dictionary<string, object> { ["PackageId"] = "MivaVan.DALVETO", ["Version"] = "1.4.0", ["Type"] = "Full",
                ["FileName"] = file, ["SHA256"] = sha ?? Convert.ToHexString(SHA256.HashData(Package)), ["Size"] = Package.Length } },
        };
        change?.Invoke(root);
        return JsonSerializer.SerializeToUtf8Bytes(root);
    }

    /// <summary>
    /// The fake server answers 404 unless a test supplies its own handler.
    /// </summary>
    static SignedUpdateSource Source(Signing signing, HttpMessageHandler? handler = null) =>
        new([new Uri("https://updates.test/")], signing.PublicKey, handler ?? new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.NotFound)), () => Now, [new Uri("https://packages.test/")]);

    [Fact]
    public void VerifyFeed_accepts_a_signed_feed_for_this_app_and_channel()
    {
        using var signing = new Signing();
        using var source = Source(signing);
        var body = Feed();
        var feed = source.VerifyFeed(body, signing.Sign(body), "stable");
        Assert.Equal(File, feed.Assets.Single().FileName);
        Assert.Equal("1.4.0", source.LatestVersion);
    }

    [Fact]
    public void VerifyFeed_refuses_a_forged_foreign_stale_or_unsafe_feed()
    {
        using var signing = new Signing();
        using var other = new Signing();
        using var source = Source(signing);
        // Each body is signed with the expected key unless another is given, so every case after
        // the first carries a valid signature and must fail on its content alone.
        void Refused<T>(byte[] body, Signing? by = null, string channel = "stable") where T : Exception =>
            Assert.Throws<T>(() => source.VerifyFeed(body, (by ?? signing).Sign(body), channel));
        Refused<CryptographicException>(Feed(), other);
        Refused<ApiException>(Feed(r => r["AppId"] = "Other.App"));
        Refused<ApiException>(Feed(), channel: "beta");
        Refused<ApiException>(Feed(), channel: "nightly");
        Refused<ApiException>(Feed(r => r["ExpiresAt"] = Now.AddMinutes(-1)));
        // An expiry too far ahead is refused, so the accepted window has an upper bound as well as
        // a lower one.
        Refused<ApiException>(Feed(r => r["ExpiresAt"] = Now.AddDays(40)));
        Refused<ApiException>(Feed(r => r["GeneratedAt"] = Now.AddHours(1)));
        // A file name that climbs out of the package folder is refused even though the feed is
        // signed.
        Refused<ApiException>(Feed(file: "../evil.nupkg"));
        Refused<ApiException>(Feed(sha: "not-a-hash"));
    }

    static VelopackAsset Asset(string file = File, string? sha = null) => new()
    {
        PackageId = "MivaVan.DALVETO", Version = SemanticVersion.Parse("1.4.0"), Type = VelopackAssetType.Full,
        FileName = file, SHA256 = sha ?? Convert.ToHexString(SHA256.HashData(Package)), Size = Package.Length,
    };

    [Fact]
    public async Task Download_takes_only_a_verified_package_with_its_hash()
    {
        using var signing = new Signing();
        var served = Package;
        using var source = Source(signing, new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served) }));
        var body = Feed();
        source.VerifyFeed(body, signing.Sign(body), "stable");
        var folder = Directory.CreateTempSubdirectory("dalveto-update-").FullName;
        var local = Path.Combine(folder, File);
        // This file name does not appear in the verified feed.
        await Assert.ThrowsAsync<ApiException>(() => source.DownloadReleaseEntry(null, Asset("MivaVan.DALVETO-9.9.9-full.nupkg"), local, _ => { }));
        // This hash is well formed but differs from the one the feed lists.
        await Assert.ThrowsAsync<ApiException>(() => source.DownloadReleaseEntry(null, Asset(sha: new string('A', 64)), local, _ => { }));
        // These bytes are the same length as the package, so only the hash check can catch the
        // change; afterwards the file must not be left on disk.
        served = "the pack4ge"u8.ToArray();
        var changed = await Assert.ThrowsAsync<ApiException>(() => source.DownloadReleaseEntry(null, Asset(), local, _ => { }));
        Assert.IsType<CryptographicException>(changed.InnerException);
        Assert.False(System.IO.File.Exists(local));
        served = Package;
        var progress = new List<int>();
        await source.DownloadReleaseEntry(null, Asset(), local, progress.Add);
        Assert.Equal(Package, System.IO.File.ReadAllBytes(local));
        Assert.Equal(100, progress[^1]);
    }
}
