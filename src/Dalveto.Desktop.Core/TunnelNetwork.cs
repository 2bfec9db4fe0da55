/*
 * Judges from a captured adapter snapshot whether the tunnel can carry traffic: address readiness
 * first, then route readiness through fixed probe destinations. Failure turns the first failed
 * check into a message, which the exception carries along with the snapshot for diagnostics.
 */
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
    /// <summary>
    /// Needs a positive index, status exactly "Up" and at least one usable IPv4 address.
    /// </summary>
    public bool AddressReady => InterfaceIndex is > 0 && Status is "Up" &&
        Addresses.Any(a => a.UsableV4);

    /// <summary>
    /// Requires exactly two system-scope probes, so an extra one fails; InterfaceIndex is non-null
    /// once AddressReady holds.
    /// </summary>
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
        // AddressReady holds here, so the index is non-null; a probe error is reported before a
        // wrong interface.
        var wrong = Probes.FirstOrDefault(p => p.Scope == "system" && !p.Matches(InterfaceIndex!.Value));
        if (wrong is not null && wrong.Error != 0U) return $"Windows не смогла выбрать маршрут через DALVETO (код {wrong.Error}). Подключение остановлено; диагностика сохранена";
        if (wrong is not null) return $"Windows выбрала интерфейс {wrong.InterfaceIndex} вместо DALVETO ({InterfaceIndex}). Подключение остановлено; диагностика сохранена";
        return "Не удалось подтвердить готовность маршрутов DALVETO. Подключение остановлено; диагностика сохранена";
    }
}

public sealed class TunnelNetworkException(TunnelNetworkSnapshot snapshot) : Exception(snapshot.Failure())
{
    public TunnelNetworkSnapshot Snapshot { get; } = snapshot;
}
