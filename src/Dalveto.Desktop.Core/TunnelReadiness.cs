/*
 * Polls the caller's inspection until its snapshot shows address readiness, or route readiness
 * when requested, and returns that snapshot. An unready address with a duplicate IPv4 flag, or an
 * exhausted time budget, throws TunnelNetworkException. Progress reports are throttled, and sleeps
 * never overshoot the budget.
 */
using System.Diagnostics;

namespace Dalveto.Desktop.Core;

/// <summary>Waits for one post-admission snapshot instead of mistaking punch startup for an outage.</summary>
public static class TunnelReadiness
{
    public static async Task<TunnelNetworkSnapshot> Wait(Func<TunnelNetworkSnapshot> inspect, bool requireRoutes,
        TimeSpan budget, Func<TunnelNetworkSnapshot, Task>? report = null, CancellationToken cancel = default,
        TimeSpan? interval = null)
    {
        var clock = Stopwatch.StartNew();
        // Zero makes the first unready poll report at once. Later reports come at least one second
        // after the previous report finished.
        var nextReport = TimeSpan.Zero;
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            var snapshot = inspect();
            var ready = requireRoutes ? snapshot.RoutesReady : snapshot.AddressReady;
            if (ready)
                return snapshot;
            if (!snapshot.AddressReady && snapshot.Addresses.Any(a => a.DuplicateV4) ||
                clock.Elapsed >= budget)
                throw new TunnelNetworkException(snapshot);
            if (report is not null && clock.Elapsed >= nextReport)
            {
                await report(snapshot);
                nextReport = clock.Elapsed + TimeSpan.FromSeconds(1);
            }

            // This is recomputed after the report because awaiting the report can use up the rest
            // of the budget.
            var remaining = budget - clock.Elapsed;
            if (remaining <= TimeSpan.Zero)
                throw new TunnelNetworkException(snapshot);
            var pause = interval ?? TimeSpan.FromMilliseconds(150);
            // The last sleep ends at the budget: with 40 ms left, the 150 ms default sleeps only
            // 40 ms.
            if (pause > remaining)
                pause = remaining;
            await Task.Delay(pause, cancel);
        }
    }
}
