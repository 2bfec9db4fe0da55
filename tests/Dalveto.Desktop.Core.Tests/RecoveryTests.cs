/*
 * Drives TunnelRecovery.Run with scripted attempts and records each event it sends, each pause it
 * asks for and whether it released the guard. The Run helper numbers the attempts and exposes a
 * command task the tests can complete mid-pause. By default it swaps real delays for a recorder
 * that returns at once. The tests pin the schedule: one 2-second retry for a tunnel that never
 * reported connected, pauses of 2, 5 and 10 seconds for one that was online, and a schedule that
 * starts over after a minute online.
 */
namespace Dalveto.Desktop.Core.Tests;

public class RecoveryTests
{
    /// <summary>
    /// Shared failure event. Tests check with Assert.Same that the final event sent is this same
    /// instance, so recovery passes the attempt's own error through unchanged.
    /// </summary>
    static readonly TunnelEvent Failure = new("error", "Сервер AmneziaWG не ответил за 45 секунд.");

    /// <summary>
    /// Collects what TunnelRecovery.Run emits: Sent holds events in sending order and Pauses the
    /// requested delays. Completing Command while a pause is running is how the tests make a
    /// disconnect or the app leaving arrive.
    /// </summary>
    sealed class Run
    {
        public readonly List<TunnelEvent> Sent = [];
        public readonly List<TimeSpan> Pauses = [];
        public readonly TaskCompletionSource<string> Command = new();
        /// <summary>
        /// Incremented before each call, so the first attempt receives 1 and after the run it
        /// equals the number of attempts made.
        /// </summary>
        public int Attempts;
        public bool Released;

        /// <summary>
        /// The default delay only records the pause and completes at once, so a whole retry
        /// sequence runs without waiting. The release callback sets Released.
        /// </summary>
        public Task<int> Start(Func<int, Func<TunnelEvent, Task>, Task<TunnelAttempt>> attempt, Func<TimeSpan, Task>? delay = null) =>
            TunnelRecovery.Run(Command.Task, report => attempt(++Attempts, report),
                e => { Sent.Add(e); return Task.CompletedTask; }, () => Released = true,
                delay ?? (pause => { Pauses.Add(pause); return Task.CompletedTask; }));
    }

    [Fact]
    public async Task A_tunnel_that_never_connected_gives_up_after_one_retry_and_says_recovering()
    {
        var run = new Run();
        // This attempt reports starting but never connected, then fails with a retryable error
        // (exit code 1). Expected: two attempts, one 2-second pause, one starting event, two
        // recovering events and the original failure last.
        var code = await run.Start(async (_, report) => { await report(new("starting", "Запускаем…")); return new TunnelAttempt(1, Failure, true); });
        Assert.Equal((1, 2), (code, run.Attempts));
        Assert.Equal([TimeSpan.FromSeconds(2)], run.Pauses);
        Assert.Equal(["starting", "recovering", "recovering", "error"], run.Sent.Select(e => e.State));
        Assert.Equal("Повторяем запуск после сетевого сбоя…", run.Sent[1].Message);
        Assert.Same(Failure, run.Sent[^1]);
    }

    [Fact]
    public async Task A_tunnel_that_was_online_retries_after_2_5_10_seconds()
    {
        var run = new Run();
        // Once an attempt has reported connected, three retries follow. That gives four attempts
        // with pauses of 2, 5 and 10 seconds, and the last retry message counts 3 of 3.
        await run.Start(async (_, report) => { await report(new("connected", "Подключено")); return new TunnelAttempt(1, Failure, true); });
        Assert.Equal(4, run.Attempts);
        Assert.Equal(new[] { 2, 5, 10 }.Select(s => TimeSpan.FromSeconds(s)), run.Pauses);
        Assert.Contains(run.Sent, e => e.Message == "Восстанавливаем подключение · попытка 3 из 3");
    }

    [Fact]
    public async Task A_failure_that_is_not_retryable_ends_at_once()
    {
        var run = new Run();
        // A non-retryable failure returns its exit code 1 after a single attempt and no pause. An
        // attempt with exit code 0 and no error also ends at once and returns 0.
        Assert.Equal(1, await run.Start((_, _) => Task.FromResult(new TunnelAttempt(1, Failure, false))));
        Assert.Equal((1, 0), (run.Attempts, run.Pauses.Count));
        Assert.Equal(0, await new Run().Start((_, _) => Task.FromResult(new TunnelAttempt(0))));
    }

    [Fact]
    public async Task A_disconnect_during_a_pause_ends_with_vpn_off_and_the_guard_released()
    {
        var run = new Run();
        // The delay completes Command with a disconnect action and never finishes itself, so Run
        // can return only by reacting to the command during the pause. It must return 0, call the
        // release callback and send a stopped event last.
        var code = await run.Start((_, _) => Task.FromResult(new TunnelAttempt(1, Failure, true)),
            _ => { run.Command.SetResult("""{"action":"disconnect"}"""); return Task.Delay(Timeout.Infinite); });
        Assert.Equal(0, code);
        Assert.True(run.Released);
        Assert.Equal(("stopped", "VPN отключён · маршруты туннеля удалены"), (run.Sent[^1].State, run.Sent[^1].Message));
    }

    [Fact]
    public async Task Recovery_gives_up_when_the_app_leaves_without_a_disconnect()
    {
        var run = new Run();
        // Any other command text also ends the pause. Run then returns 1, leaves the guard
        // unreleased and ends with the original failure.
        var code = await run.Start((_, _) => Task.FromResult(new TunnelAttempt(1, Failure, true)),
            _ => { run.Command.SetResult("pipe closed"); return Task.Delay(Timeout.Infinite); });
        Assert.Equal(1, code);
        Assert.False(run.Released);
        Assert.Same(Failure, run.Sent[^1]);
    }
}

/// <summary>
/// Uses real time: the third attempt stays inside its call for 60.5 seconds, so this test runs for
/// about a minute.
/// </summary>
public class RecoveryStartsOverTests
{
    [Fact]
    public async Task A_minute_online_starts_the_retries_over()
    {
        var pauses = new List<TimeSpan>();
        var attempts = 0;
        // The command task never completes, so only the attempts and pauses drive the run.
        await TunnelRecovery.Run(new TaskCompletionSource<string>().Task, async report =>
        {
            await report(new("connected", "Подключено"));
            // Only the third attempt stays online past a minute. Expected pauses are 2 and 5, then
            // the schedule restarts at 2, 5, 10, which makes six attempts in all.
            if (++attempts == 3) await Task.Delay(TimeSpan.FromSeconds(60.5));
            return new TunnelAttempt(1, new("error", "сбой"), true);
        }, _ => Task.CompletedTask, () => { }, pause => { pauses.Add(pause); return Task.CompletedTask; });
        Assert.Equal(new[] { 2, 5, 2, 5, 10 }.Select(s => TimeSpan.FromSeconds(s)), pauses);
    }
}
