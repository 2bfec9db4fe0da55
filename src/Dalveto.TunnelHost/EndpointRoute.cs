/*
 * Keeps traffic to the VPN server off the tunnel by adding a host route that copies the interface
 * and next hop Windows currently picks for the server's address. Protect resolves the endpoint,
 * creates that route and returns a lease whose Dispose deletes it only if this lease created it.
 * VerifyBypass later confirms Windows still sends the server address out the same interface.
 * TunnelLease adds half-default routes on the tunnel adapter between two readiness waits driven by
 * Inspect, which gathers addresses, route probes and default-route lookups into a snapshot. The
 * Verify methods check struct layouts, the snapshot API and lease bookkeeping before they are
 * relied on.
 */
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Dalveto.Desktop.Core;

namespace Dalveto.TunnelHost;

internal sealed class EndpointRoute : IDisposable
{
    public IPAddress Address { get; private init; } = IPAddress.None;

    /// <summary>
    /// Passing zero LUID and index lets Windows choose among every interface; the returned row
    /// supplies the LUID, index and next hop that get copied into the pinned route.
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetBestRoute2(nint luid, uint index,
        nint source, ref SocketAddress destination, uint options, out Row route, out SocketAddress bestSource);

    /// <summary>
    /// Sets API default values in a row; each row here is initialized this way before its own
    /// fields are overwritten.
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern void InitializeIpForwardEntry(ref Row row);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint CreateIpForwardEntry2(ref Row row);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint DeleteIpForwardEntry2(ref Row row);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetIpForwardEntry2(ref Row row);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetUnicastIpAddressEntry(ref UnicastRow row);

    /// <summary>
    /// Mirrors the SOCKADDR_INET union in 28 bytes: IPv4 puts the address at offset 4, IPv6 puts
    /// its 16 bytes at 8 and the scope id at 24, so the port and IPv6 flow info stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 4, Size = 28)]
    private struct SocketAddress
    {
        [FieldOffset(0)] public ushort Family;
        [FieldOffset(4)] public uint V4;
        [FieldOffset(8)] public ulong V6A;
        [FieldOffset(16)] public ulong V6B;
        [FieldOffset(24)] public uint Scope;

        public static SocketAddress From(IPAddress ip)
        {
            byte[] raw = ip.GetAddressBytes();
            return raw.Length == 4
                ? new SocketAddress { Family = (ushort)AddressFamily.InterNetwork, V4 = BitConverter.ToUInt32(raw) }
                : new SocketAddress
                {
                    Family = (ushort)AddressFamily.InterNetworkV6,
                    V6A = BitConverter.ToUInt64(raw, 0),
                    V6B = BitConverter.ToUInt64(raw, 8),
                    Scope = (uint)ip.ScopeId
                };
        }
    }

    // V6 prefix slack follows IP_ADDRESS_PREFIX alignment. Total size and the
    // API-filled fields below are checked by VerifyLayout before mutation.
    [StructLayout(LayoutKind.Sequential, Pack = 4, Size = 32)]
    private struct Prefix
    {
        public SocketAddress Address;
        /// <summary>
        /// Prefix length in bits: 32 or 128 for the pinned host route, 1 for each half-default, and
        /// 0 for the full default.
        /// </summary>
        public byte Length;
    }

    /// <summary>
    /// Sequential layout of MIB_IPFORWARD_ROW2: Luid 0, Index 8, Destination 12–43, NextHop 44–71,
    /// SitePrefix 72, lifetimes 76 and 80, Metric 84, Protocol 88, four flag bytes 92–95, Age 96,
    /// Origin 100, 104 bytes in all, matching what VerifyLayout checks.
    /// </summary>
    private struct Row
    {
        public ulong Luid;
        public uint Index;
        public Prefix Destination;
        public SocketAddress NextHop;
        public byte SitePrefix;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public uint Metric;
        public uint Protocol;
        public byte Loopback;
        public byte Autoconfigure;
        public byte Publish;
        public byte Immortal;
        public uint Age;
        public uint Origin;
    }

    /// <summary>
    /// Only the MIB_UNICASTIPADDRESS_ROW fields written or read here are declared at their fixed
    /// offsets; the rest of the 80 bytes are left for the API.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 80)]
    private struct UnicastRow
    {
        [FieldOffset(0)] public SocketAddress Address;
        [FieldOffset(32)] public ulong Luid;
        [FieldOffset(40)] public uint Index;
        [FieldOffset(60)] public byte PrefixLength;
        [FieldOffset(61)] public byte SkipAsSource;
        [FieldOffset(64)] public uint DadState;
    }

    /// <summary>
    /// The exact row passed to CreateIpForwardEntry2; Dispose deletes by this same row.
    /// </summary>
    private Row entry;
    /// <summary>
    /// True only while this lease created the route and has not yet deleted it, so a route that
    /// already existed is never removed.
    /// </summary>
    private bool owned;

    public uint InterfaceIndex => entry.Index;

    /// <summary>
    /// Reverses SocketAddress.From for display and returns null for any other family, such as a
    /// zeroed address.
    /// </summary>
    private static string? Text(SocketAddress address) => address.Family switch
    {
        (ushort)AddressFamily.InterNetwork => new IPAddress(BitConverter.GetBytes(address.V4)).ToString(),
        (ushort)AddressFamily.InterNetworkV6 => new IPAddress(BitConverter.GetBytes(address.V6A)
            .Concat(BitConverter.GetBytes(address.V6B)).ToArray(), address.Scope).ToString(),
        _ => null
    };

    /// <summary>
    /// A size or offset mismatch would make the native calls read and write fields in the wrong
    /// places, so this throws before any of them runs. It then asks for a route to a fixed public
    /// IPv4 address and throws if none exists or the route has no interface.
    /// </summary>
    public static void VerifyLayout()
    {
        if (Marshal.SizeOf<Row>() != 104
            || Marshal.OffsetOf<Row>("Destination") != 12
            || Marshal.OffsetOf<Row>("NextHop") != 44
            || Marshal.OffsetOf<Row>("Metric") != 84
            || Marshal.SizeOf<UnicastRow>() != 80
            || Marshal.OffsetOf<UnicastRow>("DadState") != 64)
            throw new ApiException("Несовместимая структура API маршрутов Windows");

        SocketAddress source = SocketAddress.From(IPAddress.Parse("1.1.1.1"));
        if (GetBestRoute2(nint.Zero, 0, nint.Zero, ref source, 0,
            out Row route, out _) != 0 || route.Index == 0)
            throw new ApiException("Windows не нашла исходный маршрут в интернет");
    }

    /// <summary>
    /// Returns a lease on a /32 or /128 route to the first usable endpoint address.
    /// </summary>
    public static async Task<EndpointRoute> Protect(string endpoint)
    {
        VerifyLayout();
        // The udp scheme lets Uri split host and port, including bracketed IPv6 literals, whose
        // brackets DnsSafeHost drops.
        Uri value = new($"udp://{endpoint}");
        GuardStatus status = GuardStatus.Read();
        // Addresses from an active GuardStatus are used first; DNS with an eight-second limit is
        // queried only when that yields none.
        IPAddress[] addresses = status.Active ? status.Addresses(value.DnsSafeHost) : [];
        if (addresses.Length == 0)
            addresses = await Dns.GetHostAddressesAsync(value.DnsSafeHost).WaitAsync(TimeSpan.FromSeconds(8));
        // IPv4 addresses are tried before IPv6, and the stable OrderBy keeps resolver order within
        // each family.
        foreach (IPAddress ip in addresses.OrderBy(static ip => ip.AddressFamily == AddressFamily.InterNetwork ? 0 : 1))
        {
            if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) continue;
            SocketAddress destination = SocketAddress.From(ip);
            uint result = GetBestRoute2(nint.Zero, 0, nint.Zero, ref destination, 0,
                out Row route, out _);
            // An address with no route, or with a route lacking an interface, is skipped in favour
            // of the next one.
            if (result != 0 || route.Index == 0) continue;

            EndpointRoute lease = new() { Address = ip };
            InitializeIpForwardEntry(ref lease.entry);
            lease.entry.Luid = route.Luid;
            lease.entry.Index = route.Index;
            // A full-length host prefix outranks the tunnel's half-default routes by
            // longest-prefix match.
            lease.entry.Destination = new Prefix
            {
                Address = destination,
                Length = ip.AddressFamily == AddressFamily.InterNetwork ? (byte)32 : (byte)128
            };
            lease.entry.NextHop = route.NextHop;
            lease.entry.Metric = 0;
            lease.entry.Protocol = 3; // MIB_IPPROTO_NETMGMT

            result = CreateIpForwardEntry2(ref lease.entry);
            if (result is 0 or 5010) // NO_ERROR or ERROR_OBJECT_ALREADY_EXISTS
            {
                lease.owned = result == 0; // never own a preexisting equivalent route
                return lease;
            }
            // Any other creation failure ends the search instead of trying the next address.
            throw new Win32Exception((int)result);
        }
        // Reached when the address list is empty or every address was filtered out or had no
        // route.
        throw new ApiException("Не найден исходный маршрут до VPN-сервера");
    }

    /// <summary>
    /// Throws if Windows now picks a different interface for the server address, for example after
    /// the pinned route disappeared.
    /// </summary>
    public void VerifyBypass()
    {
        SocketAddress destination = SocketAddress.From(Address);
        if (GetBestRoute2(nint.Zero, 0, nint.Zero, ref destination, 0, out Row route, out _) != 0 ||
            route.Luid != entry.Luid || route.Index != entry.Index)
            throw new TunnelInterruptedException("Windows потеряла исходный маршрут до VPN-сервера.");
    }

    public static void VerifyTunnel(string name)
    {
        TunnelNetworkSnapshot snapshot = Inspect(name);
        if (!snapshot.RoutesReady)
            throw new TunnelNetworkException(snapshot);
    }

    /// <summary>
    /// A missing adapter or a NetworkInformationException becomes a snapshot with status Missing or
    /// ReadError rather than an exception, so callers can keep polling.
    /// </summary>
    public static TunnelNetworkSnapshot Inspect(string name)
    {
        try
        {
            NetworkInterface? network = NetworkInterface.GetAllNetworkInterfaces()
                .SingleOrDefault(n => n.Name == name);
            if (network == null)
                return new TunnelNetworkSnapshot(name, null, "Missing", [], [], []);

            IPInterfaceProperties properties = network.GetIPProperties();
            // A null ipv4Index limits the probes to system mode and skips the default-route
            // lookups.
            uint? ipv4Index = network.Supports(NetworkInterfaceComponent.IPv4)
                ? (uint)properties.GetIPv4Properties().Index
                : null;
            List<NetworkAddressInfo> addresses = [];
            // At most six addresses are read. Each is looked up again by address and interface
            // index to report the API's DAD state and SkipAsSource flag; if that lookup fails, the
            // managed DAD state is used and SkipAsSource stays null.
            foreach (UnicastIPAddressInformation address in properties.UnicastAddresses.Take(6))
            {
                uint interfaceIndex = address.Address.AddressFamily == AddressFamily.InterNetwork
                    ? ipv4Index.GetValueOrDefault()
                    : (uint)properties.GetIPv6Properties().Index;
                UnicastRow row = new()
                {
                    Address = SocketAddress.From(address.Address),
                    Index = interfaceIndex
                };
                uint result = GetUnicastIpAddressEntry(ref row);
                string dad = result == 0
                    ? ((DuplicateAddressDetectionState)row.DadState).ToString()
                    : address.DuplicateAddressDetectionState.ToString();
                addresses.Add(new NetworkAddressInfo(address.Address.ToString(), address.PrefixLength,
                    dad, result == 0 ? row.SkipAsSource != 0 : null, result));
            }

            List<RouteProbeInfo> probes = [];
            // Each of two fixed public IPv4 addresses is probed system-wide and, when the adapter
            // has IPv4, pinned to its index, recording the chosen interface, source address and
            // matched prefix.
            foreach (string destination in new[] { "9.9.9.9", "149.112.112.112" })
            {
                string[] modes = ipv4Index == null
                    ? ["system"]
                    : ["system", "adapter"];
                foreach (string mode in modes)
                {
                    SocketAddress sockaddr = SocketAddress.From(IPAddress.Parse(destination));
                    uint result = GetBestRoute2(nint.Zero,
                        mode == "adapter" ? ipv4Index!.Value : 0, nint.Zero, ref sockaddr, 0,
                        out Row route, out SocketAddress bestSource);
                    probes.Add(new RouteProbeInfo(destination, mode, result,
                        result == 0 ? route.Index : null,
                        result == 0 ? Text(bestSource) : null,
                        result == 0 ? $"{Text(route.Destination.Address)}/{route.Destination.Length}" : null));
                }
            }

            List<RouteEntryInfo> defaults = [];
            // A null index compares false here, and index 0 is skipped too.
            if (ipv4Index > 0)
            {
                // Looks up the two half-default routes TunnelLease adds and the full default on
                // this interface; the row is matched by interface, prefix and the unspecified next
                // hop.
                foreach ((string prefix, int length) in new[] { ("0.0.0.0", 1), ("128.0.0.0", 1), ("0.0.0.0", 0) })
                {
                    Row row = new();
                    InitializeIpForwardEntry(ref row);
                    row.Index = ipv4Index.Value;
                    row.Destination = new Prefix
                    {
                        Address = SocketAddress.From(IPAddress.Parse(prefix)),
                        Length = (byte)length
                    };
                    row.NextHop = SocketAddress.From(IPAddress.Any);
                    uint result = GetIpForwardEntry2(ref row);
                    defaults.Add(new RouteEntryInfo($"{prefix}/{length}", result,
                        result == 0 ? row.Index : null,
                        result == 0 ? row.Metric : null));
                }
            }
            return new TunnelNetworkSnapshot(name, ipv4Index, network.OperationalStatus.ToString(),
                addresses.ToArray(), probes.ToArray(), defaults.ToArray());
        }
        catch (NetworkInformationException error)
        {
            return new TunnelNetworkSnapshot(name, null, $"ReadError:{error.ErrorCode}",
                [], [], []);
        }
    }

    internal static void VerifySnapshotApi()
    {
        // Runs Inspect on the first up interface that has an IPv4 address and throws unless every
        // address lookup succeeded, which shows the unicast row layout works on this machine.
        TunnelNetworkSnapshot snapshot = Inspect(NetworkInterface.GetAllNetworkInterfaces()
            .First(n => n.OperationalStatus == OperationalStatus.Up &&
                n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork)).Name);
        if (snapshot.Addresses.Length == 0 ||
            snapshot.Addresses.Any(a => a.QueryError != 0))
            throw new ApiException("Не удалось прочитать состояние адреса через Windows API");
    }

    /// <summary>
    /// ERROR_NOT_FOUND counts as already gone; any other result leaves owned set, so a later
    /// Dispose retries.
    /// </summary>
    public void Dispose()
    {
        if (!owned) return;
        uint result = DeleteIpForwardEntry2(ref entry);
        if (result is 0 or 1168) owned = false;
    }

    /// <summary>Temporary split-default routes for the whole TUN adapter.</summary>
    public sealed class TunnelLease : IDisposable
    {
        /// <summary>
        /// Native create and delete are injectable so VerifyPolicy can test the bookkeeping without
        /// touching the routing table.
        /// </summary>
        private readonly Func<Row, uint> create;
        private readonly Func<Row, uint> delete;
        /// <summary>
        /// Rows this lease created, in creation order; rows that already existed are never added
        /// here, so they are never deleted.
        /// </summary>
        private readonly List<Row> owned = [];

        private TunnelLease(Func<Row, uint>? create = null, Func<Row, uint>? delete = null)
        {
            this.create = create ?? (row => CreateIpForwardEntry2(ref row));
            this.delete = delete ?? (row => DeleteIpForwardEntry2(ref row));
        }

        public static async Task<TunnelLease> Create(string name,
            Func<TunnelNetworkSnapshot, Task>? report = null)
        {
            await TunnelReadiness.Wait(() => Inspect(name), false,
                TimeSpan.FromSeconds(8), report);
            TunnelLease lease = new();
            try
            {
                IPInterfaceProperties properties = NetworkInterface.GetAllNetworkInterfaces()
                    .Single(n => n.Name == name).GetIPProperties();
                lease.Add(properties.GetIPv4Properties().Index, "0.0.0.0");
                lease.Add(properties.GetIPv4Properties().Index, "128.0.0.0");
                if (properties.UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6
                    && !a.Address.IsIPv6LinkLocal
                    && a.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred))
                {
                    lease.Add(properties.GetIPv6Properties().Index, "::");
                    lease.Add(properties.GetIPv6Properties().Index, "8000::");
                }
                TunnelNetworkSnapshot snapshot = await TunnelReadiness.Wait(
                    () => Inspect(name), true, TimeSpan.FromSeconds(8), report);
                if (report != null) await report(snapshot);
                return lease;
            }
            catch
            {
                lease.Dispose();
                throw;
            }
        }

        private void Add(int index, string prefix)
        {
            IPAddress address = IPAddress.Parse(prefix);
            Row row = new();
            InitializeIpForwardEntry(ref row);
            row.Index = (uint)index;
            row.Destination = new Prefix
            {
                Address = SocketAddress.From(address),
                Length = 1
            };
            // The next hop is the unspecified address of the prefix's family, making each route
            // on-link through the tunnel adapter.
            row.NextHop = SocketAddress.From(address.AddressFamily == AddressFamily.InterNetwork
                ? IPAddress.Any : IPAddress.IPv6Any);
            row.SitePrefix = 0;
            row.Metric = 0;
            row.Protocol = 3;

            // An already-existing route is accepted but not recorded; any other nonzero code
            // throws, and rows created earlier remain owned for Dispose.
            uint result = create(row);
            if (result == 0)
            {
                owned.Add(row);
            }
            else if (result != 5010)
            {
                throw new ApiException($"Windows не создала маршрут DALVETO {prefix}/1, код {result}");
            }
        }

        public void Dispose()
        {
            // Deletes in reverse creation order; rows whose delete returns another code stay
            // listed, so calling Dispose again retries only those.
            for (int i = owned.Count - 1; i >= 0; i--)
            {
                uint result = delete(owned[i]);
                if (result is 0 or 1168) owned.RemoveAt(i); // NO_ERROR or NOT_FOUND
            }
        }

        /// <summary>
        /// First case: one create succeeds and one reports already-exists, so two Dispose calls
        /// must delete exactly once. Second case: the second create returns 5, so Add must throw
        /// ApiException, and the first route must be deleted once even though delete reports
        /// not-found.
        /// </summary>
        internal static void VerifyPolicy()
        {
            int creates = 0,
                deletes = 0;
            TunnelLease lease = new(row =>
            {
                if (row.Index != 123 || row.Destination.Length != 1 ||
                    row.Protocol != 3 || row.Metric != 0)
                    throw new InvalidOperationException("Некорректная политика временного маршрута");
                return ++creates == 1 ? 0u : 5010u;
            }, _ =>
            {
                deletes++;
                return 0u;
            });
            lease.Add(123, "0.0.0.0"); lease.Add(123, "128.0.0.0");
            lease.Dispose(); lease.Dispose();
            if (deletes != 1) throw new InvalidOperationException("Чужой или повторно удалённый маршрут");
            deletes = creates = 0;
            lease = new TunnelLease(_ => ++creates == 1 ? 0u : 5u, _ =>
            {
                deletes++; return 1168u;
            });
            try
            {
                lease.Add(123, "0.0.0.0"); lease.Add(123, "128.0.0.0");
                // Reached only if Add did not throw on the failing create.
                throw new InvalidOperationException("Ошибка создания маршрута пропущена");
            }
            catch (ApiException)
            {
                lease.Dispose(); lease.Dispose();
            }
            if (deletes != 1) throw new InvalidOperationException("Не отменён частично созданный маршрут");
        }
    }
}
