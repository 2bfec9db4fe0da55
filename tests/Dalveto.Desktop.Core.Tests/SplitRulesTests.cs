/*
 * Tests how SplitSettings validates a selection and how Apply rewrites a generated proxy
 * configuration for each mode, plus the signed service catalog handled by ServiceRules. The
 * helpers build a configuration from a hysteria2 link for a fixed server address and find routing
 * rules by field and value. Catalog serializes a catalog with a chosen lifetime and optional
 * edits, which Signing then signs. Verify checks the signature, identity, freshness and domains.
 * For merges a verified snapshot into built-in domains once the private static field holds it,
 * which the tests set through reflection.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalveto.Desktop.Core.Tests;

public class SplitRulesTests
{
    [Fact]
    public void Validated_normalises_and_refuses_what_cannot_be_routed()
    {
        // Duplicates are dropped case-insensitively, keeping the first spelling. The wildcard
        // prefix and trailing dot go, and the IDN becomes punycode.
        var valid = new SplitSettings { Mode = "include", Services = ["discord", "discord"], Applications = ["Game.exe", "game.EXE"], Domains = ["*.Пример.рф."] }.Validated();
        Assert.Equal((["discord"], ["Game.exe"], ["xn--e1afmkfd.xn--p1ai"]), (valid.Services.ToList(), valid.Applications.ToList(), valid.Domains.ToList()), new ListsEqual());
        // Unknown mode, unknown service id, a full path instead of an EXE name, and include mode
        // with nothing selected are each refused.
        Assert.Throws<ApiException>(() => new SplitSettings { Mode = "some" }.Validated());
        Assert.Equal("Неизвестный набор сервисов", Assert.Throws<ApiException>(() => new SplitSettings { Mode = "exclude", Services = ["icq"] }.Validated()).Message);
        Assert.StartsWith("Выберите EXE-файл приложения", Assert.Throws<ApiException>(() => new SplitSettings { Mode = "exclude", Applications = [@"C:\Games\game.exe"] }.Validated()).Message);
        Assert.Equal("Выберите хотя бы один сервис, приложение или домен", Assert.Throws<ApiException>(() => new SplitSettings { Mode = "include" }.Validated()).Message);
        Assert.Equal("Введите домен без https://, пути и порта", Assert.Throws<ApiException>(() => SplitSettings.NormalizeDomain("https://example.com/x")).Message);
        // The default mode is all.
        Assert.Equal("all", new SplitSettings().Validated().Mode);
    }

    /// <summary>
    /// Compares the three lists element by element. The constant hash code makes equality rest on
    /// Equals alone.
    /// </summary>
    sealed class ListsEqual : IEqualityComparer<(List<string>, List<string>, List<string>)>
    {
        public bool Equals((List<string>, List<string>, List<string>) a, (List<string>, List<string>, List<string>) b) =>
            a.Item1.SequenceEqual(b.Item1) && a.Item2.SequenceEqual(b.Item2) && a.Item3.SequenceEqual(b.Item3);
        public int GetHashCode((List<string>, List<string>, List<string>) value) => 0;
    }

    static JsonObject Config() => JsonNode.Parse(ProxyProfile.Parse("hy2://secret@vpn.example.net", "hysteria2").BuildConfiguration(IPAddress.Parse("203.0.113.7")))!.AsObject();
    static JsonArray Rules(JsonObject config) => config["routing"]!["rules"]!.AsArray();
    /// <summary>
    /// Returns the first rule whose given field is an array containing the value, or null when none
    /// does.
    /// </summary>
    static JsonNode? Rule(JsonObject config, string field, string value) =>
        Rules(config).FirstOrDefault(r => r![field] is JsonArray list && list.Any(v => (string)v! == value));

    [Fact]
    public void Apply_include_sends_the_selection_through_the_vpn_and_the_rest_directly()
    {
        var config = Config();
        // Include mode sends the selection to proxy, and the last rule sends the rest directly.
        new SplitSettings { Mode = "include", Services = ["claude", "discord"], Applications = ["Game.exe"], Domains = ["example.org"] }.Apply(config, 10900, "pw");
        Assert.Contains(config["outbounds"]!.AsArray(), o => (string)o!["tag"]! == "direct");
        Assert.Equal("proxy", (string)Rule(config, "process", "Game.exe")!["outboundTag"]!);
        // The selected service's executable is folded into the same process rule as the user's
        // application.
        Assert.Contains("Discord.exe", Rule(config, "process", "Game.exe")!["process"]!.AsArray().Select(v => (string)v!));
        Assert.Equal("proxy", (string)Rule(config, "domain", "domain:claude.ai")!["outboundTag"]!);
        Assert.Equal("proxy", (string)Rule(config, "domain", "domain:example.org")!["outboundTag"]!);
        Assert.Equal("proxy", (string)Rule(config, "ip", "160.79.104.0/23")!["outboundTag"]!);
        // With Russian-direct on by default, a direct process rule for stalcraft.exe appears even
        // though that service was not selected.
        Assert.Equal("direct", (string)Rule(config, "process", "stalcraft.exe")!["outboundTag"]!);
        Assert.Equal("direct", (string)Rules(config)[^1]!["outboundTag"]!);
        // A probe inbound is added with the given port and password.
        var probe = config["inbounds"]!.AsArray().Single(i => (string)i!["tag"]! == "dalveto-probe")!;
        Assert.Equal((10900, "pw"), ((int)probe["port"]!, (string)probe["settings"]!["accounts"]![0]!["pass"]!));
    }

    [Fact]
    public void Apply_exclude_sends_the_selection_directly_and_russian_services_with_their_own_dns()
    {
        var config = Config();
        // Exclude mode sends the selected service's process and domains directly and ends with a
        // catch-all proxy rule.
        new SplitSettings { Mode = "exclude", Services = ["stalcraft"] }.Apply(config, 10900, "pw");
        Assert.Equal("direct", (string)Rule(config, "process", "stalcraft.exe")!["outboundTag"]!);
        Assert.Equal("direct", (string)Rule(config, "domain", "domain:stalcraft.net")!["outboundTag"]!);
        Assert.Equal("proxy", (string)Rules(config)[^1]!["outboundTag"]!);
        // An unselected service gets no IP-range rule.
        Assert.Null(Rule(config, "ip", "160.79.104.0/23"));
        // The first Russian-direct domain gets a direct rule and is listed both on the direct DNS
        // server and on the fakedns server.
        var russian = "domain:" + RussianDirectRules.Domains[0];
        Assert.Equal("direct", (string)Rule(config, "domain", russian)!["outboundTag"]!);
        var servers = config["dns"]!["servers"]!.AsArray();
        var direct = servers.Single(s => (string?)s!["tag"] == "dalveto-dns-direct")!;
        Assert.Contains(russian, direct["domains"]!.AsArray().Select(v => (string)v!));
        Assert.Contains(russian, servers.Single(s => (string)s!["address"]! == "fakedns")!["domains"]!.AsArray().Select(v => (string)v!));
    }

    [Fact]
    public void Apply_leaves_a_full_tunnel_untouched_without_russian_direct()
    {
        var config = Config();
        var before = config.ToJsonString();
        // A full tunnel with Russian-direct off leaves the JSON byte for byte unchanged. With the
        // default settings, the catch-all rule still goes to proxy and no stalcraft process rule
        // is added.
        new SplitSettings { RussianDirect = false }.Apply(config, 10900, "pw");
        Assert.Equal(before, config.ToJsonString());
        new SplitSettings().Apply(config, 10900, "pw");
        Assert.Equal("proxy", (string)Rules(config)[^1]!["outboundTag"]!);
        Assert.Null(Rule(config, "process", "stalcraft.exe"));
    }

    /// <summary>
    /// Starts from the built-in catalog minus three ids, so those ids are absent from Services; the
    /// russian entry gets two top-level domains. The optional change runs last, so it can overwrite
    /// any field before serialization.
    /// </summary>
    internal static string Catalog(DateTimeOffset generated, TimeSpan life, Action<Dictionary<string, object>>? change = null, string? additional = null)
    {
        var services = SplitSettings.Catalog.Where(p => p.Id is not ("battlenet" or "antigravity" or "stalcraft"))
            .ToDictionary(p => p.Id, p => p.Id == "russian" ? ["ru", "xn--p1ai"] : p.Domains);
        var root = new Dictionary<string, object>
        {
            ["Schema"] = 1, ["AppId"] = "MivaVan.DALVETO", ["Purpose"] = "service-routes", ["Version"] = "2026.12-1",
            ["GeneratedAt"] = generated, ["ExpiresAt"] = generated + life, ["Services"] = services,
        };
        if (additional != null) root["AdditionalServices"] = JsonNode.Parse(additional)!;
        change?.Invoke(root);
        return JsonSerializer.Serialize(root);
    }

    [Fact]
    public void ServiceRules_for_merges_a_verified_catalog_into_the_builtin_domains()
    {
        using var signing = new Signing();
        var now = DateTimeOffset.UtcNow;
        // Generated an hour ago and valid for seven days, with extra domains given for the openai
        // id.
        var body = Signing.Bytes(Catalog(now.AddHours(-1), TimeSpan.FromDays(7), root => ((Dictionary<string, string[]>)root["Services"])["openai"] = ["openai.com", "extra-openai.example"]));
        var snapshot = ServiceRules.Verify(body, signing.Sign(body), signing.PublicKey, now);
        // For reads the private static field current. While it is unset, For returns the built-in
        // list it was given.
        var current = typeof(ServiceRules).GetField("current", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(["openai.com"], ServiceRules.For("openai", ["openai.com"]));
        // The finally block resets current to null so other tests see no catalog.
        current.SetValue(null, snapshot);
        try
        {
            // The merge keeps the built-in order, appends domains found only in the catalog and
            // skips ones already present.
            Assert.Equal(["openai.com", "chatgpt.com", "extra-openai.example"], ServiceRules.For("openai", ["openai.com", "chatgpt.com"]));
            Assert.Equal("2026.12-1", ServiceRules.Version);
        }
        finally { current.SetValue(null, null); }
    }

    [Fact]
    public void ServiceRules_verify_accepts_a_signed_catalog_and_reads_only_optional_additional_services()
    {
        using var signing = new Signing();
        var now = DateTimeOffset.UtcNow;
        // AdditionalServices can add an id missing from Services, but cannot extend an id that
        // Services already has.
        var body = Signing.Bytes(Catalog(now, TimeSpan.FromDays(7), additional: """{"stalcraft":["stalcraft.net"],"youtube":["evil.example"]}"""));
        var snapshot = ServiceRules.Verify(body, signing.Sign(body), signing.PublicKey, now);
        Assert.Equal(["stalcraft.net"], snapshot.Services["stalcraft"]);
        Assert.DoesNotContain("evil.example", snapshot.Services["youtube"]);
        Assert.False(snapshot.Services.ContainsKey("battlenet"));
    }

    [Fact]
    public void ServiceRules_verify_refuses_forged_foreign_stale_and_malformed_catalogs()
    {
        using var signing = new Signing();
        using var other = new Signing();
        var now = DateTimeOffset.UtcNow;
        // Signs with the right key unless another is given, verifies against the right public key
        // and returns the refusal message.
        string Refused(string json, Signing? by = null)
        {
            var body = Signing.Bytes(json);
            return Assert.Throws<ApiException>(() => ServiceRules.Verify(body, (by ?? signing).Sign(body), signing.PublicKey, now)).Message;
        }
        // Signed by a different key. The next two change AppId or Purpose.
        Assert.Equal("Подпись правил не прошла проверку", Refused(Catalog(now, TimeSpan.FromDays(1)), other));
        Assert.Equal("Неизвестный каталог правил", Refused(Catalog(now, TimeSpan.FromDays(1), r => r["AppId"] = "Other.App")));
        Assert.Equal("Неизвестный каталог правил", Refused(Catalog(now, TimeSpan.FromDays(1), r => r["Purpose"] = "updates")));
        // Generated two days ago with a one-day life. The next case asks for a 32-day life, which
        // is also refused as stale.
        Assert.Equal("Каталог правил устарел", Refused(Catalog(now.AddDays(-2), TimeSpan.FromDays(1))));
        Assert.Equal("Каталог правил устарел", Refused(Catalog(now, TimeSpan.FromDays(32))));
        // An upper-case domain is refused, and so is the domain in the following case. Removing a
        // required service makes the catalog incomplete.
        Assert.Equal("Некорректный домен сервиса", Refused(Catalog(now, TimeSpan.FromDays(1), r => ((Dictionary<string, string[]>)r["Services"])["github"] = ["GitHub.com"])));
        Assert.Equal("Некорректный домен сервиса", Refused(Catalog(now, TimeSpan.FromDays(1), r => ((Dictionary<string, string[]>)r["Services"])["github"] = ["api.mivavan.ru"])));
        Assert.Equal("Каталог сервисов неполон", Refused(Catalog(now, TimeSpan.FromDays(1), r => ((Dictionary<string, string[]>)r["Services"]).Remove("github"))));
    }
}
