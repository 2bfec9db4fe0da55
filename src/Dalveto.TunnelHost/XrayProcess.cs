/*
 * Launches a hash-checked helper executable inside a job object, passes it a configuration over
 * standard input and wraps the running process. Start checks the hash, creates and configures the
 * job, removes XRAY_/V2RAY_-style environment variables, starts the child and assigns it to the
 * job. In bridge mode the child stays interactive: it must report a port, and SetClient can later
 * send it more lines. The constructor starts reading both output pipes at once. Stop asks the
 * child to exit with a console CTRL_C, falls back to killing the process tree, and then waits for
 * those readers.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.Json;
using Dalveto.Desktop.Core;
using ComponentModel = System.ComponentModel;

namespace Dalveto.TunnelHost;

sealed class XrayProcess : IDisposable
{
    readonly Job job;
    readonly Process process;
    /// <summary>
    /// Stop waits on these tasks so both readers reach the end of their streams before it returns.
    /// </summary>
    readonly Task drainOut, drainError;
    public bool HasExited => process.HasExited;
    /// <summary>
    /// True only if the CTRL_C event was sent and the child exited within the first 8-second wait.
    /// </summary>
    public bool GracefulStop { get; private set; }
    public int ExitCode => process.ExitCode;
    public int Id => process.Id;
    /// <summary>
    /// Stays 0 in normal mode; in bridge mode it is the port the child reported, checked to be
    /// 1..65535.
    /// </summary>
    public int Port { get; private set; }

    XrayProcess(Job job, Process process)
    {
        this.job = job; this.process = process;
        drainOut = Drain(process.StandardOutput);
        drainError = Drain(process.StandardError);
    }
    /// <summary>
    /// Reads and discards output until ReadAsync returns 0 at end of stream, so the child never
    /// waits on a full pipe; an IOException ends the loop quietly.
    /// </summary>
    static async Task Drain(StreamReader reader)
    {
        char[] buffer = new char[1024];
        try { while (await reader.ReadAsync(buffer) != 0) { } } catch (IOException) { }
    }

    public static async Task<XrayProcess> Start(string executable, string configuration, bool bridge = false)
    {
        // Verify the executable against its expected hash before creating the job or starting the child.
        NativeRuntime.Verify(executable, NativeRuntime.NativeFiles[bridge ? 3 : 2].Sha256);
        var job = CreateJobObject(nint.Zero, null);
        if (job.IsInvalid) throw new ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        var info = new Limits
        {
            Basic = new BasicLimits { Flags = 0x2000u } // kill manager-owned helpers if the manager exits abruptly
        };
        // The error code is captured before Dispose, because closing the handle could overwrite
        // the last Win32 error.
        if (!SetInformationJobObject(job, 9, ref info, (uint)Marshal.SizeOf<Limits>()))
        {
            int error = Marshal.GetLastWin32Error();
            job.Dispose();
            throw new ComponentModel.Win32Exception(error);
        }
        // Declared outside the try so the catch block can kill and dispose a child that started
        // but failed later.
        Process? child = null;
        try
        {
            // The child gets its own hidden console so that Stop can send it a console control event.
            var startInfo = new ProcessStartInfo(executable)
            {
                Arguments = bridge ? "--run" : "run -config stdin: -format json",
                UseShellExecute = false, CreateNoWindow = false,
                WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetDirectoryName(executable)!,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // ToArray takes a snapshot so keys can be removed while looping; matching ignores
            // case, so both XRAY_X and xray.x are dropped.
            foreach (var key in startInfo.Environment.Keys.Where(k => k.StartsWith("XRAY_", StringComparison.OrdinalIgnoreCase)
                || k.StartsWith("xray.", StringComparison.OrdinalIgnoreCase)
                || k.StartsWith("V2RAY_", StringComparison.OrdinalIgnoreCase)
                || k.StartsWith("v2ray.", StringComparison.OrdinalIgnoreCase)).ToArray())
                startInfo.Environment.Remove(key);
            child = Process.Start(startInfo) ?? throw new ApiException("Не удалось запустить Xray", false, false, 0);
            if (!AssignProcessToJobObject(job, child.Handle)) throw new ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            int port = 0;
            if (bridge)
            {
                // Bridge mode sends the configuration as one line and flushes without closing
                // stdin, since SetClient writes to it later.
                await child.StandardInput.WriteLineAsync(configuration); await child.StandardInput.FlushAsync();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                // Waits at most 12 seconds for one JSON line such as {"port":10808}. A closed
                // stream throws IOException, and a missing "port" throws from GetProperty.
                using var ready = JsonDocument.Parse(await LocalPipe.ReadLine(child.StandardOutput, timeout.Token) ?? throw new IOException());
                port = ready.RootElement.GetProperty("port").GetInt32();
                if (port is < 1 or > 65535) throw new IOException();
            }
            else
            {
                // Closing stdin marks the end of the configuration that the child reads from
                // "stdin:".
                await child.StandardInput.WriteAsync(configuration); child.StandardInput.Close();
            }
            return new XrayProcess(job, child) { Port = port };
        }
        catch
        {
            // Any failure after the child starts kills its whole process tree, releases the job
            // and rethrows the original exception.
            if (child != null)
            {
                try { child.Kill(true); } catch { }
                child.Dispose();
            }
            job.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Works only in bridge mode; for pid 4321 it writes the line {"client_pid":4321}.
    /// </summary>
    public async Task SetClient(int pid)
    {
        if (Port == 0) throw new IOException();
        await process.StandardInput.WriteLineAsync($$"""{"client_pid":{{pid}}}""");
        await process.StandardInput.FlushAsync();
    }
    public async Task Stop()
    {
        if (process.HasExited) return;
        // If attaching to the child's console fails, no signal is sent and the wait below ends in
        // a forced kill.
        if (AttachConsole((uint)process.Id))
        {
            try
            {
                // This host must survive the CTRL_C sent to the child Xray console.
                SetConsoleCtrlHandler(nint.Zero, true);
                // Process group 0 sends the event to every process sharing the console, including
                // this host, which is why Ctrl+C is ignored here first.
                GracefulStop = GenerateConsoleCtrlEvent(/*CTRL_C_EVENT*/0, 0);
            }
            finally { FreeConsole(); }
        }
        // After the 8-second timeout the process tree is killed; the extra 3-second wait can still
        // throw TimeoutException out of Stop.
        try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(8)); }
        catch (TimeoutException)
        {
            GracefulStop = false;
            process.Kill(true);
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
        }
        await Task.WhenAll(drainOut, drainError).WaitAsync(TimeSpan.FromSeconds(2));
    }
    public void Dispose() { job.Dispose(); process.Dispose(); }
    /// <summary>
    /// A SafeHandle lets CreateJobObject return the handle directly; the handle is closed on
    /// release, and 0 or -1 counts as invalid.
    /// </summary>
    sealed class Job : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        private Job() : base(true) { }
        protected override bool ReleaseHandle() => XrayProcess.CloseHandle(handle);
    }
    /// <summary>
    /// The sequential field order and sizes must match the native structure, because
    /// SizeOf&lt;Limits&gt; is passed as the buffer length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct BasicLimits
    {
        public long ProcessTime, JobTime; public uint Flags; public nuint Minimum, Maximum;
        public uint Active; public nuint Affinity; public uint Priority, Scheduling;
    }
    [StructLayout(LayoutKind.Sequential)] struct IoCounters
    { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
    /// <summary>
    /// Only Basic.Flags is set; every other field stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Limits
    {
        public BasicLimits Basic; public IoCounters Io;
        public nuint ProcessMemory, JobMemory, PeakProcess, PeakJob;
    }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern Job CreateJobObject(nint attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetInformationJobObject(Job job, int type, ref Limits limits, uint length);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AssignProcessToJobObject(Job job, nint process);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool AttachConsole(uint pid);
    [DllImport("kernel32.dll")] static extern bool FreeConsole();
    [DllImport("kernel32.dll")] static extern bool SetConsoleCtrlHandler(nint handler, bool add);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GenerateConsoleCtrlEvent(uint signal, uint group);
}
