/*
 * Tests SiteCheck, which tells for a host whether its traffic goes through the VPN or directly,
 * and why. NormalizeHost first reduces user input to a bare host. Route returns the route and a
 * source label, and Explain turns that result plus the settings into a sentence naming the mode.
 */
namespace Dalveto.Desktop.Core.Tests;

public class SiteCheckTests
{
    [Fact]
    public void RussianDirect_routes_a_listed_domain_and_its_subdomains_directly()
    {
        // Default settings have the Russian-direct list switched on.
        var split = new SplitSettings();
        Assert.Equal(SiteRoute.Direct, SiteCheck.Route("yandex.ru", split).Route);
        var sub = SiteCheck.Route("https://music.yandex.ru/path", split);
        Assert.Equal((SiteRoute.Direct, RussianDirectRules.Label), (sub.Route, sub.Source));
        // Suffix matching happens only at a dot boundary: a name that merely ends in the same
        // letters goes through the VPN.
        Assert.Equal(SiteRoute.Vpn, SiteCheck.Route("notyandex.ru", split).Route);
        // With the list switched off, the same domain goes through the VPN in the default full
        // mode.
        Assert.Equal(SiteRoute.Vpn, SiteCheck.Route("yandex.ru", new SplitSettings { RussianDirect = false }).Route);
    }
}

public class SiteCheckModesTests
{
    /// <summary>
    /// Input is lower-cased and trimmed, an IDN becomes punycode, and an IPv6 URL loses its
    /// brackets and port.
    /// </summary>
    [Theory]
    [InlineData("https://www.YouTube.com/watch?v=1", "www.youtube.com")]
    [InlineData("  пример.рф  ", "xn--e1afmkfd.xn--p1ai")]
    [InlineData("http://[2001:db8::1]:8080/", "2001:db8::1")]
    [InlineData("160.79.104.10", "160.79.104.10")]
    public void NormalizeHost_reads_urls_idn_and_ip_addresses(string input, string host) => Assert.Equal(host, SiteCheck.NormalizeHost(input));

    /// <summary>
    /// Empty input, a non-web scheme, localhost and a scheme without a host all throw ApiException.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("ftp://example.com")]
    [InlineData("localhost")]
    [InlineData("https://")]
    public void NormalizeHost_refuses_what_is_not_a_site(string input) => Assert.Throws<ApiException>(() => SiteCheck.NormalizeHost(input));

    [Fact]
    public void Route_and_explain_follow_each_mode()
    {
        // The default mode sends everything through the VPN, and the source is null because no
        // rule matched.
        var all = new SplitSettings { RussianDirect = false };
        var full = SiteCheck.Route("youtube.com", all);
        Assert.Equal((SiteRoute.Vpn, null, "youtube.com — через VPN: режим «Весь трафик через VPN»."), (full.Route, full.Source, SiteCheck.Explain(full, all)));

        var include = new SplitSettings { Mode = "include", Services = ["youtube", "claude"], RussianDirect = false };
        var video = SiteCheck.Route("https://m.youtube.com", include);
        Assert.Equal((SiteRoute.Vpn, "сервис «YouTube»"), (video.Route, video.Source));
        Assert.Equal("m.youtube.com — через VPN: совпадает сервис «YouTube», режим «VPN только для выбранного».", SiteCheck.Explain(video, include));
        var other = SiteCheck.Route("example.com", include);
        Assert.Equal(SiteRoute.Direct, other.Route);
        Assert.Equal("example.com — напрямую: не входит в выбранные сервисы и домены, режим «VPN только для выбранного».", SiteCheck.Explain(other, include));
        // An IP address inside a selected service's IP range matches that service.
        Assert.Equal((SiteRoute.Vpn, "диапазон IP сервиса Claude"), (SiteCheck.Route("160.79.104.10", include).Route, SiteCheck.Route("160.79.104.10", include).Source));

        // In exclude mode a host under the user's own domain goes directly, and everything else
        // goes through the VPN.
        var exclude = new SplitSettings { Mode = "exclude", Domains = ["example.org"], RussianDirect = false };
        var own = SiteCheck.Route("docs.example.org", exclude);
        Assert.Equal((SiteRoute.Direct, "ваш домен example.org"), (own.Route, own.Source));
        Assert.Equal("docs.example.org — напрямую: совпадает ваш домен example.org, а режим «VPN для всего, кроме выбранного».", SiteCheck.Explain(own, exclude));
        var rest = SiteCheck.Route("example.net", exclude);
        Assert.Equal("example.net — через VPN: не входит в выбранное, а режим «VPN для всего, кроме выбранного».", SiteCheck.Explain(rest, exclude));
    }
}
