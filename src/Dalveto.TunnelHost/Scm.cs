/*
 * Creates, starts, queries, stops and deletes the tunnel host's two Windows services through
 * advapi32 P/Invoke, and accepts only the names DALVETO-AWG and DALVETO-PROXY. Every public entry
 * opens the service control manager and then the service as Handle safe handles, so both close
 * when their using scope ends. Start registers a demand-start service that runs the host
 * executable with a mode flag and the parent process id, then starts it. Stop first checks that
 * the registered command line belongs to this host, then stops the service, polls until it has
 * stopped and can delete it so that a later Start can create it again.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Dalveto.Desktop.Core;

namespace Dalveto.TunnelHost;

internal static class Scm
{
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Handle OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Handle OpenService(Handle manager, string name, uint access);
    [DllImport("advapi32.dll", EntryPoint = "CreateService", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Handle CreateService(Handle manager, string name, string display, uint access, uint type, uint start, uint error, string binary, string? group, nint tag, nint dependencies, string? account, string? password);
    [DllImport("advapi32.dll", EntryPoint = "StartService", SetLastError = true)]
    private static extern bool StartService(Handle service, uint count, nint arguments);
    [DllImport("advapi32.dll", EntryPoint = "ControlService", SetLastError = true)]
    private static extern bool ControlService(Handle service, uint control, out Status status);
    [DllImport("advapi32.dll", EntryPoint = "QueryServiceStatusEx", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(Handle service, uint level, out Status status, uint size, out uint needed);
    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfig(Handle service, nint config, uint size, out uint needed);
    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true)]
    private static extern bool ChangeServiceConfig2(Handle service, uint level, ref uint value);
    [DllImport("advapi32.dll", EntryPoint = "DeleteService", SetLastError = true)]
    private static extern bool DeleteService(Handle service);
    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    /// Turns a false Win32 return into a Win32Exception that carries the last error; this works
    /// because each import passed to it sets SetLastError.
    /// </summary>
    private static void Check(bool result)
    {
        if (!result) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Access 3 adds create-service rights to connect for Start, while other callers need only
    /// connect (1). The error is read before Dispose so that closing the invalid handle cannot
    /// overwrite it.
    /// </summary>
    private static Handle Manager(bool create)
    {
        var h = OpenSCManager(null, null, create ? 3u : 1u);
        if (h.IsInvalid) { var e = Marshal.GetLastWin32Error(); h.Dispose(); throw new Win32Exception(e); }
        return h;
    }

    /// <summary>
    /// Queries status level 0 into Status and passes the managed struct size (nine uints, 36 bytes)
    /// as the buffer size.
    /// </summary>
    private static Status Read(Handle service)
    {
        Check(QueryServiceStatusEx(service, 0, out var status, (uint)Marshal.SizeOf<Status>(), out _));
        return status;
    }

    /// <summary>
    /// A missing service (error 1060) does not throw; it is reported as state 1, the stopped state,
    /// with 1060 as the Win32 exit code, so callers can treat absent and stopped alike.
    /// </summary>
    public static (uint State, uint Win32Exit, uint ServiceExit) GetStatus(string name)
    {
        if (name is not ("DALVETO-AWG" or "DALVETO-PROXY")) throw new ApiException("Недопустимая служба DALVETO");
        using var manager = Manager(false);
        using var service = OpenService(manager, name, 0x0004);
        if (service.IsInvalid)
        {
            var e = Marshal.GetLastWin32Error();
            if (e == 1060) return (1u, 1060u, 0u);
            throw new Win32Exception(e);
        }
        var status = Read(service);
        return (status.State, status.Win32Exit, status.ServiceExit);
    }

    public static bool IsRunning(string name)
    {
        // Start-pending (2) counts as running as well as running (4), so a service that is still
        // starting is already treated as up.
        var state = GetStatus(name).State;
        return state is 2 or 4;
    }

    /// <summary>
    /// Mirrors the fixed head of the native service configuration record. Its string fields are
    /// pointers into the buffer that Stop allocates, so they must be read before that buffer is
    /// freed.
    /// </summary>
    private struct Config
    {
        public uint Type, Start, Error;
        public nint Binary, Group;
        public uint Tag;
        public nint Dependencies, Account, Display;
    }

    private struct Status
    {
        /// <summary>
        /// Field order matches the native status-process record that QueryServiceStatusEx fills;
        /// the rest of the class reads only State and the two exit codes.
        /// </summary>
        public uint Type, State, Controls, Win32Exit, ServiceExit, Checkpoint, WaitHint, Pid, Flags;
    }

    public static void Start(int parentPid, string? name = null)
    {
        name ??= "DALVETO-AWG";
        if (name is not ("DALVETO-AWG" or "DALVETO-PROXY")) throw new ApiException("Недопустимая служба DALVETO");
        using var manager = Manager(true);
        // Dependencies form a double-null-terminated multi-string: each name ends with an explicit
        // \0, and the terminator that StringToHGlobalUni appends closes the list. The finally
        // block frees it whether creation succeeds or fails.
        var dependencies = Marshal.StringToHGlobalUni("Nsi\0TcpIp\0");
        try
        {
            // Creates an own-process (0x10), demand-start (3) service with full access. Creation
            // fails with a Win32 error if the name is already registered, so an earlier Stop with
            // delete must have removed it. The command line quotes the host path and then adds the
            // mode flag and parentPid.
            using var service = CreateService(manager, name, name == "DALVETO-AWG" ? "DALVETO — AmneziaWG" : "DALVETO — VLESS/Hysteria2", 0xF01FF, 0x10, 3, 1,
                $"\"{NativeRuntime.Host}\" {(name == "DALVETO-AWG" ? "--service" : "--proxy-service")} {parentPid}", null, 0, dependencies, null, null);
            if (service.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            var failureActions = 1u;
            // This config change is applied before StartService so that it is in effect on the
            // first run; if it fails, the exception leaves the service registered.
            Check(ChangeServiceConfig2(service, 5, ref failureActions));
            ManagerScm.BundleEnvironment(name);
            Check(StartService(service, 0, 0));
        }
        finally
        {
            Marshal.FreeHGlobal(dependencies);
        }
    }

    public static async Task Stop(bool delete, CancellationToken ct, string? name = null)
    {
        name ??= "DALVETO-AWG";
        if (name is not ("DALVETO-AWG" or "DALVETO-PROXY")) throw new ApiException("Недопустимая служба DALVETO");
        using var manager = Manager(false);
        // Requests the query-config, query-status, stop and delete rights, which cover every later
        // call on this handle.
        using var service = OpenService(manager, name, 0x0001 | 0x0004 | 0x0020 | 0x10000);
        if (service.IsInvalid)
        {
            // An unregistered service (1060) makes Stop a silent no-op.
            if (Marshal.GetLastWin32Error() == 1060) return;
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        // This first call passes no buffer only to learn the required size in needed; its false
        // result is expected and ignored.
        QueryServiceConfig(service, 0, 0, out var needed);
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            Check(QueryServiceConfig(service, buffer, needed, out _));
            var config = Marshal.PtrToStructure<Config>(buffer);
            var binary = Marshal.PtrToStringUni(config.Binary) ?? "";
            // The service is accepted only if its path starts with the quoted runtime root plus a
            // separator and names the host exe followed by the mode flag for this service name.
            // The root check ignores case and the exe check does not, so a same-named service of
            // another program is never stopped or deleted.
            if (!binary.StartsWith("\"" + NativeRuntime.Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                !binary.Contains("Dalveto.TunnelHost.exe\" " + (name == "DALVETO-AWG" ? "--service " : "--proxy-service "), StringComparison.Ordinal)) throw new ApiException("Служба DALVETO принадлежит другой программе. Остановка отменена");
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
        if (Read(service).State != 1)
        {
            // Control 1 asks the service to stop. Errors 1061 and 1062 are tolerated here, and the
            // loop below waits for state 1.
            var stopped = ControlService(service, 1, out _);
            var error = stopped ? 0 : Marshal.GetLastWin32Error();
            if (!stopped && error is not (1061 or 1062)) throw new Win32Exception(error);
            // Polls up to 180 times at 200 ms, about 36 seconds, and resends the stop request
            // while the last refusal was 1061; a cancellation throws out of the wait.
            for (var i = 0; i < 180; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (Read(service).State == 1) break;
                if (error == 1061 && ControlService(service, 1, out _)) error = 0;
                await Task.Delay(200, ct);
            }
            if (Read(service).State != 1) throw new ApiException("Служба ещё останавливается. Не подключайте второй VPN до завершения");
        }
        // Deletion runs only once the service has reached the stopped state.
        if (delete) Check(DeleteService(service));
    }

    private sealed class Handle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The marshaller uses the private constructor to wrap returned handles; ReleaseHandle
        /// closes them through CloseServiceHandle, and the base class treats zero or -1 as invalid.
        /// </summary>
        private Handle() : base(true) { }
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }
}
