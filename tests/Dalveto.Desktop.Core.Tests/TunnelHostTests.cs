/*
 * Tests pieces of the tunnel host. TunnelHealth.Routes runs a route check and tolerates a limited
 * run of interruption faults. ProfileRequest bounds a profile fetch with a time budget, and
 * ProfileCache decides which errors fall back to the cache. Program.FailedAttempt maps an
 * exception to an attempt result with an exit code, an error event and a retry flag.
 */
using System.ComponentModel;
using Dalveto.TunnelHost;

namespace Dalveto.Desktop.Core.Tests;

public class TunnelHostTests
{
    static readonly Action Broken = () => throw new TunnelInterruptedException("Windows потеряла исходный маршрут до VPN-сервера.");

    [Fact]
    public void Routes_passes_a_good_round_and_resets_the_fault_count()
    {
        var health = new TunnelHealth();
        // Two faults in a row return false. A passing round returns true and resets the count, so
        // the next fault is tolerated again.
        Assert.False(health.Routes(Broken, validated: true, guarded: false));
        Assert.False(health.Routes(Broken, validated: true, guarded: false));
        Assert.True(health.Routes(() => { }, validated: true, guarded: false));
        Assert.False(health.Routes(Broken, validated: true, guarded: false));
    }

    [Fact]
    public void Routes_never_tolerates_a_fault_before_the_tunnel_was_validated()
    {
        // Before validation, even a guarded tunnel throws on the first fault.
        Assert.Throws<TunnelInterruptedException>(() => new TunnelHealth().Routes(Broken, validated: false, guarded: true));
    }

    /// <summary>
    /// Without the guard two faults in a row are tolerated, with it five; the next fault throws.
    /// </summary>
    [Theory]
    [InlineData(false, 2)]
    [InlineData(true, 5)]
    public void Routes_confirms_an_outage_after_repeated_faults_later_without_the_guard(bool guarded, int tolerated)
    {
        var health = new TunnelHealth();
        for (var i = 0; i < tolerated; i++) Assert.False(health.Routes(Broken, true, guarded));
        Assert.Throws<TunnelInterruptedException>(() => health.Routes(Broken, true, guarded));
    }

    [Fact]
    public void Routes_lets_other_failures_through()
    {
        // Exceptions other than TunnelInterruptedException propagate at once.
        Assert.Throws<InvalidOperationException>(() => new TunnelHealth().Routes(() => throw new InvalidOperationException(), true, true));
    }

    static readonly ProfileBundle Bundle = new(new Owner(1, "u"), [], [], []);

    [Fact]
    public async Task ProfileRequest_turns_its_budget_into_a_transient_server_unavailable_error()
    {
        // The fetch never finishes, so the 100 ms budget ends it. The resulting error is
        // transient, mentions the server being unavailable and qualifies for the cache.
        var error = await Assert.ThrowsAsync<ApiException>(() => ProfileRequest.Run(
            ct => Task.Delay(Timeout.Infinite, ct).ContinueWith(_ => Bundle), TimeSpan.FromMilliseconds(100), default));
        Assert.True(error.Transient);
        Assert.Contains("сервер недоступен", error.Message);
        Assert.True(ProfileCache.UseCacheFor(error));
        // A fetch that finishes within the budget returns its bundle unchanged.
        Assert.Same(Bundle, await ProfileRequest.Run(_ => Task.FromResult(Bundle), TimeSpan.FromSeconds(5), default));
    }

    [Fact]
    public async Task ProfileRequest_lets_the_callers_own_cancellation_escape()
    {
        // A token cancelled by the caller surfaces as OperationCanceledException, not as the
        // budget's ApiException.
        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ProfileRequest.Run(
            ct => Task.Delay(Timeout.Infinite, ct).ContinueWith(_ => Bundle, ct), TimeSpan.FromSeconds(5), cancel.Token));
    }

    [Fact]
    public void ProfileCache_is_used_only_when_the_server_could_not_be_reached()
    {
        // Transient API errors and timeouts use the cache. An unauthorized 401, a response that
        // could not be read and other exceptions do not.
        Assert.True(ProfileCache.UseCacheFor(new ApiException("Нет связи с DALVETO", false, true)));
        Assert.True(ProfileCache.UseCacheFor(new TimeoutException()));
        Assert.False(ProfileCache.UseCacheFor(new ApiException("вход отозван", true, false, 401)));
        Assert.False(ProfileCache.UseCacheFor(new ApiException("Не удалось прочитать ответ DALVETO")));
        Assert.False(ProfileCache.UseCacheFor(new InvalidOperationException()));
    }

    /// <summary>
    /// A command task that never completes.
    /// </summary>
    static readonly Task<string> Running = new TaskCompletionSource<string>().Task;

    [Fact]
    public void FailedAttempt_retries_network_faults_and_blocks_the_rest()
    {
        // An interruption gives exit code 1, the error state, the unchanged message, the exception
        // type name as probe, and a retry.
        var interrupted = Program.FailedAttempt(new TunnelInterruptedException("Служба AmneziaWG остановилась."), null, null, true, Running);
        Assert.Equal((1, "error", "Служба AmneziaWG остановилась.", "TunnelInterruptedException", true),
            (interrupted.ExitCode, interrupted.Error!.State, interrupted.Error.Message, interrupted.Error.Probe, interrupted.Retryable));
        // A Win32Exception is retried, and its error code appears in the message.
        var windows = Program.FailedAttempt(new Win32Exception(1060), null, null, true, Running);
        Assert.True(windows.Retryable);
        Assert.Equal("Сбой сетевой службы Windows (код 1060). Повторите подключение.", windows.Error!.Message);
        // An ApiException keeps its message and is not retried.
        var refused = Program.FailedAttempt(new ApiException("Профиль больше недоступен. Обновите подписку"), null, null, true, Running);
        Assert.False(refused.Retryable);
        Assert.Equal("Профиль больше недоступен. Обновите подписку", refused.Error!.Message);
        // Any other exception's text is replaced by a generic message, and there is no retry.
        var unknown = Program.FailedAttempt(new InvalidOperationException("секрет"), null, null, true, Running);
        Assert.Equal((false, "Не удалось подключить VPN. Обновите профили и повторите."), (unknown.Retryable, unknown.Error!.Message));
    }

    [Fact]
    public void FailedAttempt_without_cleanup_reports_it_and_does_not_retry()
    {
        var snapshot = new TunnelNetworkSnapshot("DALVETO-AWG", null, "Missing", [], [], []);
        // When cleanup did not finish, the state is cleanup-error and the message is the
        // snapshot's failure plus a wait notice. The snapshot is attached and no retry follows.
        var attempt = Program.FailedAttempt(new TunnelNetworkException(snapshot), snapshot, null, false, Running);
        Assert.Equal("cleanup-error", attempt.Error!.State);
        Assert.Equal(snapshot.Failure() + " Служба ещё останавливается. Дождитесь завершения.", attempt.Error.Message);
        Assert.Same(snapshot, attempt.Error.Network);
        Assert.False(attempt.Retryable);
    }
}
