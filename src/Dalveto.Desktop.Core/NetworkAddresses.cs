/*
 * Records hold address, route-probe and route-entry results, with derived checks for whether an
 * IPv4 address is duplicated, usable as a source, or probed onto an expected interface.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Dalveto.Desktop.Core;

public sealed record NetworkAddressInfo(
    string Address, int PrefixLength, string DadState, bool? SkipAsSource, uint QueryError = 0)
{
    public bool DuplicateV4 =>
        DadState == "Duplicate" && IPAddress.TryParse(Address, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork;
    public bool UsableV4 => IPAddress.TryParse(Address, out var ip) &&
        ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip) && !ip.Equals(IPAddress.Any) &&
        !ip.Equals(IPAddress.Broadcast) && !Address.StartsWith("169.254.", StringComparison.Ordinal) &&
        DadState == "Preferred" && SkipAsSource != true;
}
public sealed record RouteProbeInfo(
    string Destination, string Scope, uint Error, uint? InterfaceIndex, string? Source, string? Prefix)
{
    /// <summary>
    /// A null InterfaceIndex never matches; Error 0 with index 7 matches expected 7.
    /// </summary>
    public bool Matches(uint expected) => Error == 0 && InterfaceIndex == expected;
}
public sealed record RouteEntryInfo(string Prefix, uint Error, uint? InterfaceIndex, uint? Metric);
