/*
 * Checks how AmneziaWG configuration text and vless or hysteria2 links become profiles, and which
 * inputs they refuse. Once parsed, a profile is rendered in several ways. These are normalised
 * configuration text, text with a resolved endpoint, UAPI lines plus addresses for a bridge, and a
 * JSON engine configuration with either a tun or a SOCKS inbound. The Awg helper builds one valid
 * template, and each test varies it through its parameters.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Dalveto.Desktop.Core.Tests;

public class ConnectProfilesTests
{
    /// <summary>
    /// The two keys are distinct 32-byte values, so the output shows which key landed where.
    /// </summary>
    static readonly string Key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
    static readonly string PeerKey = Convert.ToBase64String(Enumerable.Range(101, 32).Select(i => (byte)i).ToArray());

    /// <summary>
    /// The template carries a comment line and an empty PresharedKey, both of which parsing must
    /// drop. Extra interface lines are inserted just before [Peer].
    /// </summary>
    static string Awg(string extraInterface = "", string allowed = "0.0.0.0/0, ::/0", string peerKey = "") => $"""
        # профиль
        [Interface]
        PrivateKey = {Key}
        Address = 10.8.0.2/32
        DNS = 1.1.1.1, 8.8.8.8
        Jc = 4
        H1 = 1234567
        {extraInterface}
        [Peer]
        PublicKey = {(peerKey == "" ? PeerKey : peerKey)}
        PresharedKey =
        AllowedIPs = {allowed}
        Endpoint = vpn.example.net:51820
        PersistentKeepalive = 25
        """;

    [Fact]
    public void Awg_parse_normalises_a_valid_configuration()
    {
        // CRLF input is accepted, but the normalised text uses "\n". The private key never appears
        // in ToString.
        var config = AwgConfiguration.Parse(Awg().Replace("\n", "\r\n"));
        Assert.Equal("vpn.example.net:51820", config.Endpoint);
        Assert.Equal(new[] { IPAddress.Parse("1.1.1.1"), IPAddress.Parse("8.8.8.8") }, config.DnsServers);
        Assert.StartsWith("[Interface]\nPrivateKey = " + Key + "\nAddress = 10.8.0.2/32\n", config.Text);
        Assert.DoesNotContain("PresharedKey", config.Text);
        Assert.DoesNotContain("#", config.Text);
        Assert.Contains("\n[Peer]\nPublicKey = " + PeerKey + "\n", config.Text);
        Assert.DoesNotContain(Key, config.ToString());
    }

    [Theory]
    [InlineData("Table = off", "неподдерживаемый параметр")]
    [InlineData("[Interface]", "Некорректный профиль AmneziaWG")]
    [InlineData("MTU = 100", "Некорректный профиль AmneziaWG")]
    [InlineData("Jmin = 70000", "Некорректный профиль AmneziaWG")]
    [InlineData("I1 = <x 12>", "Некорректный профиль AmneziaWG")]
    public void Awg_parse_refuses_what_the_engine_must_not_receive(string extra, string message)
    {
        // Each value is inserted into [Interface]. The cases are an unsupported option, a second
        // [Interface] header, MTU 100, Jmin 70000 and a malformed I1 value. Every one must make
        // Parse throw.
        Assert.Contains(message, Assert.Throws<ApiException>(() => AwgConfiguration.Parse(Awg(extra))).Message);
    }

    [Fact]
    public void Awg_parse_refuses_a_split_tunnel_and_a_bad_key()
    {
        Assert.Equal("Пока поддерживается только полный туннель AmneziaWG",
            Assert.Throws<ApiException>(() => AwgConfiguration.Parse(Awg(allowed: "10.0.0.0/8"))).Message);
        Assert.Throws<ApiException>(() => AwgConfiguration.Parse(Awg(peerKey: Convert.ToBase64String(new byte[16]))));
        Assert.Throws<ApiException>(() => AwgConfiguration.Parse(Awg(peerKey: "not-base64!")));
    }

    [Fact]
    public void Awg_endpoint_and_bridge_use_the_resolved_address()
    {
        var config = AwgConfiguration.Parse(Awg("RandomTrailers = on"));
        // An IPv6 endpoint is written in brackets and keeps the original port 51820.
        Assert.Contains("Endpoint = [2001:db8::5]:51820", config.WithEndpoint(IPAddress.Parse("2001:db8::5")));
        var bridge = config.ForBridge(IPAddress.Parse("203.0.113.7"), "secret");
        // Base64 keys become lowercase hex. Interface options such as jc and random_trailers come
        // before public_key.
        var lines = bridge.Uapi.TrimEnd('\n').Split('\n');
        Assert.Equal("private_key=" + Convert.ToHexString(Convert.FromBase64String(Key)).ToLowerInvariant(), lines[0]);
        Assert.Contains("random_trailers=true", lines);
        Assert.Contains("jc=4", lines);
        var peer = Array.IndexOf(lines, "public_key=" + Convert.ToHexString(Convert.FromBase64String(PeerKey)).ToLowerInvariant());
        Assert.True(peer > Array.IndexOf(lines, "jc=4"));
        // The sort only places endpoint first and allowed_ip second, so the comparison ignores
        // where the peer lines fall. The endpoint uses the resolved IPv4 address instead of the
        // host name.
        Assert.Equal(["endpoint=203.0.113.7:51820", "allowed_ip=0.0.0.0/0", "allowed_ip=::/0", "persistent_keepalive_interval=25"],
            lines[(peer + 1)..].OrderBy(l => l.StartsWith("allowed") ? 1 : l.StartsWith("endpoint") ? 0 : 2).ToArray());
        // The /32 prefix is stripped from the address, and DNS servers come back as strings.
        Assert.Equal(["10.8.0.2"], bridge.Addresses);
        Assert.Equal(["1.1.1.1", "8.8.8.8"], bridge.Dns);
    }

    static readonly string Pbk = new('A', 43);
    /// <summary>
    /// The link ends with an empty pbk= so that each test appends its own key. Pbk is 43
    /// characters, while "short" is refused.
    /// </summary>
    const string Vless = "vless://11111111-1111-4111-8111-111111111111@vpn.example.net:8443?security=reality&sni=www.example.com&pbk=";

    [Fact]
    public void Proxy_parse_accepts_reality_and_hysteria2_links()
    {
        var reality = ProxyProfile.Parse(Vless + Pbk + "&sid=ab12&flow=xtls-rprx-vision", "vless");
        Assert.Equal(("vless", "vpn.example.net", 8443, "www.example.com"), (reality.Protocol, reality.Host, reality.Port, reality.TlsServerName));
        // The hy2 scheme parses as hysteria2 and the port defaults to 443. The IPv6 host is bare
        // in Host and bracketed in Endpoint. The percent-encoded password stays out of ToString.
        var hysteria = ProxyProfile.Parse("hy2://pass%20word@[2001:db8::9]?sni=edge.example.com", "hysteria2");
        Assert.Equal(("hysteria2", "2001:db8::9", 443, "[2001:db8::9]:443"), (hysteria.Protocol, hysteria.Host, hysteria.Port, hysteria.Endpoint));
        Assert.DoesNotContain("pass", hysteria.ToString());
    }

    [Fact]
    public void Proxy_parse_refuses_insecure_tls_other_transports_and_a_foreign_protocol()
    {
        // Flags that skip certificate checks are refused for both protocols. A ws transport, a
        // vless link parsed as hysteria2, a short pbk and a user that is not a GUID are refused
        // too.
        Assert.Contains("проверку сертификата", Assert.Throws<ApiException>(() => ProxyProfile.Parse("hy2://secret@vpn.example.net?insecure=1", "hysteria2")).Message);
        Assert.Throws<ApiException>(() => ProxyProfile.Parse(Vless + Pbk + "&allowInsecure=1", "vless"));
        Assert.Equal("Этот транспорт пока не поддерживается внутри DALVETO", Assert.Throws<ApiException>(() => ProxyProfile.Parse(Vless + Pbk + "&type=ws", "vless")).Message);
        Assert.Throws<ApiException>(() => ProxyProfile.Parse(Vless + Pbk, "hysteria2"));
        Assert.Throws<ApiException>(() => ProxyProfile.Parse(Vless + "short", "vless"));
        Assert.Throws<ApiException>(() => ProxyProfile.Parse("vless://not-a-guid@vpn.example.net?security=reality&pbk=" + Pbk, "vless"));
    }

    [Fact]
    public void Proxy_configuration_has_the_tun_inbound_or_the_socks_test_inbound()
    {
        var profile = ProxyProfile.Parse(Vless + Pbk, "vless");
        // The outbound points at the resolved address, not the host name. The tun inbound uses
        // ProxyProfile.AdapterName.
        var tun = JsonNode.Parse(profile.BuildConfiguration(IPAddress.Parse("203.0.113.7")))!;
        Assert.Equal("tun", (string)tun["inbounds"]![0]!["protocol"]!);
        Assert.Equal(ProxyProfile.AdapterName, (string)tun["inbounds"]![0]!["settings"]!["name"]!);
        var outbound = tun["outbounds"]![0]!;
        Assert.Equal(("proxy", "vless", "203.0.113.7", 8443), ((string)outbound["tag"]!, (string)outbound["protocol"]!,
            (string)outbound["settings"]!["vnext"]![0]!["address"]!, (int)outbound["settings"]!["vnext"]![0]!["port"]!));
        Assert.Equal("www.example.com", (string)outbound["streamSettings"]!["realitySettings"]!["serverName"]!);
        var socks = JsonNode.Parse(profile.BuildConfiguration(IPAddress.Parse("203.0.113.7"), false, 10808))!["inbounds"]![0]!;
        Assert.Equal(("socks", "127.0.0.1", 10808), ((string)socks["protocol"]!, (string)socks["listen"]!, (int)socks["port"]!));
    }
}
