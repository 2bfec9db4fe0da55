/*
 * Runs the Windows service: it registers a control handler through the service dispatcher, runs
 * network recovery at start, then serves one named-pipe client at a time until stopped. A client
 * is served only when its impersonated user SID equals the owner SID stored in manager.json, and
 * its requests go to Program.BrokerSession with one JSON line per reply. Stop and shutdown
 * controls cancel the shared Stop token and dispose the active pipe to end any pending wait. A
 * shutdown flag makes recovery run again once Work returns. Install runs on the client side: it
 * reads the UI process's user SID, installs the service with it and writes one JSON result event.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dalveto.Desktop.Core;
namespace Dalveto.TunnelHost
{
    static class ManagerService
    {
        /// <summary>
        /// Work parses OwnerSid as a SecurityIdentifier, so a malformed SID throws before any pipe
        /// is created.
        /// </summary>
        internal sealed record Configuration(string OwnerSid);

        /// <summary>
        /// Shared by the control handler, the Work loop and FinishUninstall; it is cancelled at
        /// most once and never reset.
        /// </summary>
        readonly static CancellationTokenSource Stop = new();
        /// <summary>
        /// This is the pipe now listening or serving, so the control handler can dispose it and
        /// break a blocking wait or read.
        /// </summary>
        static NamedPipeServerStream? active;
        /// <summary>
        /// Native code holds only function pointers to main and control, so static fields keep the
        /// delegates from being garbage collected while the service runs.
        /// </summary>
        static MainCallback? main;
        static ControlCallback? control;
        static nint statusHandle;
        /// <summary>
        /// The control handler sets this with Interlocked on its own thread, and Run reads it with
        /// Volatile after Work ends.
        /// </summary>
        static int windowsShutdown;

        internal static string ConfigPath => Path.Combine(NativeRuntime.Data, "manager.json");

        internal static void FinishUninstall()
        {
            Stop.Cancel();
        }
        /// <summary>
        /// Type 16 is SERVICE_WIN32_OWN_PROCESS. States are 1 stopped, 2 start pending, 3 stop
        /// pending and 4 running. Controls 5 (STOP | SHUTDOWN) are accepted only while running, and
        /// pending states get a 30-second wait hint.
        /// </summary>
        static void Report(uint state, uint exit = 0)
        {
            var status = new Status
            {
                Type = 16,
                State = state,
                Controls = state == 4 ? 5U : 0U,
                Exit = exit,
                WaitHint = state is 2 or 3 ? 30000U : 0U
            };
            SetServiceStatus(statusHandle, ref status);
        }

        /// <summary>
        /// This blocks in StartServiceCtrlDispatcher until the service stops. It returns 1 when the
        /// dispatcher cannot start, for example when the process was not launched by the service
        /// manager.
        /// </summary>
        public static int Run()
        {
            main = (_, _) =>
            {
                control = (code, _, _, _) =>
                {
                    // Only codes that GuardRecovery maps to a reason stop the service; any other
                    // code is ignored and 0 is returned.
                    if (GuardRecovery.FromServiceControl(code) is { } recovery)
                    {
                        if (recovery == GuardRecoveryReason.WindowsShutdown)
                        {
                            // The shutdown flag is set before Stop is cancelled, so the finally
                            // block in main sees it once Work returns.
                            Interlocked.Exchange(ref windowsShutdown, 1);
                        }
                        Report(3);
                        Stop.Cancel();
                        active?.Dispose();
                    }
                    return 0;
                };
                statusHandle = RegisterServiceCtrlHandlerEx(ManagerProtocol.ServiceName, control, IntPtr.Zero);
                // Without a handle no status can be reported, so the service just returns.
                if (statusHandle == IntPtr.Zero)
                {
                    return;
                }
                Report(2);
                try
                {
                    try
                    {
                        Work().GetAwaiter().GetResult();
                    }
                    finally
                    {
                        // Shutdown recovery runs even when Work throws. If recovery itself throws,
                        // the outer catch reports stopped with exit code 1.
                        if (Volatile.Read(ref windowsShutdown) != 0)
                        {
                            RecoverNetwork(GuardRecoveryReason.WindowsShutdown).GetAwaiter().GetResult();
                        }
                    }
                    Report(1);
                }
                catch
                {
                    Report(1, 1);
                }
            };
            // The dispatcher table must end with an empty entry.
            var entries = new[]
            {
                new Entry { Name = ManagerProtocol.ServiceName, Main = Marshal.GetFunctionPointerForDelegate(main) },
                new Entry()
            };
            return StartServiceCtrlDispatcher(entries) ? 0 : 1;
        }

        /// <summary>
        /// Recovery is skipped when the broker lease cannot be acquired. The boot session id is
        /// passed only for ServiceStart; other reasons pass an empty string.
        /// </summary>
        static async Task RecoverNetwork(GuardRecoveryReason reason)
        {
            using var lease = new Program.BrokerLease();
            if (!await lease.Acquired)
            {
                return;
            }
            if (reason == GuardRecoveryReason.WindowsShutdown)
            {
                KernelGuard.MarkWindowsShutdown();
            }
            await GuardRecovery.Run(reason, GuardStatus.ReadPersisted(), reason == GuardRecoveryReason.ServiceStart ? GuardBootSession.Current : "", async () =>
            {
                // Both Scm.Stop calls share one 12-second budget, not 12 seconds each.
                using var recoveryLimit = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                await Scm.Stop(true, recoveryLimit.Token);
                await Scm.Stop(true, recoveryLimit.Token, "DALVETO-PROXY");
            }, KernelGuard.Release);
        }

        static async Task Work()
        {
            // The size check runs before reading. A missing file throws here too, so main reports
            // stopped with exit code 1.
            if (new FileInfo(ConfigPath).Length > 4096)
            {
                throw new IOException();
            }
            var config = JsonSerializer.Deserialize<Configuration>(File.ReadAllText(ConfigPath)) ?? throw new IOException();
            _ = new SecurityIdentifier(config.OwnerSid);
            using (var serviceIdentity = WindowsIdentity.GetCurrent())
            {
                // The service serves clients only when it runs as LocalSystem.
                if (serviceIdentity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) != true)
                {
                    throw new IOException();
                }
                await RecoverNetwork(GuardRecoveryReason.ServiceStart);
                // Each client gets a fresh pipe instance created for the owner SID, and the using
                // disposes it when the iteration ends.
                while (!Stop.IsCancellationRequested)
                {
                    using var pipe = LocalPipe.CreateManager(config.OwnerSid);
                    active = pipe;
                    Report(4);
                    try
                    {
                        // Cancellation, or disposal by the control handler, ends the loop.
                        await pipe.WaitForConnectionAsync(Stop.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    try
                    {
                        var client = LocalPipe.ClientProcess(pipe);
                        string? caller = null;
                        // The caller SID is read while impersonating the client. On a mismatch,
                        // continue drops the connection and a new pipe is created.
                        pipe.RunAsClient(new PipeStreamImpersonationWorker(() => { using var identity = WindowsIdentity.GetCurrent(true); caller = identity?.User?.Value; }));
                        if (caller != config.OwnerSid)
                        {
                            continue;
                        }
                        // GetProcessById throws ArgumentException when the client process has
                        // exited, and reading Handle opens the process. Both errors match the
                        // catch filter below.
                        using var clientProcess = Process.GetProcessById(client);
                        _ = clientProcess.Handle;
                        // leaveOpen is true, so only the pipe's own using disposes the pipe.
                        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
                        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
                        // Each reply is serialized with web defaults (camelCase) and written as
                        // one flushed line.
                        await Program.BrokerSession(reader, async value => await writer.WriteLineAsync(JsonSerializer.Serialize(value, new JsonSerializerOptions(JsonSerializerDefaults.Web))));
                    }
                    catch (Exception e) when (e is IOException or Win32Exception or ArgumentException or UnauthorizedAccessException or ObjectDisposedException)
                    {
                        // A failed session only ends that client; the loop keeps going unless a
                        // stop was requested.
                        if (Stop.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                    active = null;
                }
                active = null;
            }
        }

        /// <summary>
        /// Returns 0 after a successful install and 1 when the failure was reported to the UI. If
        /// the result cannot be written, the exception is rethrown after the writer is disposed.
        /// </summary>
        public static async Task<int> Install(string name, int uiPid)
        {
            Exception? error = null;
            using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                await client.ConnectAsync(30000);
                LocalPipe.VerifyServer(client, uiPid);
                var writer = new StreamWriter(client, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
                int completed;
                try
                {
                    try
                    {
                        string ownerSid;
                        using (var caller = Process.GetProcessById(uiPid))
                        {
                            // 0x0008 is TOKEN_QUERY, which is enough to read the token's user SID.
                            if (!OpenProcessToken(caller.SafeHandle, 0x0008, out var token))
                            {
                                throw new IOException();
                            }
                            using (token)
                            using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
                            {
                                ownerSid = identity.User?.Value ?? throw new IOException();
                            }
                        }
                        await ManagerScm.Install(ownerSid);
                        await writer.WriteLineAsync(JsonSerializer.Serialize(new TunnelEvent("installed", "Сетевой сервис DALVETO установлен"), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
                        completed = 0;
                    }
                    catch (Exception e)
                    {
                        // Only ApiException messages reach the UI; any other failure is replaced
                        // by a fixed message.
                        await writer.WriteLineAsync(JsonSerializer.Serialize(new TunnelEvent("error", e is ApiException ? e.Message : "Windows не установила сетевой сервис DALVETO"), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
                        completed = 1;
                    }
                }
                catch (Exception e)
                {
                    // This catches failures in writing the event itself. ExceptionDispatchInfo
                    // rethrows the error with its original stack after the writer is disposed.
                    error = e;
                    completed = -1;
                }
                await writer.DisposeAsync();
                if (error != null)
                {
                    ExceptionDispatchInfo.Capture(error).Throw();
                }
                return completed;
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool StartServiceCtrlDispatcher([In] Entry[] table);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern nint RegisterServiceCtrlHandlerEx(string name, ControlCallback callback, nint context);
        [DllImport("advapi32.dll")]
        static extern bool SetServiceStatus(nint handle, ref Status status);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
        /// <summary>
        /// Matches the SERVICE_STATUS layout of seven DWORDs. Report leaves ServiceExit and
        /// Checkpoint at zero.
        /// </summary>
        struct Status { public uint Type, State, Controls, Exit, ServiceExit, Checkpoint, WaitHint; }
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate uint ControlCallback(uint control, uint type, nint data, nint context);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Entry { [MarshalAs(UnmanagedType.LPWStr)] public string Name; public nint Main; }
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate void MainCallback(uint count, nint args);
    }
}
