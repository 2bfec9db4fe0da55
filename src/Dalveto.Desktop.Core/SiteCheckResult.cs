/*
 * Says whether a checked host goes through the VPN or directly.
 */
namespace Dalveto.Desktop.Core;

public enum SiteRoute { Vpn, Direct }

public sealed record SiteCheckResult(string Host,SiteRoute Route,string? Source){public string RouteLabel=>Route==SiteRoute.Direct?"напрямую":"через VPN";}
