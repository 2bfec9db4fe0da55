/*
 * Runs as a Windows service named DALVETO-PROXY that reads a JSON route plan from
 * NativeRuntime.ReadSecret, optionally starts awgbridge.exe and points Xray's first outbound
 * server at the bridge's port, then runs xray.exe until the service is stopped or the parent
 * process exits. Run hands the service dispatcher an entry callback, which registers the control
 * handler and reports each state change through Report. Any failure is turned into a ProxyFailure
 * code and reported as the service-specific exit code when the service stops.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalveto.Desktop.Core;

namespace Dalveto.TunnelHost;

internal sealed class ProxyPlan
{
    /// <summary>
    /// Upper limit, 4 MiB, passed to ReadSecret when the plan is read.
    /// </summary>
    public const int MaxBytes = 4 * 1024 * 1024;
    public required JsonObject Xray { get; init; }
    public AwgBridgeConfiguration? Awg { get; init; }
    /// <summary>
    /// Returns a fixed label instead of any field content, so formatting a plan never prints the
    /// routes.
    /// </summary>
    public override string ToString() => "Защищённая конфигурация маршрутов DALVETO";
}

internal static class ProxyService
{
    private const uint ServiceWin32OwnProcess = 16, ServiceStopped = 1, ServiceStartPending = 2, ServiceStopPending = 3, ServiceRunning = 4;
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void MainCallback(uint argc, nint argv);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint ControlCallback(uint control, uint eventType, nint eventData, nint context);
    private struct Status { public uint Type, State, Controls, ExitCode, ServiceExit, Checkpoint, WaitHint; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Entry { [MarshalAs(UnmanagedType.LPWStr)] public string Name; public nint Main; }
    /// <summary>
    /// Set by the control handler and polled by Work's loop.
    /// </summary>
    private static readonly CancellationTokenSource StopRequested = new();
    /// <summary>
    /// Kept in static fields so the delegates stay alive while native code holds their function
    /// pointers.
    /// </summary>
    private static MainCallback? entrypoint;
    private static ControlCallback? control;
    private static nint statusHandle;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartServiceCtrlDispatcher([In] Entry[] table);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint RegisterServiceCtrlHandlerEx(string name, ControlCallback callback, nint context);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceStatus(nint handle, ref Status status);

    public static int Run(int parentPid)
    {
        entrypoint = (_, _) =>
        {
            control = (code, _, _, _) =>
            {
                // Control codes 1 and 5 are the Win32 stop and shutdown requests, the only ones
                // acted on.
                if (code is 1 or 5)
                {
                    Report(ServiceStopPending);
                    StopRequested.Cancel();
                }
                return 0;
            };
            statusHandle = RegisterServiceCtrlHandlerEx("DALVETO-PROXY", control, 0);
            // Without a status handle no state can be reported, so the service body does not run.
            if (statusHandle == 0) return;
            Report(ServiceStartPending);
            try { Work(parentPid).GetAwaiter().GetResult(); Report(ServiceStopped); }
            catch (ProxyFailure error) { Report(ServiceStopped, error.Code); }
            catch { Report(ServiceStopped, ProxyFailure.Startup); }
        };
        // The dispatcher table must end with an all-default entry.
        Entry[] entries = [new Entry { Name = "DALVETO-PROXY", Main = Marshal.GetFunctionPointerForDelegate(entrypoint) }, default];
        return StartServiceCtrlDispatcher(entries) ? 0 : 1;
    }

    private static void Report(uint state, uint error = 0)
    {
        Status status = new()
        {
            Type = ServiceWin32OwnProcess,
            State = state,
            Controls = state == ServiceRunning ? 5u : 0,
            ExitCode = error == 0 ? 0u : 1066,
            ServiceExit = error,
            WaitHint = state is ServiceStartPending or ServiceStopPending ? 10_000u : 0
        };
        SetServiceStatus(statusHandle, ref status);
    }

    private static async Task Work(int parentPid)
    {
        using Process parent = Process.GetProcessById(parentPid);
        // Opens the parent's handle now; if GetProcessById throws because the parent is gone, the
        // entry callback reports Startup.
        _ = parent.Handle;
        ProxyPlan plan;
        // A null plan is treated like unreadable data, so both end as the Plan failure.
        try { plan = JsonSerializer.Deserialize<ProxyPlan>(NativeRuntime.ReadSecret(ProxyPlan.MaxBytes)) ?? throw new IOException(); }
        catch { throw new ProxyFailure(ProxyFailure.Plan); }
        XrayProcess? bridge = null;
        XrayProcess? core = null;
        try
        {
            var config = plan.Xray;
            if (plan.Awg is not null)
            {
                try { bridge = await XrayProcess.Start(Path.Combine(NativeRuntime.Installed, "awgbridge.exe"), JsonSerializer.Serialize(plan.Awg), bridge: true); }
                catch { throw new ProxyFailure(ProxyFailure.Bridge); }
                // The first outbound's first server is redirected to the bridge's port, so Xray's
                // traffic goes through the bridge.
                config["outbounds"]![0]!["settings"]!["servers"]![0]!["port"] = bridge.Port;
            }
            try
            {
                core = await XrayProcess.Start(Path.Combine(NativeRuntime.Installed, "xray.exe"), config.ToJsonString());
                if (bridge is not null) await bridge.SetClient(core.Id);
                Report(ServiceRunning);
                Task parentExit = parent.WaitForExitAsync();
                // Polls every 200 ms; leaving the loop normally ends in a stopped state with no
                // error.
                while (!StopRequested.IsCancellationRequested && !parentExit.IsCompleted)
                {
                    if (bridge?.HasExited == true) throw new ProxyFailure(ProxyFailure.Bridge);
                    if (core.HasExited) throw new ProxyFailure(ProxyFailure.Xray);
                    await Task.Delay(200);
                }
            }
            catch (ProxyFailure) { throw; }
            catch { throw new ProxyFailure(ProxyFailure.Xray); }
        }
        finally
        {
            // Core is stopped before the bridge, and the nested finally blocks dispose both even
            // when a Stop call throws.
            Report(ServiceStopPending);
            try { if (core is not null) await core.Stop(); }
            finally
            {
                core?.Dispose();
                if (bridge is not null)
                {
                    try { await bridge.Stop(); }
                    finally { bridge.Dispose(); }
                }
            }
        }
    }
}

internal sealed class ProxyFailure(uint code) : Exception
{
    /// <summary>
    /// Values reported as the service-specific exit code.
    /// </summary>
    public const uint Startup = 1, Plan = 2, Bridge = 3, Xray = 4;
    public uint Code { get; } = code;
}
