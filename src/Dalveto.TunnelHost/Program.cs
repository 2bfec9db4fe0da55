/*
 * Runs the elevated tunnel host: it dispatches on command-line switches to self-checks, service
 * modes, manager install or a broker session driven by the UI. The broker connects to the UI's
 * named pipe and takes a machine-wide mutex lease so only one session runs at a time. It then
 * reads one JSON request and either handles a maintenance action or connects. To connect, it
 * fetches profiles (falling back to a saved copy) and optionally refreshes service rules. It then
 * hands each attempt to TunnelRecovery, choosing ProxySession or RunNative. RunNative starts the
 * native service and polls counters and internet probes until the UI's next line arrives, and
 * FailedAttempt turns errors into events and a retry decision.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dalveto.Desktop.Core;

namespace Dalveto.TunnelHost;

internal static class Program
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options parse the
    /// request and serialize every event line.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Holds the named global mutex on a dedicated thread, because a mutex must be released by the
    /// thread that acquired it, while the session awaits across pool threads. Acquired becomes true
    /// when this process owns the mutex, false when another holder has it, or faults if creating it
    /// fails.
    /// </summary>
    internal sealed class BrokerLease : IDisposable
    {
        private readonly Thread thread;
        private readonly ManualResetEventSlim release = new();
        /// <summary>
        /// Asynchronous continuations keep the awaiting session from running inline on the lease
        /// thread, which must go on to block on release.
        /// </summary>
        private readonly TaskCompletionSource<bool> acquired = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task<bool> Acquired => acquired.Task;
        public BrokerLease()
        {
            thread = new Thread(() =>
            {
                try
                {
                    using var mutex = new Mutex(false, "Global\\MivaVan.DALVETO.AwgBroker");
                    bool owns;
                    // WaitOne(0) only polls. An abandoned mutex, left by an owner that exited
                    // without releasing it, still grants ownership, so it counts as owned.
                    try { owns = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owns = true; }
                    acquired.TrySetResult(owns);
                    // The owning thread parks here until Dispose signals, then releases from the
                    // same thread; a non-owner just lets the thread end.
                    if (owns) { release.Wait(); mutex.ReleaseMutex(); }
                }
                catch (Exception error) { acquired.TrySetException(error); }
            }) { IsBackground = true };
            thread.Start();
        }
        /// <summary>
        /// Signals the thread to release the mutex and waits at most 2 seconds for it before
        /// disposing the event.
        /// </summary>
        public void Dispose() { release.Set(); thread.Join(2000); release.Dispose(); }
    }

    /// <summary>
    /// Exit codes: 0 for success, 1 for any thrown error or failed check, 2 for unrecognized
    /// arguments and 5 when not elevated; the other modes return their own codes. Both verify modes
    /// run before the elevation check.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        try
        {
            if (args.Length == 1 && args[0] == "--verify-engine")
            {
                // Each native file's SHA-256 is checked first; a mismatch throws, and the outer
                // catch turns that into 1.
                foreach (var (file, sha256) in NativeRuntime.NativeFiles) NativeRuntime.Verify(Path.Combine(AppContext.BaseDirectory, file), sha256);
                var bridgePath = Path.Combine(AppContext.BaseDirectory, "awgbridge.exe");
                var bridgeCheck = new ProcessStartInfo(bridgePath)
                {
                    Arguments = "--verify-engine",
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardError = true, RedirectStandardOutput = true
                };
                using (var check = Process.Start(bridgeCheck)) {
                    if (check == null) return 1;
                    // If the bridge check runs past 15 seconds, WaitAsync throws TimeoutException,
                    // which the outer catch maps to exit code 1.
                    await check.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
                    if (check.ExitCode != 0) return 1;
                }
                var native = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "tunnel.dll"));
                // GetExport throws when the export is absent, so this line only checks that it
                // exists; the handle is not used afterwards.
                NativeLibrary.GetExport(native, "WireGuardTunnelService");
                EndpointRoute.VerifyLayout();
                EndpointRoute.VerifySnapshotApi();
                EndpointRoute.TunnelLease.VerifyPolicy();
                WfpNative.VerifyLayout();
                return 0;
            }
            if (args.Length == 1 && args[0] == "--verify-xray-lifecycle") return await VerifyXrayLifecycle();
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return 5;
            if (args.Length == 1 && args[0] == "--manager-service") return ManagerService.Run();
            // The pipe name must be "DALVETO-", decimal digits, a hyphen and exactly 32 lowercase
            // hex characters; install and broker modes also need a numeric UI process id.
            if (args.Length == 3 && args[0] == "--install-manager" && int.TryParse(args[2], out var installUiPid) &&
                Regex.IsMatch(args[1], "^DALVETO-[0-9]+-[a-f0-9]{32}$"))
                return await ManagerService.Install(args[1], installUiPid);
            if (args.Length == 2 && args[0] == "--service" && int.TryParse(args[1], out var worker))
                return await NativeRuntime.RunService(worker);
            if (args.Length == 2 && args[0] == "--proxy-service" && int.TryParse(args[1], out var proxyWorker))
                return ProxyService.Run(proxyWorker);
            // Every argument set not matched above ends here and yields 2 unless it is a
            // well-formed broker call.
            if (args.Length != 3 || args[0] != "--broker" || !int.TryParse(args[2], out var uiPid) || !Regex.IsMatch(args[1], "^DALVETO-[0-9]+-[a-f0-9]{32}$")) return 2;
            return await Broker(args[1], uiPid);
        }
        catch
        {
            return 1;
        }
    }
    /// <summary>
    /// Connects as a client within 30 seconds and checks the pipe's server against the UI process
    /// id before any data is read. It then frames each event as one JSON line.
    /// </summary>
    private static async Task<int> Broker(string pipeName, int uiPid)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(30000);
        LocalPipe.VerifyServer(pipe, uiPid);
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
        // AutoFlush pushes each event line to the UI at once; leaveOpen is set because the pipe
        // has its own using.
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
        return await BrokerSession(reader, async value => await writer.WriteLineAsync(JsonSerializer.Serialize(value, Json)));
    }
    /// <summary>
    /// Runs the whole session under the lease, and any exception ends as a single "error" event
    /// with code 1. The first line read is the request; for a connect, the next line is the stop
    /// command.
    /// </summary>
    internal static async Task<int> BrokerSession(StreamReader reader, Func<TunnelEvent, Task> send)
    {
        using var lease = new BrokerLease();
        try
        {
            if (!await lease.Acquired) throw new ApiException("Другой туннель DALVETO уже запущен. Сначала отключите его");

            // One 30-second budget covers reading the request, the profile fetch and the rule
            // refresh.
            using var opening = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var commandLine = await LocalPipe.ReadLine(reader, opening.Token);
            // A closed pipe gives a null line and a null request, which falls through to the
            // invalid-request error below.
            var request = commandLine == null ? null : JsonSerializer.Deserialize<TunnelRequest>(commandLine, Json);
            if (request?.Action == "uninstall-manager")
            {
                // Both the tunnel service and the proxy service are stopped before the guard and
                // the manager service are removed.
                await Scm.Stop(true, default);
                await Scm.Stop(true, default, "DALVETO-PROXY");
                if (KernelGuard.Active) KernelGuard.Release();
                ManagerScm.DeleteSelf();
                ManagerService.FinishUninstall();
                await send(new TunnelEvent("uninstalled", "Сетевой сервис DALVETO удалён"));
                return 0;
            }
            // guard-test only reports the self-test; restore-internet stops both services and
            // releases the guard even when it is not marked active.
            if (request?.Action is "guard-test" or "restore-internet")
            {
                if (request.Action == "guard-test") await send(new TunnelEvent("checked", await KernelGuard.SelfTest()));
                else
                {
                    await Scm.Stop(true, default);
                    await Scm.Stop(true, default, "DALVETO-PROXY");
                    KernelGuard.Release();
                    await send(new TunnelEvent("stopped", "Обычный интернет восстановлен. Фильтры защиты DALVETO сняты"));
                }
                return 0;
            }
            // Unknown actions, a missing token or a profile id that is not connectable all end as
            // the same invalid-request error.
            if (request?.Action != "connect" || string.IsNullOrEmpty(request.Token) ||
                !VpnProfile.ConnectableId(request.ProfileId))
                throw new ApiException("Некорректный запрос подключения");
            using var api = new DalvetoApi { Token = request.Token };
            var split = (request.Split ?? new SplitSettings()).Validated();
            ProfileBundle bundle;
            try
            {
                // The fetch gets 4 seconds when the UI already reports the server unavailable,
                // otherwise 12, still bounded by the opening deadline. A fetched bundle is saved
                // under the token for later offline starts.
                bundle = await ProfileRequest.Run(api.Profiles,
                    TimeSpan.FromSeconds(request.ServerUnavailable ? 4 : 12), opening.Token);
                NativeRuntime.SaveProfiles(request.Token, bundle);
            }
            catch (Exception error) when (ProfileCache.UseCacheFor(error))
            {
                var cachedBundle = NativeRuntime.LoadProfiles(request.Token)?.Bundle;
                if (cachedBundle == null)
                    throw new ApiException("Сервер DALVETO недоступен, а сохранённых профилей на этом ПК нет. Подключитесь, когда сервер ответит");
                bundle = cachedBundle;
                await send(new TunnelEvent("starting", "Сервер DALVETO недоступен · подключаем по сохранённым профилям"));
            }
            // The profile must match the id, be connectable and be unexpired right now. If several
            // entries match, SingleOrDefault throws and the generic failure message is sent.
            var profile = bundle.Profiles.SingleOrDefault(p => p.Id == request.ProfileId && p.CanConnect && p.ExpiresAt > DateTimeOffset.UtcNow)
                ?? throw new ApiException("Профиль больше недоступен. Обновите подписку");
            if (split.Enabled)
            {
                var rulesDirectory = Path.Combine(NativeRuntime.Data, "routes");
                NativeRuntime.ProtectedDirectory(rulesDirectory);
                await send(new TunnelEvent("starting", "Проверяем актуальность правил сервисов…"));
                // Running out of the opening deadline during the refresh is swallowed and the
                // connection continues; any other refresh error aborts the session.
                try { await ServiceRules.Refresh(rulesDirectory, false, opening.Token); }
                catch (OperationCanceledException) when (opening.IsCancellationRequested) { }
                await send(new TunnelEvent("starting", "Применяем правила сервисов · " + ServiceRules.Version));
            }
            // Starts reading the next line with no deadline. This one task completes when the UI
            // sends a command or the pipe closes, and every attempt watches it as its stop signal.
            var command = LocalPipe.ReadLine(reader, CancellationToken.None);
            using var subscriptionCheck = new BackgroundProfileCheck(api.Profiles,
                profile.Id, profile.ExpiresAt, null, profile.Protocol);
            // vless and hysteria2 profiles, and split settings that need proxy routing, go through
            // the proxy session; everything else goes to RunNative, which accepts only awg-conf
            // payloads.
            var useProxy = profile.Protocol is "vless" or "hysteria2" || split.RequiresProxyRouting;
            // TunnelRecovery gets a factory that builds one attempt per call; the last delegate
            // releases the kernel guard if it is active.
            return await TunnelRecovery.Run(command,
                report => useProxy
                    ? ProxySession.Run(profile, command, report, split, bundle, subscriptionCheck)
                    : RunNative(profile, command, report, split, bundle, subscriptionCheck),
                send, () => { if (KernelGuard.Active) KernelGuard.Release(); });
        }
        catch (Exception error)
        {
            // Sending can fail when the pipe is already gone; that failure is ignored so the exit
            // code is still 1.
            try { await send(new TunnelEvent("error", FailureMessage(error))); } catch { }
            return 1;
        }
    }
    /// <summary>
    /// Makes one native tunnel attempt. It returns code 0 after a stop requested by the UI or
    /// caused by pipe loss, or the FailedAttempt result otherwise. started marks that the service
    /// may be running, so catch and finally stop it.
    /// </summary>
    private static async Task<TunnelAttempt> RunNative(VpnProfile profile, Task<string> command,
        Func<TunnelEvent, Task> send, SplitSettings split, ProfileBundle bundle, BackgroundProfileCheck subscriptionCheck)
    {
        const int MaxWireGuardConfig = 64 * 1024;
        // 1 is the Windows service-controller value for a stopped service.
        const uint ServiceStopped = 1;
        EndpointRoute? endpointRoute = null;
        EndpointRoute.TunnelLease? routeLease = null;
        var started = false;
        KernelGuard? kernelGuard = null;
        TunnelNetworkSnapshot? tunnelNetwork = null;
        try
        {
            subscriptionCheck.Poll();
            if (profile.Format != "awg-conf") throw new ApiException("Неподдерживаемый формат профиля");
            var parsedConfig = AwgConfiguration.Parse(profile.Payload);
            var config = parsedConfig.Text;
            await send(new TunnelEvent("starting", "Windows разрешила запуск. Подготавливаем туннель…"));
            // Stopping both services first keeps an earlier tunnel or proxy service from running
            // alongside this one.
            await Scm.Stop(true, default);
            await Scm.Stop(true, default, "DALVETO-PROXY");
            endpointRoute = await EndpointRoute.Protect(parsedConfig.Endpoint);
            // The config is rewritten to the address the endpoint route protects, so the engine
            // dials the same address the bypass route covers.
            config = parsedConfig.WithEndpoint(endpointRoute.Address);
            NativeRuntime.Install();
            if (split.KillSwitch)
            {
                var uri = new Uri("udp://" + parsedConfig.Endpoint);
                kernelGuard = await KernelGuard.Arm(bundle, uri.DnsSafeHost,
                    endpointRoute.Address, uri.Port, true);
            }
            else if (KernelGuard.Active) KernelGuard.Release();
            // Set before the secret is written and the service starts, so any later failure makes
            // catch and finally stop the service.
            started = true;
            NativeRuntime.SaveSecret(config, MaxWireGuardConfig);
            Scm.Start(Environment.ProcessId);
            await AdapterDns.Apply(parsedConfig.DnsServers);
            // The lease waits for the adapter address and routes to be ready, reporting each
            // snapshot as a validating event.
            routeLease = await EndpointRoute.TunnelLease.Create("DALVETO-AWG", async snapshot =>
                await send(new TunnelEvent("validating", "Проверяем готовность адреса и маршрутов Windows…", Network: snapshot)));
            if (kernelGuard != null) kernelGuard.Attach("DALVETO-AWG");
            endpointRoute.VerifyBypass();
            // Drops the local reference to the config text once the service has started from the
            // saved secret.
            Interlocked.Exchange(ref config, string.Empty);
            await send(new TunnelEvent("handshaking", "Служба запущена. Ждём ответ сервера AmneziaWG…"));
            var openedAt = DateTimeOffset.UtcNow;
            // The probe uses no proxy (port 0), so it follows system routing through the tunnel.
            using var internetCheck = new BackgroundInternetCheck(token => InternetProbe(0, "", token));
            var health = new TunnelHealth();
            var connected = false;
            var presumablyHealthy = false;
            DateTimeOffset? verifiedAt = null;
            var verification = "not-tested";
            long verificationLatency = 0;
            // Adapter DNS servers and addresses are read once here and repeated in every status
            // event.
            var networks = NetworkInterface.GetAllNetworkInterfaces();
            var routeAdapter = Array.Find(networks, item => item.Name == "DALVETO-AWG");
            var dns = routeAdapter?.GetIPProperties().DnsAddresses.Select(address => address.ToString());
            var dnsServers = dns == null ? "" : string.Join(", ", dns);
            var addresses = routeAdapter?.GetIPProperties().UnicastAddresses.Select(address => address.Address.ToString());
            var tunnelAddress = addresses == null ? "" : string.Join(", ", addresses);
            while (!command.IsCompleted)
            {
                subscriptionCheck.Poll();
                var status = Scm.GetStatus("DALVETO-AWG");
                if (status.State == ServiceStopped) throw new TunnelInterruptedException("Служба AmneziaWG остановилась.");
                // When the route check fails, the UI is told the tunnel is limited and the rest of
                // this 2-second cycle is skipped.
                if (!health.Routes(() => { endpointRoute.VerifyBypass(); EndpointRoute.VerifyTunnel("DALVETO-AWG"); }, presumablyHealthy, kernelGuard != null))
                {
                    await send(new TunnelEvent("limited", "Проверяем маршруты Windows после потери связи…"));
                    await Task.WhenAny(command, Task.Delay(2000));
                    continue;
                }
                TunnelCounters state;
                try { state = await Counters(); }
                catch (Exception error) when (error is IOException or TimeoutException or OperationCanceledException) { state = new TunnelCounters(0, 0, 0); }
                var openedAtTimestamp = openedAt.ToUnixTimeSeconds();
                // Only a handshake within 5 seconds before opening counts, so one left from an
                // earlier run is ignored. Opened at 1000, a handshake at 996 counts and one at 994
                // does not.
                var hasTunnelHandshake = state.Handshake >= openedAtTimestamp - 5;
                // Under 1 KiB received while over 64 MiB (67,108,864 bytes) has been sent is
                // treated as a routing loop. This ApiException is not a transient error, so
                // FailedAttempt does not mark it for retry.
                if (state.Rx < 1024 && state.Tx > 64 * 1024 * 1024)
                    throw new ApiException("Нет ответного трафика при быстром росте отправки. Туннель остановлен для защиты от маршрутной петли");
                // No handshake within 45 seconds is an interruption, a transient error.
                if (verifiedAt == null && !hasTunnelHandshake && DateTimeOffset.UtcNow - openedAt > TimeSpan.FromSeconds(45)) throw new TunnelInterruptedException("Сервер AmneziaWG не ответил за 45 секунд.");
                if (hasTunnelHandshake) verifiedAt ??= DateTimeOffset.UtcNow;
                // Probe samples are used only after the first handshake, and only when Poll yields
                // a new one. Once any probe succeeds, presumablyHealthy stays true.
                if (verifiedAt != null && internetCheck.Poll() is { } sample)
                {
                    (connected, verification, verificationLatency) = sample;
                    health.Traffic(connected, presumablyHealthy, state.Rx);
                    presumablyHealthy |= connected;
                    if (connected) kernelGuard?.Publish("connected");
                }
                // Phases: handshaking until the first handshake, connected after a good probe,
                // limited when an earlier probe was good, otherwise validating.
                var phase = verifiedAt == null ? "handshaking" :
                    connected ? "connected" : presumablyHealthy ? "limited" : "validating";
                await send(new TunnelEvent(phase,
                    verifiedAt == null ? "Ждём рукопожатие с сервером…" :
                    connected ? "Подключено · интернет работает" : "Туннель подключён · интернет пока не подтверждён",
                    state.Rx, state.Tx, state.Handshake, connected, dnsServers, tunnelAddress, verification,
                    Network: null, connected ? verificationLatency : 0));
                // If 25 seconds pass after the handshake with no successful probe, the attempt
                // fails as interrupted.
                if (verifiedAt is { } verifiedTime &&
                    !presumablyHealthy &&
                    DateTimeOffset.UtcNow - verifiedTime > TimeSpan.FromSeconds(25))
                    throw new TunnelInterruptedException("Рукопожатие есть, но передача данных не прошла проверку.");
                await Task.WhenAny(command, Task.Delay(2000));
            }
            var line = await command;
            // A disconnect releases the guard; any other line, or a closed pipe, leaves the guard
            // armed and published as blocked, so traffic outside the tunnel stays blocked.
            var disconnectRequested = TunnelRequest.IsDisconnect(line);
            await send(new TunnelEvent("disconnecting", "Отключаем туннель и восстанавливаем сеть…"));
            await Scm.Stop(true, default);
            // Clearing started and endpointRoute here keeps finally from stopping the service or
            // disposing the route twice.
            started = false;
            endpointRoute.Dispose();
            endpointRoute = null;
            if (disconnectRequested)
            {
                if (kernelGuard != null) KernelGuard.Release();
                kernelGuard = null;
                await send(new TunnelEvent("stopped", "VPN отключён · маршруты туннеля удалены"));
            }
            else
            {
                if (kernelGuard != null) kernelGuard.Publish("blocked");
                if (kernelGuard != null) await send(new TunnelEvent("blocked", "Связь с приложением потеряна. Защита блокирует выход вне DALVETO"));
                else await send(new TunnelEvent("stopped", "VPN отключён · маршруты туннеля удалены"));
            }
            return new TunnelAttempt(0, null, false);
        }
        catch (Exception error)
        {
            // The network snapshot comes from the exception when it carries one, otherwise from
            // the adapter if the service had started.
            tunnelNetwork = error is TunnelNetworkException networkError ? networkError.Snapshot :
                started ? EndpointRoute.Inspect("DALVETO-AWG") : null;
            // cleaned turns false only when this stop throws; started then stays true, so finally
            // tries the stop once more.
            var cleaned = true;
            if (started)
            {
                try { await Scm.Stop(true, default); started = false; }
                catch { cleaned = false; }
            }
            return FailedAttempt(error, tunnelNetwork, kernelGuard, cleaned, command);
        }
        finally
        {
            if (started)
            {
                try { await Scm.Stop(true, default); }
                catch { }
            }
            endpointRoute?.Dispose();
            routeLease?.Dispose();
            // The saved secret file is deleted on every exit path, and any delete error is
            // ignored.
            try { File.Delete(NativeRuntime.SecretFile); } catch { }
        }
    }
    /// <summary>
    /// With a guard in play, a clean disconnect releases it and reports stopped with code 0; if
    /// that release throws, the state becomes blocked. Retry is allowed only when cleanup succeeded
    /// and the error is one of the listed transient types.
    /// </summary>
    internal static TunnelAttempt FailedAttempt(Exception error, TunnelNetworkSnapshot? network, KernelGuard? guard, bool cleaned, Task<string> command)
    {
        var message = FailureMessage(error);
        var state = cleaned ? "error" : "cleanup-error";
        if (!cleaned) message += " Служба ещё останавливается. Дождитесь завершения.";
        if (guard != null || GuardStatus.Read().Active)
        {
            if (cleaned && command.IsCompletedSuccessfully && TunnelRequest.IsDisconnect(command.Result))
            {
                try
                {
                    KernelGuard.Release();
                    return new TunnelAttempt(0, new TunnelEvent("stopped", "VPN отключён · защита снята"), false);
                }
                catch { }
            }
            state = "blocked";
            try { guard?.Publish("blocked"); } catch { }
            message += " Защита блокирует интернет. Переподключитесь или нажмите «Восстановить обычный интернет».";
        }
        var transientNetwork = error is TunnelInterruptedException or TunnelNetworkException or
            System.Net.NetworkInformation.NetworkInformationException or System.Net.Sockets.SocketException or
            TimeoutException or Win32Exception;
        return new TunnelAttempt(1, new TunnelEvent(state, message, 0, 0, 0, false, "", "", error.GetType().Name, network),
            cleaned && transientNetwork);
    }
    /// <summary>
    /// The three listed exception types carry messages meant for the user; a Win32 error shows its
    /// native code, and anything else gets a generic message.
    /// </summary>
    internal static string FailureMessage(Exception error) => error switch
    {
        ApiException or TunnelNetworkException or TunnelInterruptedException => error.Message,
        Win32Exception network => $"Сбой сетевой службы Windows (код {network.NativeErrorCode}). Повторите подключение.",
        _ => "Не удалось подключить VPN. Обновите профили и повторите."
    };
    /// <summary>
    /// Queries the engine's control pipe with a get request ended by a blank line. It reads within
    /// 2 seconds until an empty or missing line and keeps only rx, tx, handshake and errno entries.
    /// More than 256 lines with no blank one is an error.
    /// </summary>
    private static async Task<TunnelCounters> Counters()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await using var pipe = new NamedPipeClientStream(".", "ProtectedPrefix\\Administrators\\AmneziaWG\\DALVETO-AWG", PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeout.Token);
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
        await writer.WriteAsync("get=1\n\n");
        var lines = new List<string>();
        for (var i = 0; i < 256; i++)
        {
            var line = await LocalPipe.ReadLine(reader, timeout.Token);
            if (string.IsNullOrEmpty(line)) return TunnelCounters.Parse(lines);
            if (line.StartsWith("rx_bytes=", StringComparison.Ordinal) ||
                line.StartsWith("tx_bytes=", StringComparison.Ordinal) ||
                line.StartsWith("last_handshake_time_sec=", StringComparison.Ordinal) ||
                line.StartsWith("errno=", StringComparison.Ordinal))
                lines.Add(line);
        }
        throw new ApiException("Движок вернул неполное состояние туннеля");
    }
    private static HttpClient TunnelHttp(int socksPort, string socksPassword, TimeSpan timeout)
    {
        // Port 0 turns proxying off entirely, which also ignores any system proxy. With redirects
        // off, a 3xx response is recorded as its own status.
        var handler = new HttpClientHandler { UseProxy = socksPort > 0, AllowAutoRedirect = false };
        if (socksPort > 0) handler.Proxy = new WebProxy($"socks5://127.0.0.1:{socksPort}")
        { Credentials = new NetworkCredential("dalveto", socksPassword) };
        return new HttpClient(handler) { Timeout = timeout };
    }
    /// <summary>
    /// Tries two 204 endpoints in order, and the first 204 wins with its latency, never below 1 ms.
    /// Otherwise the last failure's status is returned: http-code, dns-error, https-error or
    /// timeout.
    /// </summary>
    internal static async Task<(bool Ok, string Status, long Latency)> InternetProbe(
        int socksPort = 0, string socksPassword = "", CancellationToken cancel = default)
    {
        using var http = TunnelHttp(socksPort, socksPassword, TimeSpan.FromSeconds(5));
        var last = "probe-error";
        foreach (var url in new[] { "https://www.gstatic.com/generate_204", "https://cp.cloudflare.com/generate_204" })
        {
            cancel.ThrowIfCancellationRequested();
            try
            {
                var watch = Stopwatch.StartNew();
                // Only headers are awaited, so the latency measures time to headers.
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel);
                if (response.StatusCode == HttpStatusCode.NoContent)
                    return (true, "http-204", Math.Max(1, watch.ElapsedMilliseconds));
                last = "http-" + (int)response.StatusCode;
            }
            catch (HttpRequestException error)
            {
                last = error.HttpRequestError == HttpRequestError.NameResolutionError ? "dns-error" : "https-error";
            }
            catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { last = "timeout"; }
        }
        return (false, last, 0);
    }
    /// <summary>
    /// Gets a free loopback port by binding port 0 and stopping the listener. It starts the proxy
    /// core with a sample reality profile and waits 800 ms. It returns 3 if the core already
    /// exited, 0 if it stops gracefully with exit code 0, and 4 otherwise.
    /// </summary>
    private static async Task<int> VerifyXrayLifecycle()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        // 32 bytes in base64 give 43 characters plus one padding sign; the padding is trimmed and
        // the URL-safe alphabet is used.
        var key = Convert.ToBase64String(Enumerable.Repeat((byte)2, 32).ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var profile = ProxyProfile.Parse($"vless://11111111-1111-4111-8111-111111111111@203.0.113.1:443?security=reality&sni=example.com&pbk={key}", "vless");
        var core = await XrayProcess.Start(Path.Combine(AppContext.BaseDirectory, "xray.exe"),
            profile.BuildConfiguration(IPAddress.Parse("203.0.113.1"), false, port), false);
        using var _ = core;
        await Task.Delay(800);
        if (core.HasExited) return 3;
        await core.Stop();
        return core.GracefulStop && core.ExitCode == 0 ? 0 : 4;
    }
}
