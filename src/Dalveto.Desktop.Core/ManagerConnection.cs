/*
 * Locates, checks and starts the Windows service that hosts the tunnel manager, then opens a
 * verified named-pipe connection to it. Each public method first opens the service through Open,
 * and Validate checks the service's command line and LocalSystem account. Installed and Connect
 * also compare the executable's SHA-256 with an expected hex hash. Connect starts a stopped
 * service and polls until it runs, then checks that the pipe server's process id is the service's.
 * Uninstall reuses Connect in removal mode and sends one JSON request.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Dalveto.Desktop.Core;

[SupportedOSPlatform("windows")]
public static class ManagerConnection
{
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Handle OpenSCManager(string? host, string? db, uint access);
    [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Handle OpenService(Handle manager, string name, uint access);
    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfig(Handle service, nint buffer, uint size, out uint needed);
    [DllImport("advapi32.dll", EntryPoint = "QueryServiceStatusEx", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(Handle service, uint level, out Status status, uint size, out uint needed);
    [DllImport("advapi32.dll", EntryPoint = "StartService", SetLastError = true)]
    private static extern bool StartService(Handle service, uint count, nint args);
    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    /// Path of the executable for the current engine version under Program Files; Validate expects
    /// the service command line to be this path quoted, followed by --manager-service.
    /// </summary>
    public static string Image
    {
        get
        {
            ReadOnlySpan<string> parts = [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MivaVan", "DALVETO Engine", ManagerProtocol.EngineVersion, "Dalveto.TunnelHost.exe"];
            return Path.Combine([.. parts]);
        }
    }
    private static Handle? Open()
    {
        // Access 1 is SC_MANAGER_CONNECT, which is enough to open a service by name.
        using var manager = OpenSCManager(null, null, 1);
        if (manager.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        // 0x15 combines SERVICE_QUERY_CONFIG, SERVICE_QUERY_STATUS and SERVICE_START, the rights
        // that Validate and Connect use.
        var handle = OpenService(manager, ManagerProtocol.ServiceName, 0x15);
        if (!handle.IsInvalid) return handle;
        var code = Marshal.GetLastWin32Error();
        handle.Dispose();
        // Access denied (5) and service-does-not-exist (1060) both yield null, meaning the service
        // is unavailable; any other error throws.
        if (code is 5 or 1060) return null;
        throw new Win32Exception(code);
    }
    private static void Validate(Handle service, bool allowOld = false)
    {
        // The first call, with no buffer, only reports the byte size needed; a size of zero or
        // above 64 KB is rejected before allocating.
        QueryServiceConfig(service, nint.Zero, 0, out var needed);
        if (needed is > 0x10000 or 0) throw new ApiException("Не удалось проверить службу DALVETO");
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!QueryServiceConfig(service, buffer, needed, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var config = Marshal.PtrToStructure<Config>(buffer);
            var binary = Marshal.PtrToStringUni(config.Binary) ?? "";
            var account = Marshal.PtrToStringUni(config.Account) ?? "";
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MivaVan", "DALVETO Engine") + Path.DirectorySeparatorChar;
            // In removal mode, a command line that points at any numbered version folder, such as
            // DALVETO Engine\1.2.3\Dalveto.TunnelHost.exe, is also accepted.
            var old = allowOld && System.Text.RegularExpressions.Regex.IsMatch(binary, "^\"" + System.Text.RegularExpressions.Regex.Escape(root) + "[0-9]+\\.[0-9]+\\.[0-9]+" + System.Text.RegularExpressions.Regex.Escape("\\Dalveto.TunnelHost.exe\" --manager-service") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The current-version path is compared exactly, while the regex for older versions
            // ignores case.
            if ((binary != $"\"{Image}\" --manager-service" && !old) || !account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase)) throw new ApiException("Служба DALVETO имеет другую версию или конфигурацию");
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
    public static bool Installed(string hash)
    {
        using var service = Open();
        if (service is null) return false;
        try
        {
            // A mismatched configuration, a missing executable or an unreadable file all return
            // false; Win32 errors still propagate.
            Validate(service);
            using var file = File.OpenRead(Image);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file)).Equals(hash, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ApiException or IOException or UnauthorizedAccessException) { return false; }
    }
    public static async Task<NamedPipeClientStream> Connect(string hash, CancellationToken ct, bool removal = false)
    {
        using var service = Open() ?? throw new ApiException("Сетевой сервис DALVETO не установлен");
        // Removal mode accepts older versions and skips the hash check, since Uninstall passes an
        // empty hash.
        Validate(service, removal);
        if (!removal)
        {
            using var file = File.OpenRead(Image);
            if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file)).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new ApiException("Сетевой сервис DALVETO требует обновления");
        }
        var status = Query();
        // A single 15-second limit, linked to the caller's token, covers starting the service,
        // waiting for it to run and connecting the pipe.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        // State 1 is SERVICE_STOPPED; the start call runs on the thread pool so the wait can be
        // cancelled.
        if (status.State is 1) await Task.Run(Start).WaitAsync(timeout.Token);
        // Polls every 100 ms until SERVICE_RUNNING (4); dropping back to stopped means startup
        // failed, and that failure is reported with its exit code.
        while ((status = Query()).State is not 4)
        {
            if (status.State is 1) throw new ApiException($"Сетевой сервис DALVETO завершился при запуске (код {status.Exit})");
            timeout.Token.ThrowIfCancellationRequested();
            await Task.Delay(100, timeout.Token);
        }
        var result = await LocalPipe.ConnectManager(timeout.Token);
        // The pipe server's process id must equal the service's Pid; if it does not, the stream is
        // disposed before the exception is rethrown.
        try { LocalPipe.VerifyServer(result, (int)status.Pid); return result; }
        catch { result.Dispose(); throw; }
        // Info level 0 returns SERVICE_STATUS_PROCESS, which Status mirrors field by field.
        Status Query() { if (!QueryServiceStatusEx(service, 0, out var value, (uint)Marshal.SizeOf<Status>(), out _)) throw new Win32Exception(Marshal.GetLastWin32Error()); return value; }
        // Error 1056 means the service is already running, which counts as success.
        void Start() { if (!StartService(service, 0, nint.Zero) && Marshal.GetLastWin32Error() != 1056) throw new Win32Exception(Marshal.GetLastWin32Error()); }
    }
    public static async Task Uninstall(CancellationToken ct)
    {
        // Opening and validating here first lets a missing service return quietly instead of
        // hitting Connect's not-installed error, and releases the handle before connecting.
        using (var service = Open())
        {
            if (service is null) return;
            Validate(service, true);
        }
        await using var pipe = await Connect("", ct, true);
        await using var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), 4096, true) { AutoFlush = true };
        using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, false, 4096, true);
        await writer.WriteLineAsync("{\"action\":\"uninstall-manager\"}");
        var line = await LocalPipe.ReadLine(reader, ct);
        // The reply must be one JSON line whose state, read with web (camelCase, case-insensitive)
        // naming, is "uninstalled"; a closed pipe or any other state throws.
        if ((line is null ? null : System.Text.Json.JsonSerializer.Deserialize<TunnelEvent>(line, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)))?.State != "uninstalled")
            throw new ApiException("Сетевой сервис DALVETO не удалён: завершите подключение и повторите удаление");
    }
    /// <summary>
    /// Service handle; zero or -1 counts as invalid, and disposal closes it with
    /// CloseServiceHandle.
    /// </summary>
    private sealed class Handle() : SafeHandleZeroOrMinusOneIsInvalid(true) { protected override bool ReleaseHandle() => CloseServiceHandle(handle); }
    /// <summary>
    /// Field order mirrors QUERY_SERVICE_CONFIG; the string fields point into the unmanaged buffer,
    /// so Validate reads them before freeing it.
    /// </summary>
    private struct Config { public uint Type, Start, Error; public nint Binary, Group; public uint Tag; public nint Dependencies, Account, Display; }
    private struct Status { public uint Type, State, Controls, Exit, ServiceExit, Checkpoint, WaitHint, Pid, Flags; }
}
