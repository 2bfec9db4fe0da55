namespace Dalveto.Desktop.Core.Tests;

public class SiteCheckTests
{
    [Fact]
    public void RussianDirect_routes_a_listed_domain_and_its_subdomains_directly()
    {
        var split = new SplitSettings();
        Assert.Equal(SiteRoute.Direct, SiteCheck.Route("yandex.ru", split).Route);
        var sub = SiteCheck.Route("https://music.yandex.ru/path", split);
        Assert.Equal((SiteRoute.Direct, RussianDirectRules.Label), (sub.Route, sub.Source));
        Assert.Equal(SiteRoute.Vpn, SiteCheck.Route("notyandex.ru", split).Route);
        Assert.Equal(SiteRoute.Vpn, SiteCheck.Route("yandex.ru", new SplitSettings { RussianDirect = false }).Route);
    }
}
