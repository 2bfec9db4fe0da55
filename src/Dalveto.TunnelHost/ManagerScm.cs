/*
 * Installs, replaces and removes the Windows service named by ManagerProtocol.ServiceName through
 * the service control manager API. Before any existing service is stopped or deleted, Validate
 * checks that its binary lies under NativeRuntime.Root and that it runs as LocalSystem. Install
 * calls RemoveOld first and then prepares files and configuration. It then creates the service,
 * restricts its DACL to SYSTEM, administrators and the given SID, and writes the bundle
 * environment through BundleEnvironment.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Dalveto.Desktop.Core;

namespace Dalveto.TunnelHost;

internal static class ManagerScm
{
    /// <summary>
    /// Disposing the handle calls CloseServiceHandle. Zero and -1 count as invalid, and IsInvalid
    /// is how failed OpenService and CreateService calls are detected.
    /// </summary>
    private sealed class Handle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        private Handle() : base(true) { }
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    /// <summary>
    /// Mirrors the native QUERY_SERVICE_CONFIG layout, so field order and sizes must match it. The
    /// pointer fields refer into the buffer that QueryServiceConfig filled.
    /// </summary>
    private struct Config
    {
        public uint Type;
        public uint Start;
        public uint Error;
        public IntPtr Binary;
        public IntPtr Group;
        public uint Tag;
        public IntPtr Dependencies;
        public IntPtr Account;
        public IntPtr Display;
    }

    /// <summary>
    /// Mirrors SERVICE_STATUS_PROCESS. Its marshaled size is passed as the buffer size to
    /// QueryServiceStatusEx, and State 1 means stopped.
    /// </summary>
    private struct Status
    {
        public uint Type;
        public uint State;
        public uint Controls;
        public uint Exit;
        public uint ServiceExit;
        public uint Checkpoint;
        public uint WaitHint;
        public uint Pid;
        public uint Flags;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Handle OpenSCManager(string? host, string? db, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Handle OpenService(Handle manager, string name, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Handle CreateService(Handle manager, string name, string display, uint access, uint type, uint start,
        uint error, string binary, string? group, IntPtr tag, IntPtr dependencies, string? account, string? password);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(Handle service, uint control, out Status status);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(Handle service, uint level, out Status status, uint size, out uint needed);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfig(Handle service, IntPtr config, uint size, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(Handle service);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceObjectSecurity(Handle service, uint information, IntPtr descriptor);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint revision, out IntPtr descriptor, IntPtr size);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr handle);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);

    private static void Check(bool ok) { if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error()); }
    private static Handle Manager()
    {
        var value = OpenSCManager(null, null, 0x3);
        if (value.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        return value;
    }
    private static void Validate(Handle service)
    {
        // This first call passes no buffer and only reports the required size. Its return value is
        // ignored, and a size of 0 or above 64 KiB is treated as failure.
        QueryServiceConfig(service, IntPtr.Zero, 0, out var needed);
        if (needed > 65536 || needed == 0) throw new ApiException("Не удалось проверить службу DALVETO");
        var pointer = Marshal.AllocHGlobal((int)needed);
        try
        {
            Check(QueryServiceConfig(service, pointer, needed, out _));
            var config = Marshal.PtrToStructure<Config>(pointer);
            var binary = Marshal.PtrToStringUni(config.Binary) ?? "";
            var account = Marshal.PtrToStringUni(config.Account) ?? "";
            // Example: with Root C:\App, the binary must start with "C:\App\ (quote included) and
            // end with \Dalveto.TunnelHost.exe" --manager-service. Any .. is refused, so a path
            // cannot climb out of Root after the prefix.
            var expected = "\"" + NativeRuntime.Root + Path.DirectorySeparatorChar;
            if (!binary.StartsWith(expected, StringComparison.OrdinalIgnoreCase) ||
                !binary.EndsWith("\\Dalveto.TunnelHost.exe\" --manager-service", StringComparison.Ordinal) ||
                !account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase) || binary.Contains(".."))
                throw new ApiException("Имя сетевого сервиса DALVETO занято другой программой. Установка остановлена");
        }
        finally { Marshal.FreeHGlobal(pointer); }
    }

    public static async Task RemoveOld()
    {
        using var manager = Manager();
        // When the open fails, error 1060 (no such service) leaves nothing to remove; any other
        // error is thrown.
        using var service = OpenService(manager, ManagerProtocol.ServiceName, 0x10025);
        if (service.IsInvalid)
        {
            if (Marshal.GetLastWin32Error() == 1060) return;
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        // Validation precedes stop and delete, so a different program's service that uses the same
        // name stops the installation instead of being removed.
        Validate(service);
        Check(QueryServiceStatusEx(service, 0, out var status, (uint)Marshal.SizeOf<Status>(), out _));
        if (status.State != 1)
        {
            // A stop that fails with 1062 (not running) is accepted, because the service may have
            // stopped after the status query.
            if (!ControlService(service, 1, out _) && Marshal.GetLastWin32Error() != 1062) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Polls every 100 ms, 150 times, for about 15 seconds, until the service reports
            // stopped.
            for (var index = 0; index < 150; index++)
            {
                await Task.Delay(100);
                Check(QueryServiceStatusEx(service, 0, out status, (uint)Marshal.SizeOf<Status>(), out _));
                if (status.State == 1) break;
            }
            if (status.State != 1) throw new ApiException("Сначала завершите активное соединение DALVETO");
        }
        // DeleteService only marks the service for deletion. The CreateService retry loop in
        // Install covers the time while the old entry still exists.
        Check(DeleteService(service));
    }

    public static async Task Install(string sid)
    {
        // The SecurityIdentifier constructor throws on a malformed SID, so sid is checked before
        // it is saved and inserted into the SDDL.
        _ = new SecurityIdentifier(sid);
        if (Scm.IsRunning("DALVETO-AWG") || Scm.IsRunning("DALVETO-PROXY"))
            throw new ApiException("Отключите DALVETO перед установкой сетевого сервиса");
        await RemoveOld();
        // The lease must be held before the runtime files are replaced.
        using var lease = new Program.BrokerLease();
        if (!await lease.Acquired) throw new ApiException("Завершите подключение DALVETO перед обновлением сетевого сервиса");
        NativeRuntime.Install();
        KernelGuard.MigrateBootMarker();
        File.WriteAllText(ManagerService.ConfigPath, JsonSerializer.Serialize(new ManagerService.Configuration(sid)));
        using var manager = Manager();
        Handle? service = null;
        // The dependency list is a double-null-terminated multi-string naming only BFE.
        var dependencies = Marshal.StringToHGlobalUni("BFE\0\0");
        try
        {
            // Retries every 100 ms, 60 times, for about 6 seconds, while CreateService fails with
            // 1072, which means the old service is still pending deletion. Any other error is
            // thrown at once, and if every attempt fails, service stays null.
            for (var index = 0; index < 60; index++)
            {
                service = CreateService(manager, ManagerProtocol.ServiceName, "DALVETO — сетевой сервис", 0xF01FF, 0x10, 2, 1,
                    "\"" + NativeRuntime.Host + "\" --manager-service", null, IntPtr.Zero, dependencies, null, null);
                if (!service.IsInvalid) break;
                var error = Marshal.GetLastWin32Error();
                service.Dispose();
                service = null;
                if (error != 1072) throw new Win32Exception(error);
                await Task.Delay(100);
            }
            using (service)
            {
                if (service is null) throw new ApiException("Windows ещё удаляет прежнюю службу. Повторите установку");
                // The protected DACL grants full access to SYSTEM and administrators and the
                // narrower mask 0x20095 to the given SID. Because it is protected, it takes no
                // inherited entries.
                var sddl = "D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x20095;;;" + sid + ")";
                Check(ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1, out var descriptor, IntPtr.Zero));
                // Information flag 4 replaces only the DACL. LocalFree releases the converted
                // descriptor even if setting it fails.
                try { Check(SetServiceObjectSecurity(service, 0x00000004, descriptor)); }
                finally { LocalFree(descriptor); }
                BundleEnvironment(ManagerProtocol.ServiceName);
            }
        }
        finally { Marshal.FreeHGlobal(dependencies); }
    }

    public static void DeleteSelf()
    {
        using var manager = Manager();
        using var service = OpenService(manager, ManagerProtocol.ServiceName, 0x00010001);
        // Any open failure makes this a silent no-op, not just a missing service.
        if (service.IsInvalid) return;
        Validate(service);
        Check(DeleteService(service));
    }

    public static void BundleEnvironment(string name)
    {
        // The name becomes part of an HKLM registry path, so only these three services are
        // accepted.
        if (name is not (ManagerProtocol.ServiceName or "DALVETO-AWG" or "DALVETO-PROXY")) throw new ApiException("Недопустимая служба");
        using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\" + name, true);
        // Overwrites the service's Environment multi-string so that single-file bundle extraction
        // uses bundle-cache under NativeRuntime.Data.
        key!.SetValue("Environment", new[] { "DOTNET_BUNDLE_EXTRACT_BASE_DIR=" + Path.Combine(NativeRuntime.Data, "bundle-cache") },
            Microsoft.Win32.RegistryValueKind.MultiString);
    }
}
