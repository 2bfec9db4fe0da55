/*
 * Runs one tunnel session from start to finish. It parses the profile, protects a route to the
 * server endpoint, optionally arms the kill switch, saves a plan with the generated configuration
 * and a random password to the secret file, and starts the named service. It then polls until the
 * command task completes, checking service state, route health, the adapter and probe results, and
 * reports each pass through send. A completed command ends the session as stopped or blocked, and
 * any exception becomes a failed attempt. The finally block stops a still-started service and
 * disposes the routes and secret file.
 */
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalveto.Desktop.Core;

namespace Dalveto.TunnelHost;

internal static class ProxySession
{
    /// <summary>
    /// Returns TunnelAttempt(0) once command completes normally, or whatever Program.FailedAttempt
    /// builds from the exception; command is the only signal that ends the polling loop.
    /// </summary>
    public static async Task<TunnelAttempt> Run(
        VpnProfile profile,
        Task<string> command,
        Func<TunnelEvent, Task> send,
        SplitSettings split,
        ProfileBundle profiles,
        BackgroundProfileCheck subscriptionCheck)
    {
        subscriptionCheck.Poll();
        // Both "awg" and "awg31" go through AwgConfiguration; the generic ProxyProfile parser runs
        // only when awgBasis is null.
        bool awg = profile.Protocol is "awg" or "awg31";
        var awgBasis = awg ? AwgConfiguration.Parse(profile.Payload) : null;
        var basis = awgBasis is null
            ? ProxyProfile.Parse(profile.Payload, profile.Protocol)
            : null;
        // An awg configuration must arrive as "awg-conf" and anything else as "uri"; this throws
        // before any service or route is touched.
        if (profile.Format != (awgBasis is null ? "uri" : "awg-conf"))
            throw new ApiException("Неподдерживаемый формат профиля", false, false);

        // Declared outside the try so catch and finally can undo exactly the steps that were
        // reached.
        EndpointRoute? endpoint = null;
        EndpointRoute.TunnelLease? tunnelRoutes = null;
        bool started = false;
        KernelGuard? killSwitch = null;
        bool interfaceAttached = false;
        try
        {
            await send(new TunnelEvent("starting", $"Windows разрешила запуск. Подготавливаем {profile.ProtocolLabel}…", 0, 0, 0, false, "", "", "", null));
            await Scm.Stop(true, CancellationToken.None, null);
            await Scm.Stop(true, CancellationToken.None, "DALVETO-PROXY");
            // The protected route's Address is reused below for the kill switch and the generated
            // configuration.
            endpoint = await EndpointRoute.Protect(awgBasis?.Endpoint ?? basis!.Endpoint);
            NativeRuntime.Install();
            if (split.KillSwitch)
            {
                var destination = new Uri("udp://" + (awgBasis?.Endpoint ?? basis!.Endpoint));
                // The last argument is true for awg profiles and for hysteria2.
                killSwitch = await KernelGuard.Arm(profiles, destination.DnsSafeHost, endpoint.Address, destination.Port, (awgBasis != null || profile.Protocol == "hysteria2"));
            }
            else if (KernelGuard.Active) KernelGuard.Release();
            // From here on, catch and finally stop the service, even if a failure comes before
            // Scm.Start below.
            started = true;
            // 32 random bytes become 64 lowercase hex characters; the same value goes to the
            // bridge, split.Apply and the probe, so all three agree.
            var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            var bridge = awgBasis?.ForBridge(endpoint.Address, password);
            // For awg the configuration is built from the password alone and the bridge carries
            // the endpoint; otherwise the profile builds it around the protected address.
            var basisJson = JsonNode.Parse(bridge is null
                ? basis!.BuildConfiguration(endpoint.Address, true)
                : ProxyProfile.BuildAwgConfiguration(password))!.AsObject();
            int probePort = 0;
            if (split.RequiresProxyRouting)
            {
                // Port 0 lets the OS pick a free loopback port, whose number is kept after the
                // listener stops; without proxy routing probePort stays 0.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                probePort = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                split.Apply(basisJson, probePort, password);
            }
            // Saved under the ProxyPlan.MaxBytes limit; the finally block deletes this file on
            // every path.
            NativeRuntime.SaveSecret(JsonSerializer.Serialize(
                new ProxyPlan { Xray = basisJson, Awg = bridge }), ProxyPlan.MaxBytes);
            Scm.Start(Environment.ProcessId, "DALVETO-PROXY");
            var startedAt = DateTimeOffset.UtcNow;
            // Disposed when the try scope ends, which stops the background probes.
            using var probes = new BackgroundInternetCheck(token =>
                Program.InternetProbe(probePort, password, token));
            var health = new TunnelHealth();
            bool connected = false;
            bool sustained = false;
            DateTimeOffset? stoppingSince = null;
            DateTimeOffset? adapterSeenAt = null;
            string verification = "not-tested";
            long pingMs = 0;

            await send(new TunnelEvent("validating", "Туннель запущен. Проверяем передачу данных…", 0, 0, 0, false, "", "", "", null));
            // Every wait below races command against a delay, so a command wakes the loop at once
            // instead of after the full pause.
            while (!command.IsCompleted)
            {
                var now = DateTimeOffset.UtcNow;
                subscriptionCheck.Poll();
                var service = Scm.GetStatus("DALVETO-PROXY");
                // State 1 ends the session: exit code 2 becomes an ApiException, and every other
                // code becomes a TunnelInterruptedException.
                if (service.State == 1)
                {
                    var message = service.ServiceExit switch
                    {
                        2 => "Сетевая служба не смогла прочитать конфигурацию маршрутов.",
                        3 => "Мост AmneziaWG остановился.",
                        4 => "Движок маршрутизации Xray остановился.",
                        _ => $"Сетевая служба VPN остановилась (код Windows {service.Win32Exit})."
                    };
                    if (service.ServiceExit == 2)
                        throw new ApiException(message, false, false);
                    throw new TunnelInterruptedException(message);
                }
                if (service.State == 3)
                {
                    // stoppingSince is never reset, so the 15 s limit counts from the first
                    // state-3 sighting; checks every 0.5 s throw on the first one past 15 s.
                    stoppingSince ??= now;
                    if (now - stoppingSince > TimeSpan.FromSeconds(15))
                        throw new TunnelInterruptedException("Движок маршрутизации завершает работу.");
                    await Task.WhenAny(command, Task.Delay(500));
                    continue;
                }
                // SingleOrDefault throws if two up adapters share the name, and that exception
                // lands in the catch.
                var adapter = NetworkInterface.GetAllNetworkInterfaces()
                    .SingleOrDefault(n => n.Name == "DALVETO-PROXY" && n.OperationalStatus == OperationalStatus.Up);
                // The tunnel check runs only once a lease exists; a failed check reports "limited"
                // and retries after 1.5 s without reading the adapter.
                if (!health.Routes(() =>
                    {
                        endpoint!.VerifyBypass();
                        if (tunnelRoutes != null) EndpointRoute.VerifyTunnel("DALVETO-PROXY");
                    }, sustained, killSwitch != null))
                {
                    await send(new TunnelEvent("limited", "Проверяем маршруты Windows после потери связи…", 0, 0, 0, false, "", "", "", null));
                    await Task.WhenAny(command, Task.Delay(1500));
                    continue;
                }
                long bytesRx = 0, bytesTx = 0;
                string dns = "";
                string interfaceAddresses = "";
                if (adapter is not null)
                {
                    // The lease is created once, on the first adapter sighting; its snapshot
                    // callback reports progress as "validating".
                    tunnelRoutes ??= await EndpointRoute.TunnelLease.Create(
                        "DALVETO-PROXY", snapshot => send(new TunnelEvent("validating", "Проверяем готовность адреса и маршрутов Windows…", 0, 0, 0, false, "", "", "", snapshot)));
                    // Set once; this starts the 25 s window checked below.
                    adapterSeenAt ??= DateTimeOffset.UtcNow;
                    if (killSwitch != null && !interfaceAttached)
                    {
                        killSwitch.Attach("DALVETO-PROXY");
                        interfaceAttached = true;
                    }
                    var stats = adapter.GetIPStatistics();
                    bytesRx = stats.BytesReceived;
                    bytesTx = stats.BytesSent;
                    var props = adapter.GetIPProperties();
                    dns = string.Join(", ", props.DnsAddresses);
                    interfaceAddresses = string.Join(", ", props.UnicastAddresses.Select(a => a.Address));
                    // Poll yields a sample only when one is ready. Counters are re-read so they
                    // include the probe's traffic. Without proxy routing, a probe success with
                    // zero received bytes still counts as not connected.
                    if (probes.Poll() is { } sample)
                    {
                        (connected, verification, pingMs) = sample;
                        stats = adapter.GetIPStatistics();
                        bytesRx = stats.BytesReceived;
                        bytesTx = stats.BytesSent;
                        connected = connected && (split.RequiresProxyRouting || bytesRx > 0);
                        health.Traffic(connected, sustained, split.RequiresProxyRouting ? 0 : bytesRx);
                        // sustained latches true. After that, a missing adapter throws and the 25
                        // s deadline no longer applies.
                        sustained |= connected;
                        if (connected) killSwitch?.Publish("connected");
                    }
                }
                else if (sustained)
                    throw new TunnelInterruptedException("Адаптер VPN исчез.");
                // Under 1024 bytes received while more than 64 MiB (67,108,864 bytes) were sent
                // ends the session.
                if (bytesRx < 1024 && bytesTx > 64 * 1024 * 1024)
                    throw new ApiException("Нет ответного трафика при быстром росте отправки. Туннель остановлен для защиты от маршрутной петли", false, false);
                // The phase is "connected", else "limited" once a connection was ever seen, else
                // "validating"; ping is reported only while connected.
                await send(new TunnelEvent(
                    connected ? "connected" : sustained ? "limited" : "validating",
                    connected ? "Подключено · интернет работает" : $"Проверяем интернет через {profile.ProtocolLabel}…",
                    bytesRx, bytesTx, 0, connected, dns, interfaceAddresses, verification, null, connected ? pingMs : 0));
                // Before the adapter appears, the 25 s window runs from startedAt instead.
                if (!sustained && DateTimeOffset.UtcNow - adapterSeenAt.GetValueOrDefault(startedAt) > TimeSpan.FromSeconds(25))
                    throw new TunnelInterruptedException($"Передача данных через {profile.ProtocolLabel} не прошла проверку.");
                await Task.WhenAny(command, Task.Delay(1500));
            }

            // command has already completed, so this returns without waiting.
            var request = await command;
            bool disconnect = TunnelRequest.IsDisconnect(request);
            await send(new TunnelEvent("disconnecting", "Отключаем туннель и восстанавливаем сеть…", 0, 0, 0, false, "", "", "", null));
            await Scm.Stop(true, CancellationToken.None, "DALVETO-PROXY");
            // Cleared right after the stop, and endpoint is nulled after disposal, so finally
            // neither stops nor disposes them again.
            started = false;
            endpoint.Dispose();
            endpoint = null;
            // Only a disconnect releases the kill switch; any other command leaves it armed and
            // publishes "blocked".
            if (disconnect)
            {
                if (killSwitch != null) KernelGuard.Release();
                killSwitch = null;
                await send(new TunnelEvent("stopped", "VPN отключён · маршруты туннеля удалены", 0, 0, 0, false, "", "", "", null));
            }
            else if (killSwitch != null)
            {
                killSwitch.Publish("blocked");
                await send(new TunnelEvent("blocked", "Связь с приложением потеряна. Защита блокирует выход вне DALVETO", 0, 0, 0, false, "", "", "", null));
            }
            else await send(new TunnelEvent("stopped", "VPN отключён · маршруты туннеля удалены", 0, 0, 0, false, "", "", "", null));
            return new TunnelAttempt(0);
        }
        catch (Exception ex)
        {
            // The snapshot comes from a network exception when there is one; otherwise routes are
            // inspected only if the service may be running.
            var snapshot = ex is TunnelNetworkException netFailure ? netFailure.Snapshot : started ? EndpointRoute.Inspect("DALVETO-PROXY") : null;
            bool cleaned = true;
            // If this stop throws, cleaned is false and started stays true, so finally tries the
            // stop once more.
            if (started)
            {
                try { await Scm.Stop(true, CancellationToken.None, "DALVETO-PROXY"); started = false; }
                catch { cleaned = false; }
            }
            return Program.FailedAttempt(ex, snapshot, killSwitch, cleaned, command);
        }
        finally
        {
            // No failure or cancellation path may keep the privileged bridge alive.
            if (started)
            {
                try { await Scm.Stop(true, CancellationToken.None, "DALVETO-PROXY"); }
                catch { }
            }
            // On the normal path endpoint is already null; tunnelRoutes is disposed here on every
            // path, and errors from deleting the file are ignored.
            endpoint?.Dispose();
            tunnelRoutes?.Dispose();
            try { File.Delete(NativeRuntime.SecretFile); } catch { }
        }
    }
}
