/*
 * Exercises the background checks that run beside a live tunnel and the pieces that decide whether
 * a tunnel is up. BackgroundProfileCheck is polled against a fake profile fetch: a final verdict
 * is thrown as ApiException from Poll, while deferred or offline results only keep it fetching.
 * BackgroundInternetCheck returns null from Poll until its probe finishes, then returns the probe
 * result. TunnelCounters, TunnelNetworkSnapshot and TunnelReadiness are fed hand-built data,
 * including the wait that re-reads a snapshot until routes are ready or its time budget runs out.
 */
namespace Dalveto.Desktop.Core.Tests;

public class SessionMonitorTests
{
    /// <summary>
    /// Called with no profiles, this gives a bundle in which the watched profile is missing.
    /// </summary>
    static ProfileBundle Bundle(params VpnProfile[] profiles) => new(new Owner(1, "u"), [], profiles.ToList(), []);
    static VpnProfile Profile(DateTimeOffset expires) => new() { Id = "awg31", Protocol = "awg31", ExpiresAt = expires };

    /// <summary>
    /// Polls every 10 ms, at most 300 times (about 3 s), until the counter reaches wanted. Fetches
    /// run in the background, so the counter is re-read after each poll and returned for the caller
    /// to check.
    /// </summary>
    static async Task<int> PollUntil(BackgroundProfileCheck check, Func<int> requests, int wanted)
    {
        for (var i = 0; i < 300 && requests() < wanted; i++) { check.Poll(); await Task.Delay(10); }
        return requests();
    }

    [Fact]
    public void Profile_check_ends_the_tunnel_when_the_subscription_expires()
    {
        // An expiry one second in the past makes the very first Poll throw, with the unauthorized
        // flag set.
        using var check = new BackgroundProfileCheck(_ => Task.FromResult(Bundle()), "awg31", DateTimeOffset.UtcNow.AddSeconds(-1));
        var error = Assert.Throws<ApiException>(check.Poll);
        Assert.Equal(("Подписка закончилась. Туннель отключён", true), (error.Message, error.Unauthorized));
    }

    [Fact]
    public async Task Profile_check_ends_the_tunnel_when_the_profile_is_revoked_or_expired_on_the_server()
    {
        // Both a bundle without the profile and one holding it expired a minute ago must end with
        // the revoked message.
        foreach (var bundle in new[] { Bundle(), Bundle(Profile(DateTimeOffset.UtcNow.AddMinutes(-1))) })
        {
            // The extra TimeSpan.Zero argument lets fetching start at once. The waiting case below
            // omits it, and its Poll makes no request.
            using var check = new BackgroundProfileCheck(_ => Task.FromResult(bundle), "awg31", DateTimeOffset.UtcNow.AddDays(1), TimeSpan.Zero);
            // The verdict comes from a later Poll, after the background fetch has finished, so the
            // loop keeps polling until Poll throws.
            var error = await Assert.ThrowsAsync<ApiException>(async () => { for (var i = 0; i < 300; i++) { check.Poll(); await Task.Delay(10); } });
            Assert.Equal("Доступ к профилю отозван. Туннель отключён", error.Message);
        }
    }

    [Fact]
    public async Task Profile_check_defers_an_incomplete_profile_and_waits_out_network_errors()
    {
        var requests = 0;
        var incomplete = Bundle() with { IncompleteProfiles = ["vless"] };
        // A bundle that lists the vless protocol as incomplete does not end the tunnel. The check
        // keeps fetching, at least three times.
        using var deferred = new BackgroundProfileCheck(_ => { requests++; return Task.FromResult(incomplete); }, "6565f0e1a2b3c4d5e6f7a8b9", DateTimeOffset.UtcNow.AddDays(1), TimeSpan.Zero, "vless");
        Assert.True(await PollUntil(deferred, () => requests, 3) >= 3);
        var failures = 0;
        // An ApiException whose third flag marks it transient never surfaces from Poll. Polling
        // continues and the fetch is repeated.
        using var offline = new BackgroundProfileCheck(_ => { failures++; throw new ApiException("Нет связи с DALVETO", false, true); }, "awg31", DateTimeOffset.UtcNow.AddDays(1), TimeSpan.Zero);
        Assert.True(await PollUntil(offline, () => failures, 3) >= 3);
        var later = 0;
        using var waiting = new BackgroundProfileCheck(_ => { later++; return Task.FromResult(Bundle()); }, "awg31", DateTimeOffset.UtcNow.AddDays(1));
        // Without the zero argument, the first Poll makes no request.
        waiting.Poll();
        Assert.Equal(0, later);
    }

    [Fact]
    public async Task Internet_check_paces_probes_by_their_result()
    {
        var calls = 0;
        var pass = true;
        using var check = new BackgroundInternetCheck(_ => { calls++; return Task.FromResult((pass, "http-204", 40L)); });
        // The first Poll only starts the probe and returns null because it has not finished.
        Assert.Null(check.Poll());
        (bool Success, string Reason, long Latency)? result = null;
        for (var i = 0; i < 200 && result is null; i++) { await Task.Delay(10); result = check.Poll(); }
        Assert.Equal((true, "http-204", 40L), result);
        // The finished result is returned once from a single probe call, and no probe is left
        // pending.
        Assert.Equal(1, calls);
        Assert.False(check.Pending);
        var failing = 0;
        // A probe that throws is reported as the result (false, "probe-error", 0).
        using var retry = new BackgroundInternetCheck(_ => { failing++; throw new HttpRequestException(); });
        retry.Poll();
        result = null;
        for (var i = 0; i < 200 && result is null; i++) { await Task.Delay(10); result = retry.Poll(); }
        Assert.Equal((false, "probe-error", 0L), result);
        Assert.Equal(1, failing);
        // Waiting 2.1 s and polling again must start a second call, so a failed probe is repeated
        // after a pause no longer than that.
        await Task.Delay(2100);
        retry.Poll();
        for (var i = 0; i < 100 && failing < 2; i++) await Task.Delay(10);
        Assert.Equal(2, failing);
    }

    [Fact]
    public void Counters_sum_peers_and_refuse_an_engine_error()
    {
        // Counters from two peers are summed: rx 100 + 200 = 300, tx 30 + 40 = 70, handshake
        // 1700000100. A negative count, a line without '=' and errno=0 change nothing.
        Assert.Equal(new TunnelCounters(300, 70, 1700000100),
            TunnelCounters.Parse(["rx_bytes=100", "tx_bytes=30", "last_handshake_time_sec=1700000000", "rx_bytes=200", "tx_bytes=40", "last_handshake_time_sec=1700000100", "rx_bytes=-5", "junk", "errno=0"]));
        // A non-zero errno throws even when valid counts come before it.
        Assert.Throws<ApiException>(() => TunnelCounters.Parse(["rx_bytes=1", "errno=2"]));
    }

    /// <summary>
    /// The baseline address: preferred DAD state and not marked skip-as-source.
    /// </summary>
    static readonly NetworkAddressInfo Good = new("10.8.0.2", 32, "Preferred", false);
    /// <summary>
    /// Two system probes to different targets report the chosen interface index and an error code.
    /// The adapter probe always reports index 7, the snapshot's interface index.
    /// </summary>
    static RouteProbeInfo[] Probes(uint index, uint error = 0) =>
        [new("9.9.9.9", "system", error, index, null, null), new("149.112.112.112", "system", error, index, null, null), new("9.9.9.9", "adapter", 0, 7, null, null)];
    static TunnelNetworkSnapshot Snapshot(NetworkAddressInfo address, RouteProbeInfo[] probes, string status = "Up") =>
        new("DALVETO-AWG", 7, status, [address], probes, []);

    [Fact]
    public void Network_snapshot_is_ready_only_with_a_usable_address_and_both_routes_through_the_adapter()
    {
        // Routes are ready when both system probes choose interface 7.
        Assert.True(Snapshot(Good, Probes(7)).RoutesReady);
        Assert.False(Snapshot(Good, Probes(7), "Down").AddressReady);
        // A tentative DAD state or a 169.254 link-local address makes the address not ready.
        Assert.False(Snapshot(Good with { DadState = "Tentative" }, Probes(7)).AddressReady);
        Assert.False(Snapshot(Good with { Address = "169.254.1.2" }, Probes(7)).AddressReady);
        // Address readiness ignores the probes: with index 3 the address is ready but the routes
        // are not.
        Assert.True(Snapshot(Good, Probes(3)).AddressReady);
        Assert.False(Snapshot(Good, Probes(3)).RoutesReady);
        // Failure picks the text by cause: duplicate address, skip-as-source, probe error code, a
        // foreign interface index, or too few system probes.
        Assert.StartsWith("Windows обнаружила конфликт IPv4-адреса", Snapshot(Good with { DadState = "Duplicate" }, Probes(7)).Failure());
        Assert.StartsWith("IPv4-адрес адаптера DALVETO не стал готов", Snapshot(Good with { SkipAsSource = true }, Probes(7)).Failure());
        Assert.StartsWith("Windows не смогла выбрать маршрут через DALVETO (код 1168)", Snapshot(Good, Probes(7, 1168)).Failure());
        Assert.StartsWith("Windows выбрала интерфейс 3 вместо DALVETO (7)", Snapshot(Good, Probes(3)).Failure());
        Assert.StartsWith("Не удалось подтвердить готовность маршрутов", Snapshot(Good, [Probes(7)[0]]).Failure());
    }

    [Fact]
    public async Task Readiness_fails_at_once_on_a_duplicate_address_and_otherwise_after_its_budget()
    {
        var duplicate = Snapshot(Good with { DadState = "Duplicate" }, []);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // A duplicate address ends the wait at once, well inside the 30-second budget, and the
        // exception carries the inspected snapshot.
        var error = await Assert.ThrowsAsync<TunnelNetworkException>(() => TunnelReadiness.Wait(() => duplicate, false, TimeSpan.FromSeconds(30)));
        Assert.Same(duplicate, error.Snapshot);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));
        var reports = 0;
        var pending = Snapshot(Good, Probes(3));
        clock.Restart();
        // A snapshot that never gets ready throws after roughly the 300 ms budget, and the report
        // callback runs once.
        await Assert.ThrowsAsync<TunnelNetworkException>(() => TunnelReadiness.Wait(() => pending, true, TimeSpan.FromMilliseconds(300), _ => { reports++; return Task.CompletedTask; }));
        Assert.InRange(clock.Elapsed, TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(5));
        Assert.Equal(1, reports);
        var inspected = 0;
        // The third inspection returns a ready snapshot; with a 10 ms interval, Wait returns it.
        var ready = await TunnelReadiness.Wait(() => ++inspected < 3 ? pending : Snapshot(Good, Probes(7)), true, TimeSpan.FromSeconds(5), interval: TimeSpan.FromMilliseconds(10));
        Assert.True(ready.RoutesReady);
    }
}
