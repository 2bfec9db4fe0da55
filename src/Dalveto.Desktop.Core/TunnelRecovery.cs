using System.Diagnostics;

namespace Dalveto.Desktop.Core;

internal sealed record TunnelAttempt(int ExitCode, TunnelEvent? Error = null, bool Retryable = false);

/// <summary>Recovery only consumes the setup handle's final classified result.</summary>
// Retries driver failures automatically (2/5/10 s): a flap counts while the tunnel was never settled;
// a reconnect that held for a minute counts as a fresh start, so scattered ISP micro-drops are recovered
// indefinitely yet a tunnel that has never connected still gives up after a single retry.
internal static class TunnelRecovery
{
    private static readonly int[] Delays = [2, 5, 10];

    public static async Task<int> Run(
        Task<string> command,
        Func<Func<TunnelEvent, Task>, Task<TunnelAttempt>> attempt,
        Func<TunnelEvent, Task> send,
        Action releaseGuard,
        Func<TimeSpan, Task>? delay = null)
    {
        delay ??= duration => Task.Delay(duration);
        var retries = 0;
        var wasOnline = false;
        TunnelAttempt result;
        TunnelEvent? error;
        do
        {
            var online = new Stopwatch();
            result = await attempt(update =>
            {
                if (update.State == "connected")
                {
                    wasOnline = true;
                    online.Start();
                }
                else if (update.State == "limited")
                {
                    online.Reset();
                }

                if (retries > 0 && !online.IsRunning &&
                    update.State is "starting" or "handshaking" or "validating")
                {
                    update = update with { State = "recovering" };
                }

                return send(update);
            });
            error = result.Error;
            if (error is null)
                return result.ExitCode;
            if (online.Elapsed >= TimeSpan.FromMinutes(1))
                retries = 0;
            if (!result.Retryable || retries == (wasOnline ? Delays.Length : 1))
            {
                await send(error);
                return result.ExitCode;
            }

            var pause = TimeSpan.FromSeconds(Delays[retries++]);
            if (!command.IsCompleted)
            {
                await send(new TunnelEvent("recovering",
                    wasOnline
                        ? $"Восстанавливаем подключение · попытка {retries} из {Delays.Length}"
                        : "Повторяем запуск после сетевого сбоя…",
                    Probe: error.Probe,
                    Network: error.Network));
                await Task.WhenAny(command, delay(pause));
            }
        } while (!command.IsCompleted);
        if (command.IsCompletedSuccessfully && TunnelRequest.IsDisconnect(command.Result))
        {
            releaseGuard();
            await send(new TunnelEvent("stopped", "VPN отключён · маршруты туннеля удалены"));
            return 0;
        }

        await send(error);
        return result.ExitCode;
    }
}

internal sealed class TunnelInterruptedException(string message) : Exception(message);

/// <summary>Requires a confirmed outage or repeated interface and ping validation faults.</summary>
internal sealed class TunnelHealth
{
    private int routeFailures;
    private int trafficFailures;
    private long lastRx;

    /// <summary>Проверка маршрутов раунда: false — сбой пока терпим (limited), повторный или до проверки — исключение.</summary>
    public bool Routes(Action check, bool validated, bool guarded)
    {
        try { check(); routeFailures = 0; return true; }
        catch (Exception error) when (error is TunnelInterruptedException or TunnelNetworkException)
        {
            // Без защиты WFP трафик при сломанных маршрутах может уйти мимо туннеля: терпим меньше повторов.
            if (!validated || ++routeFailures > (guarded ? 5 : 2)) throw;
            return false;
        }
    }

    public void Traffic(bool online, bool validated, long rx)
    {
        trafficFailures = online || rx > lastRx ? 0 : trafficFailures + 1;
        lastRx = rx;
        if (validated && trafficFailures >= 3)
            throw new TunnelInterruptedException("Нет ответа на повторные проверки интернета через VPN.");
    }
}
