/*
 * Checks desktop helpers. SpeedHistory turns cumulative byte counters into a chart curve.
 * ErrorCard builds the wording for a busy key. KeyGuard consults the server only for a shared-key
 * protocol and reads every unclear answer as "not busy". EndpointProbe finds the host, port and
 * transport in each payload format. SupportReport puts the user's comment first and stays within
 * MaxReport.
 */
namespace Dalveto.Desktop.Core.Tests;

public class DesktopRulesTests
{
    static readonly DateTimeOffset T0 = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void SpeedHistory_gives_the_chart_a_curve_inside_its_box_ending_at_the_right_edge()
    {
        var speed = new SpeedHistory(TimeSpan.FromSeconds(40));
        // With no samples there is no curve.
        Assert.Null(speed.Curve(T0, 300, 60, true, speed.Peak));
        long rx = 0;
        // The counters are cumulative and grow alternately by 100,000 and 300,000. The rate is
        // therefore taken from differences and alternates as well.
        for (var i = 0; i <= 20; i++) speed.Add(T0.AddSeconds(i), rx += i % 2 == 0 ? 100_000 : 300_000, 0);
        var curve = speed.Curve(T0.AddSeconds(20), 300, 60, true, speed.Peak)!;
        // The 21 samples give a curve that starts 19 s back, not 20. Its x is 300 − 19/40 × 300 =
        // 157.5, and the last point lands on the right edge at 300.
        Assert.Equal(300 - 19.0 / 40 * 300, curve.Start.X, 6);
        Assert.Equal(300, curve.Segments[^1].End.X, 6);
        Assert.All(curve.Segments, s => Assert.InRange(s.End.Y, 0, 60));
        // The peak rate reaches the top of the box (y = 0).
        Assert.Contains(curve.Segments, s => s.End.Y == 0);
        var up = speed.Curve(T0.AddSeconds(20), 300, 60, false, speed.Peak)!;
        // Upload never moved, so every point of its curve lies on the bottom edge (y = 60).
        Assert.All(up.Segments, s => Assert.Equal(60, s.End.Y));
        // A box of zero width yields no curve.
        Assert.Null(speed.Curve(T0.AddSeconds(20), 0, 60, true, speed.Peak));
    }

    [Fact]
    public void ErrorCard_for_a_busy_key_says_which_protocols_remain()
    {
        // The action names the available protocols other than the busy one. When only awg31 is
        // available, it asks the user to disconnect the other device.
        var card = ErrorCard.Create(ErrorKind.KeyBusy, null, "AmneziaWG 3.1", ["awg31", "vless", "hysteria2"], true);
        Assert.Equal(ErrorKind.KeyBusy, card.Kind);
        Assert.Equal(KeyGuard.Message("AmneziaWG 3.1"), card.Detail);
        Assert.Equal("Можно подключиться через VLESS Reality или Hysteria2", card.Action);
        Assert.Equal("Отключите VPN на другом устройстве и повторите", ErrorCard.Create(ErrorKind.KeyBusy, protocol: "AmneziaWG 3.1", available: ["awg31"], keyBusy: true).Action);
        Assert.Equal(ErrorKind.Blocked, ErrorCard.Create(ErrorKind.Blocked, "Связь потеряна").Kind);
    }

    [Fact]
    public async Task KeyGuard_asks_the_server_only_for_a_shared_key()
    {
        var busy = true;
        // The handler reads busy on every request, so changing it changes the next answer.
        var server = new FakeServer(_ => FakeServer.Json($$"""{"busy":{{(busy ? "true" : "false")}},"checked":true}"""));
        var api = server.Api();
        // Only awg31 triggers a request to /v1/tunnel/check. The vless call adds no request, so
        // the list stays at one.
        Assert.True(await KeyGuard.Busy(api, "awg31", KeyUsage.Default, default));
        Assert.Equal("/v1/tunnel/check", server.Requests.Single().Path);
        Assert.False(await KeyGuard.Busy(api, "vless", KeyUsage.Default, default));
        Assert.Single(server.Requests);
        busy = false;
        Assert.False(await KeyGuard.Busy(api, "awg31", KeyUsage.Default, default));
        // An unchecked answer, a network failure, a 404, a 429 and a non-JSON body all count as
        // "not busy". Only a 401 is raised.
        var unchecked_ = new FakeServer(_ => FakeServer.Json("""{"busy":true,"checked":false}"""));
        Assert.False(await KeyGuard.Busy(unchecked_.Api(), "awg31", KeyUsage.Default, default));
        Assert.False(await KeyGuard.Busy(new FakeServer(_ => throw new HttpRequestException()).Api(), "awg31", KeyUsage.Default, default));
        foreach (var cannotSay in new[] { FakeServer.Json("{}", System.Net.HttpStatusCode.NotFound), FakeServer.Json("{}", System.Net.HttpStatusCode.TooManyRequests), FakeServer.Json("<html>") })
            Assert.False(await KeyGuard.Busy(new FakeServer(_ => cannotSay).Api(), "awg31", KeyUsage.Default, default));
        await Assert.ThrowsAsync<ApiException>(() => KeyGuard.Busy(new FakeServer(_ => FakeServer.Json("{}", System.Net.HttpStatusCode.Unauthorized)).Api(), "awg31", KeyUsage.Default, default));
    }

    [Fact]
    public void EndpointProbe_reads_the_server_of_each_payload_kind()
    {
        var key = Convert.ToBase64String(new byte[32]);
        var awg = new VpnProfile { Id = "awg31", Protocol = "awg31", Format = "awg-conf",
            Payload = $"[Interface]\nPrivateKey = {key}\nAddress = 10.0.0.2/32\nDNS = 1.1.1.1\n[Peer]\nPublicKey = {key}\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = node.example.net:51820" };
        var vless = new VpnProfile { Id = "vless", Protocol = "vless", Format = "uri",
            Payload = "vless://11111111-1111-4111-8111-111111111111@edge.example.net:8443?security=reality&pbk=" + new string('A', 43) };
        var hysteria = new VpnProfile { Id = "hysteria2", Protocol = "hysteria2", Format = "uri", Payload = "hysteria2://secret@edge.example.net" };
        // The AmneziaWG endpoint is probed over UDP and vless over TCP. Hysteria2 without a port
        // gets 443 over UDP. A link that cannot be parsed yields null.
        Assert.Equal(new ProbeTarget("node.example.net", 51820, "udp"), EndpointProbe.Target(awg));
        Assert.Equal(new ProbeTarget("edge.example.net", 8443, "tcp"), EndpointProbe.Target(vless));
        Assert.Equal(new ProbeTarget("edge.example.net", 443, "udp"), EndpointProbe.Target(hysteria));
        Assert.Null(EndpointProbe.Target(new VpnProfile { Id = "vless", Protocol = "vless", Format = "uri", Payload = "not a link" }));
        // TCP results are labelled "TCP", and UDP results as the node. A null time means no
        // answer.
        Assert.Equal(("TCP · 45 мс", "Узел · 24 мс", "Пинг не отвечает"),
            (new ProbeResult("tcp", 45).Text, new ProbeResult("udp", 24).Text, new ProbeResult("udp", null).Text));
    }

    [Fact]
    public void SupportReport_with_puts_the_users_words_first_and_stays_within_its_bound()
    {
        var report = string.Join("\n", Enumerable.Range(0, 10_000).Select(i => $"line {i:00000}"));
        // The comment is trimmed and placed first under its heading. The report is cut from the
        // front, so it still ends at the last line and the total fits MaxReport. A blank comment
        // gives exactly Tail(report).
        var sent = SupportReport.With(report, "  Не подключается  " + new string('!', 2000));
        Assert.True(sent.Length <= SupportReport.MaxReport);
        Assert.StartsWith("Комментарий пользователя:\nНе подключается", sent);
        Assert.EndsWith("line 09999", sent);
        Assert.Equal(SupportReport.Tail(report), SupportReport.With(report, " "));
    }
}
