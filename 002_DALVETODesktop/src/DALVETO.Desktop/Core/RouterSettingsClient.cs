namespace Dalveto.Desktop.Core;

public sealed record SiteCheckResult(string Host,SiteRoute Route,string Source){public string RouteLabel=>Route!=default?"напрямую":"через VPN";}
