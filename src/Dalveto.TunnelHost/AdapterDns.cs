/*
 * Points the tunnel adapter at the given DNS servers through the Windows per-interface DNS API.
 * Apply checks the OS build and struct size, polls until the adapter is up with an address, writes
 * one server list per address family, then flushes the resolver cache so cached answers are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Dalveto.Desktop.Core;

namespace Dalveto.TunnelHost;

internal static class AdapterDns
{
    // Раскладка DNS_INTERFACE_SETTINGS; в 64-битном процессе её размер — 64 байта.
    [StructLayout(LayoutKind.Sequential)]
    private struct Settings
    {
        public uint Version;
        public ulong Flags;
        public nint Domain;
        public nint NameServer;
        public nint SearchList;
        public uint RegistrationEnabled, RegisterAdapterName, EnableLlmnr;
        public uint QueryAdapterName;
        public nint ProfileNameServer;
    }

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint SetInterfaceDnsSettings(Guid adapter, ref Settings settings);

    [DllImport("dnsapi.dll")]
    private static extern bool DnsFlushResolverCache();

    public static async Task Apply(IReadOnlyList<IPAddress> dns)
    {
        // SetInterfaceDnsSettings доступна начиная с Windows 10 версии 2004 (сборка 19041)
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            throw new ApiException("Для встроенного VPN нужна Windows 10 версии 2004 или новее");
        // In a 32-bit process the nint fields shrink and the size differs, so the call is refused
        // rather than passing a mismatched layout.
        if (Marshal.SizeOf<Settings>() != 64) throw new ApiException("Несовместимая разрядность DNS API Windows");
        NetworkInterface? adapter = null;
        // Up to 80 polls 100 ms apart (about 8 s) for the one adapter named DALVETO-AWG that is up
        // with a unicast address; SingleOrDefault throws if two match.
        for (var i = 0; i < 80; i++)
        {
            adapter = NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(n =>
                n.Name == "DALVETO-AWG" && n.OperationalStatus == OperationalStatus.Up &&
                n.GetIPProperties().UnicastAddresses.Count != 0);
            if (adapter != null)
                break;
            await Task.Delay(100);
        }
        if (adapter == null)
            throw new ApiException("Адаптер DALVETO не получил адрес. Подключение отменено");
        var id = Guid.Parse(adapter.Id);
        // Каждое семейство адресов задаётся отдельным вызовом
        foreach (var family in new[] { System.Net.Sockets.AddressFamily.InterNetwork,
                                       System.Net.Sockets.AddressFamily.InterNetworkV6 })
        {
            var list = string.Join(",", dns.Where(ip => ip.AddressFamily == family));
            if (list.Length == 0) continue;
            // The UTF-16 copy is freed in finally, even when the call fails.
            nint text = Marshal.StringToHGlobalUni(list);
            try
            {
                var values = new Settings
                {
                    Version = 1,
                    // INTERFACE_DNS_SETTINGS_FLAG_NAMESERVER, для IPv6 — вместе с INTERFACE_DNS_SETTINGS_FLAG_IPV6
                    Flags = family == System.Net.Sockets.AddressFamily.InterNetwork ? 2UL : 3,
                    NameServer = text,
                };
                // A nonzero result is a Win32 error code; IPv4 is set first, so an IPv6 failure
                // leaves IPv4 servers applied.
                var error = SetInterfaceDnsSettings(id, ref values);
                if (error != 0) throw new System.ComponentModel.Win32Exception((int)error);
            }
            finally { Marshal.FreeHGlobal(text); }
        }

        DnsFlushResolverCache();
    }
}
