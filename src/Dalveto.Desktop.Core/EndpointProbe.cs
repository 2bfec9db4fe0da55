/*
 * Works out which host, port and transport to test for a profile and measures how long that host
 * takes to answer. AWG configs read their endpoint and always use UDP; other formats are parsed as
 * proxy links, where vless maps to tcp and the rest to udp. Measure times a TCP connect or an ICMP
 * echo, and any failure becomes a null Ms.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Dalveto.Desktop.Core;

/// <summary>Узел профиля: хост, порт и транспорт; одинаковые цели проверяются один раз.</summary>
public sealed record ProbeTarget(string Host, int Port, string Transport);

public sealed record ProbeResult(string Transport, long? Ms)
{
    public bool Failed => Ms is null;
    /// <summary>
    /// For example, a tcp result of 42 ms reads "TCP · 42 мс"; any other transport reads as "Узел".
    /// </summary>
    public string Text => Ms is { } ms ? (Transport == "tcp" ? "TCP" : "Узел") + $" · {ms} мс" : "Пинг не отвечает";
}

/// <summary>Доступность серверов из текущей сети до подключения DALVETO.</summary>
public static class EndpointProbe
{
    public static ProbeTarget? Target(VpnProfile profile)
    {
        try
        {
            if (profile.Format == "awg-conf")
            {
                var endpoint = new Uri("udp://" + AwgConfiguration.Parse(profile.Payload).Endpoint);
                return new(endpoint.DnsSafeHost, endpoint.Port, "udp");
            }
            var proxy = ProxyProfile.Parse(profile.Payload, profile.Protocol);
            return new(proxy.Host, proxy.Port, proxy.Protocol == "vless" ? "tcp" : "udp");
        }
        catch (ApiException) { return null; }
    }

    /// <summary>TCP-подключение для VLESS, ICMP-эхо до узла для UDP-транспортов.</summary>
    public static async Task<ProbeResult> Measure(ProbeTarget target, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            if (target.Transport == "tcp")
            {
                using var client = new TcpClient();
                await client.ConnectAsync(target.Host, target.Port, ct);
                // Reports at least 1 ms, so a very fast connect never shows as 0.
                return new(target.Transport, Math.Max(1, clock.ElapsedMilliseconds));
            }
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(target.Host, TimeSpan.FromSeconds(3), cancellationToken: ct);
            // The echo waits three seconds; any status other than Success counts as no answer.
            return new(target.Transport, reply.Status == IPStatus.Success ? Math.Max(1, reply.RoundtripTime) : null);
        }
        catch (Exception ex) when (ex is SocketException or PingException) { return new(target.Transport, null); }
    }
}
