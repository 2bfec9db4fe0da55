/*
 * Keeps a rolling list of download and upload speeds derived from cumulative byte counters, and
 * turns it into chart geometry and display text. Add must get counter readings in time order; each
 * is differenced against the previous raw reading, then samples too old for the window are
 * dropped. Points scales by Peak, while Curve takes its scale as an argument. Reset clears both
 * samples and the baseline, so the next Add only seeds a new baseline.
 */
namespace Dalveto.Desktop.Core;

public sealed record SpeedSample(DateTimeOffset At, double DownBytesPerSecond, double UpBytesPerSecond);

// Кольцо скорости для графика: счётчик байт становится скоростью в байтах/с,
// отрицательные и слишком близкие отсчёты не портят кольцо, окно подрезается
// от устаревших хвостов. Без WPF и таймера — оттуда сюда только байты.
public sealed class SpeedHistory
{
    /// <summary>
    /// Extra margin added to Window when old samples are trimmed.
    /// </summary>
    public static readonly TimeSpan Lag = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Oldest first, because samples are only appended; the tuple field below holds the last raw
    /// counter reading, not a speed.
    /// </summary>
    readonly List<SpeedSample> samples;
    (DateTimeOffset At, long Rx, long Tx)? previous;

    public SpeedHistory(TimeSpan? window = null)
    {
        Window = window ?? TimeSpan.FromSeconds(60);
        samples = new List<SpeedSample>();
    }

    public TimeSpan Window { get; }
    public IReadOnlyList<SpeedSample> Samples => samples;
    public SpeedSample? Last => samples.Count > 0 ? samples[^1] : null;

    public void Reset()
    {
        samples.Clear();
        previous = null;
    }

    public void Add(DateTimeOffset at, long rx, long tx)
    {
        // Negative counters are dropped without touching the baseline, so the next valid reading
        // still differences against the last good one.
        if (rx < 0 || tx < 0) return;
        if (previous is { } prev)
        {
            var seconds = (at - prev.At).TotalSeconds;
            // A reading under 0.2 s after the baseline is ignored and the baseline kept, so the
            // interval grows until it is long enough; readings at 0 s and 0.1 s leave the 0 s
            // baseline.
            if (seconds is >= 0 and < 0.2 && rx >= prev.Rx && tx >= prev.Tx) return;
            // A counter that went down or a clock that went back yields no sample but still
            // becomes the new baseline; e.g. 1,000,000 more bytes over 2 s gives 500,000 B/s.
            if (seconds > 0 && rx >= prev.Rx && tx >= prev.Tx)
                samples.Add(new SpeedSample(at, (rx - prev.Rx) / seconds, (tx - prev.Tx) / seconds));
        }
        // The baseline moves even when no sample was added; trimming then keeps samples up to 63.5
        // s older than this reading with the default 60 s window.
        previous = (at, rx, tx);
        // Хвост чуть старше окна на случай коротких перерывов в опросе.
        samples.RemoveAll(s => at - s.At > Window + Lag + TimeSpan.FromSeconds(1));
    }

    // Наибольшая скорость за всё хранимое окно; порог не меньше
    // 65 536 байт/с, чтобы тихая линия прижималась к нулю.
    public double Peak
        => Math.Max(65_536, samples.Count == 0 ? 0 : samples.Max(s => Math.Max(s.DownBytesPerSecond, s.UpBytesPerSecond)));

    // Точки для WPF: X отсчитывается от правого края по прошедшим секундам,
    // Y — доля порога, прижатая к 0–1.
    public IReadOnlyList<(double X, double Y)> Points(DateTimeOffset now, double width, double height, bool download)
    {
        // X is clamped, so samples older than the window pile up at the left edge, and one spike
        // in the stored list flattens the rest of the line.
        var peak = Peak;
        return samples.Select(s => (
            Math.Clamp(width - (now - s.At).TotalSeconds / Window.TotalSeconds * width, 0, width),
            height - Math.Clamp((download ? s.DownBytesPerSecond : s.UpBytesPerSecond) / peak, 0, 1) * height))
            .ToList();
    }

    public static string Format(double bytesPerSecond)
    {
        // Speeds are shown in bits with decimal prefixes; e.g. 150,000 B/s is 1.2 Mbit/s, and
        // anything below 125,000 B/s shows as whole kbit/s.
        var bits = Math.Max(0, bytesPerSecond) * 8;
        if (bits >= 1e9) return $"{bits / 1e9:F1} Гбит/с";
        if (bits >= 1e6) return $"{bits / 1e6:F1} Мбит/с";
        return $"{bits / 1000:F0} Кбит/с";
    }

    public static string FormatDuration(TimeSpan value)
    {
        if (value < TimeSpan.Zero) return "00:00";
        // Hours are not capped at 24, so 26 h 5 min 3 s shows as 26:05:03.
        if (value.TotalHours >= 1) return $"{(int)value.TotalHours}:{value:mm\\:ss}";
        return value.ToString("mm\\:ss");
    }

    // Smooth curve through the samples; peak is in bytes/second.
    public SpeedCurve? Curve(DateTimeOffset at, double width, double height, bool download, double peak)
    {
        double Value(SpeedSample sample) => download ? sample.DownBytesPerSecond : sample.UpBytesPerSecond;
        double X(DateTimeOffset moment) => width - (at - moment).TotalSeconds / Window.TotalSeconds * width;
        double Y(double value) => height - Math.Clamp(value / peak, 0, 1) * height;

        if (samples.Count == 0 || width <= 0 || height <= 0) return null;
        // A peak below 1 is raised to 1 so the division in Y never uses zero.
        peak = Math.Max(1, peak);
        var points = new List<ChartPoint>();
        SpeedSample? earlier = null;
        foreach (var later in samples)
        {
            // The first sample later than the frame time ends the walk, after an interpolated
            // point on the right edge.
            if (later.At > at)
            {
                if (earlier is not null)
                {
                    // Cross the right edge so the newest measured point keeps its place.
                    var ratio = (at - earlier.At).TotalSeconds
                        / Math.Max(0.001, (later.At - earlier.At).TotalSeconds);
                    // Linear interpolation: earlier at 0 s with 100 and later at 2 s with 300 give
                    // ratio 0.5 and value 200 at 1 s.
                    points.Add(new ChartPoint(width, Y(Value(earlier)
                        + (Value(later) - Value(earlier)) * Math.Clamp(ratio, 0, 1))));
                }
                break;
            }
            // Earlier points are discarded whenever another sample lies left of the chart, so only
            // the newest off-screen point stays to carry the line in from the left edge.
            if (X(later.At) < 0 && points.Count > 0) points.Clear();
            points.Add(new ChartPoint(X(later.At), Y(Value(later))));
            earlier = later;
        }
        // When no sample lies past the frame time, the line runs flat from the newest sample to
        // the right edge.
        if (earlier is not null && points[^1].X < width && samples[^1].At <= at)
            points.Add(new ChartPoint(width, Y(Value(earlier))));
        if (points.Count < 2) return null;
        var segments = new List<ChartSegment>(points.Count - 1);
        // Each segment is a cubic Bézier with Catmull-Rom style tangents (neighbour difference
        // over 6); at the ends the missing neighbour is the end point itself, and control Y values
        // are clamped so overshoot stays inside the chart.
        for (var index = 0; index + 1 < points.Count; index++)
        {
            var first = points[Math.Max(0, index - 1)];
            var current = points[index];
            var next = points[index + 1];
            var following = points[Math.Min(points.Count - 1, index + 2)];
            var c1 = new ChartPoint(current.X + (next.X - first.X) / 6,
                Math.Clamp(current.Y + (next.Y - first.Y) / 6, 0, height));
            var c2 = new ChartPoint(next.X - (following.X - current.X) / 6,
                Math.Clamp(next.Y - (following.Y - current.Y) / 6, 0, height));
            segments.Add(new ChartSegment(c1, c2, next));
        }
        return new SpeedCurve(points[0], segments);
    }

    /// <summary>
    /// Moves the shown peak part of the way to the target on each call; shown 100, target 200 and
    /// factor 0.12 give 112, while a zero, negative or NaN shown value jumps straight to the
    /// target.
    /// </summary>
    public static double EasePeak(double shown, double target, double factor = 0.12)
        => shown <= 0 || double.IsNaN(shown) ? target : shown + (target - shown) * Math.Clamp(factor, 0, 1);

    public static string Ago(DateTimeOffset moment, DateTimeOffset now)
    {
        var elapsed = now - moment;
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Under a minute shows seconds, under an hour minutes, otherwise local clock time; future
        // moments count as 0 s.
        if (elapsed.TotalSeconds < 60) return $"{(int)elapsed.TotalSeconds} с назад";
        if (elapsed.TotalMinutes < 60) return $"{(int)elapsed.TotalMinutes} мин назад";
        return moment.ToLocalTime().ToString("HH:mm");
    }
}

public readonly record struct ChartPoint(double X, double Y);
public readonly record struct ChartSegment(ChartPoint Control1, ChartPoint Control2, ChartPoint End);
