using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace Dalveto.Desktop.Core;

// Снимок состояния защиты от утечек, сохраняемый в общем каталоге данных. Учитывается
// только активный снимок текущей загрузки; из него берутся заранее разрешённые адреса узлов.
public sealed class GuardStatus
{
    public bool Active { get; init; }
    public string Phase { get; init; } = "";
    public string BootId { get; init; } = "";
    public DateTimeOffset BootTime { get; init; }

    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "MivaVan DALVETO Guard");
    public static string FilePath => Path.Combine(DirectoryPath, "state.json");

    // Время текущей загрузки по счётчику миллисекунд с её начала, без обращения к WMI;
    // ForBoot допускает расхождение до 120 с.
    public static DateTimeOffset CurrentBoot => DateTimeOffset.UtcNow
        .AddMilliseconds(-Environment.TickCount64);

    public static GuardStatus Read() => ReadPersisted().ForBoot(CurrentBoot);

    // Сохранённый снимок без сверки с текущей загрузкой
    public static GuardStatus ReadPersisted()
    {
        try
        {
            if (!File.Exists(FilePath) || new FileInfo(FilePath).Length > 32 * 1_024) return new GuardStatus();
            var value = JsonSerializer.Deserialize<GuardStatus>(File.ReadAllText(FilePath));
            if (value is null || !value.Active || value.BootTime == default ||
                value.Resolved is null || value.Resolved.Count > 8) return new GuardStatus();
            return value;
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return new GuardStatus();
        }
    }

    // Снимок относится к прежней загрузке, только если оба идентификатора — GUID и они различаются
    public bool IsPreviousBoot(string currentBootId) =>
        Active && Guid.TryParse(BootId, out var saved) &&
        Guid.TryParse(currentBootId, out var current) && saved != current;

    public GuardStatus ForBoot(DateTimeOffset currentBoot) =>
        Active && BootTime != default && Math.Abs((BootTime - currentBoot).TotalSeconds) <= 120
            ? this : new GuardStatus();

    // Заранее разрешённые адреса узлов; Addresses берёт не больше восьми, отбрасывая
    // нераспознанные, петлевые и нулевые.
    public Dictionary<string, string[]> Resolved { get; init; } =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

    public IPAddress[] Addresses(string host) =>
        (Resolved.FirstOrDefault(p => p.Key.Equals(host, StringComparison.OrdinalIgnoreCase)).Value
         ?? Array.Empty<string>())
        .Take(8).Select(s => IPAddress.TryParse(s, out var ip) ? ip : null)
        .Where(ip => ip is not null && !IPAddress.IsLoopback(ip!) &&
                     !ip!.Equals(IPAddress.Any) && !ip!.Equals(IPAddress.IPv6Any))
        .Cast<IPAddress>().ToArray();

    // Обработчик HTTP без прокси и перенаправлений: при активной защите адреса узла
    // берутся из снимка, иначе — обычным DNS; IPv4 пробуется первым, по 4 с на адрес.
    public static HttpMessageHandler ApiHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        ConnectCallback = async (context, ct) =>
        {
            var current = Read();
            var host = context.DnsEndPoint.Host;
            IPAddress[] addresses = current.Active ? current.Addresses(host) : Array.Empty<IPAddress>();
            if (addresses.Length == 0) addresses = await Dns.GetHostAddressesAsync(host, ct);
            foreach (var ip in addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1))
            {
                var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    limit.CancelAfter(TimeSpan.FromSeconds(4));
                    await socket.ConnectAsync(new IPEndPoint(ip, context.DnsEndPoint.Port), limit.Token);
                    return new NetworkStream(socket, true);
                }
                catch (Exception ex) when (ex is SocketException or OperationCanceledException)
                {
                    socket.Dispose();
                    if (ct.IsCancellationRequested) throw;
                }
            }
            throw new SocketException((int)SocketError.HostUnreachable);
        },
    };
}
