using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalveto.Desktop.Core;

public sealed record TunnelNetworkSnapshot(
    string Adapter, uint? InterfaceIndex, string Status,
    NetworkAddressInfo[] Addresses, RouteProbeInfo[] Probes, RouteEntryInfo[] Routes)
{
    public bool AddressReady => InterfaceIndex is > 0 and var _ && Status is "Up" &&
        Addresses.Any(a => a.UsableV4);

    public bool RoutesReady => AddressReady && Probes.Count(p => p.Scope == "system") == 2 &&
        Probes.Any(p => p.Scope == "system" && p.Destination == "9.9.9.9") &&
        Probes.Any(p => p.Scope == "system" && p.Destination == "149.112.112.112") &&
        Probes.Where(p => p.Scope == "system").All(p => p.Matches(InterfaceIndex!.Value));

    public string Failure()
    {
        if (!AddressReady && Addresses.Any(a => a.DuplicateV4))
            return "Windows обнаружила конфликт IPv4-адреса адаптера DALVETO. Подключение остановлено; диагностика сохранена";
        if (!AddressReady)
            return "IPv4-адрес адаптера DALVETO не стал готов к передаче данных. Подключение остановлено; диагностика сохранена";
        var wrong = Probes.FirstOrDefault(p => p.Scope == "system" && !p.Matches(InterfaceIndex!.Value));
        if (wrong is not null && wrong.Error != 0U) return $"Windows не смогла выбрать маршрут через DALVETO (код {wrong.Error}). Подключение остановлено; диагностика сохранена";
        if (wrong is not null) return $"Windows выбрала интерфейс {wrong.InterfaceIndex} вместо DALVETO ({InterfaceIndex}). Подключение остановлено; диагностика сохранена";
        return "Не удалось подтвердить готовность маршрутов DALVETO. Подключение остановлено; диагностика сохранена";
    }
}

public sealed class TunnelNetworkException(TunnelNetworkSnapshot snapshot) : Exception
{
    public TunnelNetworkSnapshot Snapshot { get; } = snapshot;
}

public static class TunnelReadiness
{
    public static async Task<TunnelNetworkSnapshot> Wait(Func<TunnelNetworkSnapshot> inspect, bool requireRoutes, TimeSpan budget,
        Func<TunnelNetworkSnapshot, Task>? report = null, CancellationToken cancel = default, TimeSpan? interval = null)
    {
        var clock = Stopwatch.StartNew();
        var nextReport = TimeSpan.Zero;
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            var snapshot = inspect();
            if (requireRoutes ? snapshot.RoutesReady : snapshot.AddressReady) return snapshot;
            if ((!snapshot.AddressReady && snapshot.Addresses.Any(a => a.DuplicateV4)) || clock.Elapsed >= budget)
                throw new TunnelNetworkException(snapshot);
            if (report is not null && clock.Elapsed >= nextReport)
            {
                await report(snapshot);
                nextReport = clock.Elapsed + TimeSpan.FromSeconds(1);
            }
            var left = budget - clock.Elapsed;
            if (left <= TimeSpan.Zero) throw new TunnelNetworkException(snapshot);
            var delay = interval ?? TimeSpan.FromMilliseconds(150);
            if (delay > left) delay = left;
            await Task.Delay(delay, cancel);
        }
    }
}
