/*
 * Checks three small helpers. SpeedHistory turns cumulative byte counters into per-second rates
 * inside a trimmed time window and tracks a peak. SupportReport cuts a log tail and a user comment
 * to fixed bounds. DiagnosticLog writes a capped journal only while it is enabled.
 */
namespace Dalveto.Desktop.Core.Tests;

public class SessionAndSupportTests
{
    /// <summary>
    /// A fixed start time makes sample timestamps exact, so whole samples can be compared by value.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void SpeedHistory_turns_counters_into_rates_and_skips_a_counter_that_goes_back()
    {
        var speed = new SpeedHistory();
        // The first add is only a baseline. From 1000/100 to 3000/500 over 2 s gives 2000/2 = 1000
        // and 400/2 = 200 per second.
        speed.Add(T0, 1000, 100);
        speed.Add(T0.AddSeconds(2), 3000, 500);
        Assert.Equal(new SpeedSample(T0.AddSeconds(2), 1000, 200), speed.Last);
        // A counter only 0.1 s after the last one adds no sample. A counter that goes backwards
        // adds none either, but becomes the new baseline.
        speed.Add(T0.AddSeconds(2.1), 3100, 600);
        Assert.Single(speed.Samples);
        speed.Add(T0.AddSeconds(3), 50, 50);
        Assert.Single(speed.Samples);
        // Measured from the 50/50 baseline at 3 s: (1050 − 50) / 1 s = 1000 and (50 − 50) / 1 s =
        // 0.
        speed.Add(T0.AddSeconds(4), 1050, 50);
        Assert.Equal(new SpeedSample(T0.AddSeconds(4), 1000, 0), speed.Last);
        // The peak stays at 65,536 while the rates are lower. A 200,000-per-second sample (1050 +
        // 200,000 after 1 s) raises it to exactly that rate.
        Assert.Equal(65_536, speed.Peak);
        speed.Add(T0.AddSeconds(5), 1050 + 200_000, 50);
        Assert.Equal(200_000, speed.Peak);
    }

    [Fact]
    public void SpeedHistory_trims_samples_older_than_its_window()
    {
        var speed = new SpeedHistory(TimeSpan.FromSeconds(10));
        // With a 10-second window, 31 counters one second apart leave samples from 17 s through 30
        // s.
        for (var i = 0; i <= 30; i++) speed.Add(T0.AddSeconds(i), i * 1000L, 0);
        Assert.Equal(T0.AddSeconds(17), speed.Samples[0].At);
        Assert.Equal(T0.AddSeconds(30), speed.Samples[^1].At);
    }

    [Fact]
    public void SupportReport_tail_keeps_whole_lines_within_its_bound()
    {
        // 20,000 CRLF lines of about ten characters each exceed MaxReport by far. Tail must keep
        // only whole lines ending with the last one, with LF line breaks and no trailing newline.
        var log = string.Join("\r\n", Enumerable.Range(0, 20_000).Select(i => $"line {i:00000}"));
        var tail = SupportReport.Tail(log);
        Assert.True(tail.Length <= SupportReport.MaxReport);
        Assert.StartsWith("line ", tail);
        Assert.EndsWith("line 19999", tail);
        Assert.DoesNotContain('\r', tail);
        Assert.Equal("a\nb", SupportReport.Tail("a\r\nb\r\n"));
        // Comment cuts a longer text to exactly MaxComment characters.
        Assert.Equal(SupportReport.MaxComment, SupportReport.Comment(new string('x', 2000)).Length);
    }

    [Fact]
    public void DiagnosticLog_records_nothing_by_default_and_keeps_a_bounded_journal()
    {
        // The journal lives at a fixed path under the redirected data folder. Deleting it first
        // lets the file's existence show whether Record wrote anything.
        Directory.CreateDirectory(Path.GetDirectoryName(DiagnosticLog.PathName)!);
        File.Delete(DiagnosticLog.PathName);
        DiagnosticLog.Record(new TunnelEvent("connected", "Подключено"), new SplitSettings());
        Assert.False(File.Exists(DiagnosticLog.PathName));
        // Enabled is static, so the finally block switches it off again and other tests see the
        // default.
        DiagnosticLog.Enabled = true;
        try
        {
            // 130 records while enabled leave 120 lines, the newest last. The line is unescaped
            // before searching for the Cyrillic text.
            for (var i = 0; i < 130; i++) DiagnosticLog.Record(new TunnelEvent(i % 2 == 0 ? "connected" : "limited", "шаг " + i), new SplitSettings());
            var lines = File.ReadAllLines(DiagnosticLog.PathName);
            Assert.Equal(120, lines.Length);
            Assert.Contains("шаг 129", System.Text.RegularExpressions.Regex.Unescape(lines[^1]));
        }
        finally { DiagnosticLog.Enabled = false; }
    }
}
