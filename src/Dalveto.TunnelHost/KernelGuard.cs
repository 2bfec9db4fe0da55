/*
 * Keeps Windows Filtering Platform filters so that, while the kill switch is on, traffic can leave
 * only through loopback, through the tunnel engines to the VPN server, and through the tunnel
 * adapter. Arm first resolves the addresses the guard should remember, then adds the loopback,
 * server and block filters in one transaction. Attach adds the adapter filter later, once the
 * adapter exists. Release removes the filters and the sublayer. A JSON snapshot (GuardStatus)
 * records the guard state together with the boot markers and the resolved addresses. Publish,
 * MarkWindowsShutdown and MigrateBootMarker rewrite this snapshot through Save.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using Dalveto.Desktop.Core;

namespace Dalveto.TunnelHost;

/// <summary>Kill switch (SplitSettings.KillSwitch): фильтры WFP пропускают только петлю, движок до VPN-сервера и адаптер туннеля.</summary>
internal sealed class KernelGuard
{
    /// <summary>
    /// Remove deletes every label here on every layer, including "adapter", which only Attach adds.
    /// </summary>
    private static readonly string[] Labels = ["loopback", "server", "adapter", "block"];
    /// <summary>
    /// Maps host name to address strings; Publish copies it into each snapshot.
    /// </summary>
    private readonly Dictionary<string, string[]> resolved;

    private KernelGuard(Dictionary<string, string[]> resolved) => this.resolved = resolved;

    public static bool Active => GuardStatus.Read().Active;

    /// <summary>
    /// Remove and Attach find filters again by recomputing this key from the label and layer index.
    /// </summary>
    private static Guid FilterKey(string label, int layer) => WfpNative.Key($"{label}-{layer}");

    public static async Task<KernelGuard> Arm(ProfileBundle bundle, string host, IPAddress endpoint, int port, bool udp)
    {
        // Resolution happens before the transaction, so the lookups run before this call's block
        // filters are committed.
        var resolved = await Resolve(bundle, host, endpoint);
        using (var engine = new WfpNative.Engine())
        using (var arena = new WfpNative.Arena())
        {
            engine.Begin();
            engine.EnsureLayer(WfpNative.Sublayer);
            // Filters left by an earlier Arm are cleared in the same transaction, before their
            // keys are added again.
            Remove(engine);
            // Each of the three executables becomes an application condition whose native memory
            // belongs to the arena, which lives until after Commit.
            var engineFiles = new[] { NativeRuntime.Host, Path.Combine(NativeRuntime.Installed, "xray.exe"), Path.Combine(NativeRuntime.Installed, "awgbridge.exe") }
                .Select(arena.App).ToArray();
            var v6 = endpoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
            for (var layer = 0; layer < WfpNative.Layers.Length; layer++)
            {
                var key = WfpNative.Layers[layer];
                // FWP_MATCH_FLAGS_ALL_SET · FWP_CONDITION_FLAG_IS_LOOPBACK
                engine.Add(FilterKey("loopback", layer), key, WfpNative.Sublayer, true, 15, WfpNative.Scalar(WfpNative.Flags, 3, 1, 6));
                // Слои 0 и 2 — IPv4, 1 и 3 — IPv6: адрес сервера задаётся только на слоях своего семейства.
                if (layer % 2 == (v6 ? 1 : 0))
                    engine.Add(FilterKey("server", layer), key, WfpNative.Sublayer, true, 14,
                        [.. engineFiles, arena.Address(endpoint), WfpNative.Scalar(WfpNative.RemotePort, 2, (ulong)port), WfpNative.Scalar(WfpNative.Protocol, 1, udp ? 17UL : 6UL)]);
                // The block filter carries no conditions; it is added with false and 0, where the
                // loopback and server filters use true with 15 and 14.
                engine.Add(FilterKey("block", layer), key, WfpNative.Sublayer, false, 0);
            }
            engine.Commit();
        }
        // The snapshot is written only after Commit succeeds.
        var guard = new KernelGuard(resolved);
        guard.Publish("armed");
        return guard;
    }

    /// <summary>Заранее разрешённые адреса: хост сервера, API и серверы профилей, не больше восьми.</summary>
    private static async Task<Dictionary<string, string[]>> Resolve(ProfileBundle bundle, string host, IPAddress endpoint)
    {
        // The order is the connect host, then the API host, then the profile servers. Distinct
        // keeps the first occurrence, so the connect host stays at index 0. Example: with 10
        // distinct profile hosts, the list keeps the two fixed hosts and the first 6 profile
        // hosts.
        var hosts = bundle.Profiles.Where(p => p.CanConnect).Select(p => EndpointProbe.Target(p)?.Host).OfType<string>().Prepend(new Uri(DalvetoApi.ProductionUrl).Host).Prepend(host)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToArray();
        // Под действующей защитой DNS закрыт: узел без ответа сохраняет адреса текущего снимка.
        var saved = GuardStatus.Read();
        // Lookups run in parallel with 3 seconds each; a failure or timeout yields an empty array
        // instead of an exception.
        var lookups = hosts.Select(async name =>
        {
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { return await Dns.GetHostAddressesAsync(name, limit.Token); }
            catch (Exception ex) when (ex is System.Net.Sockets.SocketException or OperationCanceledException or ArgumentException) { return []; }
        }).ToArray();
        // WhenAll returns results in input order, so addresses[i] belongs to hosts[i].
        var addresses = await Task.WhenAll(lookups);
        var resolved = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < hosts.Length; i++)
        {
            var found = addresses[i].Length > 0 ? addresses[i] : saved.Addresses(hosts[i]);
            // The endpoint goes first only for the connect host. Example: the host resolves to A
            // and B, and A equals the endpoint, giving [A, B] after Distinct. Loopback and
            // wildcard addresses are dropped, and at most 8 addresses are kept per host.
            var list = (i == 0 ? found.Prepend(endpoint) : found)
                .Where(ip => !IPAddress.IsLoopback(ip) && !ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.IPv6Any))
                .Select(ip => ip.ToString()).Distinct().Take(8).ToArray();
            // Hosts left with no address are omitted from the map.
            if (list.Length > 0) resolved[hosts[i]] = list;
        }
        return resolved;
    }

    /// <summary>Пропускает адаптер туннеля, когда он поднят.</summary>
    public void Attach(string adapterName)
    {
        // A nonzero return is a Win32 error code that is handed to WfpNative.Check.
        var error = ConvertInterfaceAliasToLuid(adapterName, out var luid);
        if (error != 0) WfpNative.Check(error);
        using var engine = new WfpNative.Engine();
        using var arena = new WfpNative.Arena();
        engine.Begin();
        for (var layer = 0; layer < WfpNative.Layers.Length; layer++)
        {
            // Deleting first lets Attach run again, for example for a new adapter, and replace the
            // earlier filter.
            engine.Delete(FilterKey("adapter", layer), WfpNative.Sublayer);
            engine.Add(FilterKey("adapter", layer), WfpNative.Layers[layer], WfpNative.Sublayer, true, 13, arena.Luid(luid));
        }
        engine.Commit();
    }

    public void Publish(string phase) => Save(new GuardStatus
    {
        Active = true, Phase = phase, BootId = GuardBootSession.Current, BootTime = GuardStatus.CurrentBoot, Resolved = resolved,
    });

    /// <summary>
    /// Filters and sublayer go in one transaction; the snapshot file is deleted only after Commit
    /// returns.
    /// </summary>
    public static void Release()
    {
        using (var engine = new WfpNative.Engine())
        {
            engine.Begin();
            Remove(engine);
            engine.DeleteLayer(WfpNative.Sublayer);
            engine.Commit();
        }
        if (File.Exists(GuardStatus.FilePath)) File.Delete(GuardStatus.FilePath);
    }

    private static void Remove(WfpNative.Engine engine)
    {
        foreach (var label in Labels)
            for (var layer = 0; layer < WfpNative.Layers.Length; layer++) engine.Delete(FilterKey(label, layer), WfpNative.Sublayer);
    }

    /// <summary>Действие guard-test: работает ли WFP на этом ПК.</summary>
    public static Task<string> SelfTest() => Task.Run(() =>
    {
        try
        {
            using var engine = new WfpNative.Engine(); // открытие движка проверяет и WfpNative.VerifyLayout
            engine.Begin();
            engine.EnsureLayer(WfpNative.Sublayer);
            // The trial filter exercises the sublayer and the condition marshalling without
            // affecting traffic.
            engine.Add(WfpNative.Key("self-test"), WfpNative.Layers[0], WfpNative.Sublayer, false, 0, WfpNative.Scalar(WfpNative.RemotePort, 2, 9));
            // Транзакция не фиксируется: Dispose отменяет пробный фильтр.
            return Active ? "Защита DALVETO работает и сейчас включена." : "Защита DALVETO работает: Windows принимает её фильтры.";
        }
        catch (Exception ex) when (ex is ApiException or DllNotFoundException or EntryPointNotFoundException)
        {
            // Only these exception types become a message; any other exception propagates to the
            // caller.
            return "Защита DALVETO недоступна на этом ПК: " + ex.Message;
        }
    });

    /// <summary>Отмечает в снимке завершение работы Windows; его ищет GuardRecovery.Run при следующем запуске.</summary>
    public static void MarkWindowsShutdown()
    {
        // Reads the file as stored and rewrites it only while it is active, changing nothing but
        // the phase.
        var saved = GuardStatus.ReadPersisted();
        if (saved.Active) Save(Copy(saved, phase: "windows-shutdown"));
    }

    /// <summary>Снимок этой загрузки без GUID загрузки получает текущий, чтобы IsPreviousBoot судил верно.</summary>
    public static void MigrateBootMarker()
    {
        // Only an active snapshot of the current boot whose BootId does not parse as a GUID gets
        // the current session GUID.
        var saved = GuardStatus.ReadPersisted().ForBoot(GuardStatus.CurrentBoot);
        if (saved.Active && !Guid.TryParse(saved.BootId, out _)) Save(Copy(saved, bootId: GuardBootSession.Current));
    }

    /// <summary>
    /// A null argument keeps the saved value.
    /// </summary>
    private static GuardStatus Copy(GuardStatus saved, string? phase = null, string? bootId = null) => new()
    {
        Active = saved.Active, Phase = phase ?? saved.Phase, BootId = bootId ?? saved.BootId, BootTime = saved.BootTime, Resolved = saved.Resolved,
    };

    private static void Save(GuardStatus status)
    {
        // Снимок читает и приложение пользователя (GuardStatus.Read): пишут его только служба и администраторы.
        NativeRuntime.ProtectedDirectory(GuardStatus.DirectoryPath, usersRead: true);
        // Writing to a temporary file and then moving it over the target means the snapshot is
        // never written in place.
        var temporary = GuardStatus.FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(status));
        File.Move(temporary, GuardStatus.FilePath, true);
    }

    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint ConvertInterfaceAliasToLuid(string alias, out ulong luid);
}
