using Sentinel.Core.CrashJournal;
using Sentinel.Core.Monitoring;

namespace Sentinel.Core.HealthReport;

public enum HealthFindingKind { Stops, CpuPeak, CpuHot, GpuPeak, GpuHot, MemoryHigh, TrendCpuUp, TrendGpuUp, LowCoverage, Calm }

public enum HealthFindingTone { Good, Info, Warning }

/// <summary>Reads the recorded samples of a window, oldest first, a page at a time.</summary>
public interface IHealthSampleReader : IDisposable
{
    /// <summary>Samples strictly after <paramref name="afterUtc"/> up to <paramref name="untilUtc"/>, at most <paramref name="take"/>.</summary>
    IReadOnlyList<MonitoringSample> ReadAfter(DateTime afterUtc, DateTime untilUtc, int take);
}

/// <summary>
/// One pass over the samples of a period, fed in time order. Each sample stands for the time until
/// the next one, capped at <see cref="MaximumSampleGap"/>, so the hours of a switched-off machine
/// are not counted as monitored; averages, maxima and the 95th percentile are taken per sample.
/// Days are the calendar days of the given time zone.
/// </summary>
public sealed class HealthAccumulator
{
    public static readonly TimeSpan MaximumSampleGap = TimeSpan.FromMinutes(2);

    /// <summary>CPU bands: the second is the sustained-heat limit, the third the peak limit.</summary>
    public static readonly int[] CpuThresholds = [80, (int)CrashHints.HotCpuCelsius, (int)HealthReportBuilder.CpuPeakCelsius];

    /// <summary>GPU bands: the third is the sustained-heat limit.</summary>
    public static readonly int[] GpuThresholds = [75, 80, (int)CrashHints.HotGpuCelsius];

    private readonly DateTime _fromUtc;
    private readonly DateTime _toUtc;
    private readonly TimeZoneInfo _zone;
    private readonly Series _cpu = new(CpuThresholds);
    private readonly Series _gpu = new(GpuThresholds);
    private readonly Series _cpuLoad = new([(int)CrashHints.HeavyLoadPercent]);
    private readonly Series _gpuLoad = new([(int)CrashHints.HeavyLoadPercent]);
    private readonly Series _memory = new([(int)CrashHints.FullMemoryPercent]);
    private readonly SortedDictionary<DateTime, (Series Cpu, Series Gpu)> _days = new();
    private MonitoringSample? _pending;
    private DateTime? _firstUtc;
    private DateTime? _lastUtc;
    private long _samples;
    private double _hours;

    public HealthAccumulator(DateTime fromUtc, DateTime toUtc, TimeZoneInfo zone)
    {
        _fromUtc = AsUtc(fromUtc);
        _toUtc = AsUtc(toUtc);
        _zone = zone ?? throw new ArgumentNullException(nameof(zone));
    }

    /// <summary>Samples outside the period are ignored; a sample is weighed once the next one arrives.</summary>
    public void Add(MonitoringSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        var time = AsUtc(sample.Timestamp);
        if (time < _fromUtc || time > _toUtc)
        {
            return;
        }

        if (_pending is not null && _lastUtc is { } previous)
        {
            var gap = time - previous;
            Weigh(_pending, previous, gap < TimeSpan.Zero ? TimeSpan.Zero : gap > MaximumSampleGap ? MaximumSampleGap : gap);
        }

        _pending = sample;
        _firstUtc ??= time;
        _lastUtc = time;
        _samples++;
    }

    public HealthPeriod Finish()
    {
        if (_pending is not null && _lastUtc is { } last)
        {
            Weigh(_pending, last, TimeSpan.Zero);
            _pending = null;
        }

        var days = _days.Select(day => new HealthDay(
            day.Key, day.Value.Cpu.Hours, day.Value.Cpu.Average, day.Value.Cpu.Maximum,
            day.Value.Gpu.Average, day.Value.Gpu.Maximum)).ToArray();
        return new HealthPeriod(
            _fromUtc, _toUtc, _samples, _hours, days.Length, _firstUtc, _lastUtc,
            _cpu.Temperature(), _gpu.Temperature(), _cpuLoad.Load(), _gpuLoad.Load(), _memory.Memory(), days);
    }

    private void Weigh(MonitoringSample sample, DateTime timeUtc, TimeSpan span)
    {
        var hours = span.TotalHours;
        _hours += hours;
        _cpu.Add(sample.CpuTemperatureC, timeUtc, hours);
        _gpu.Add(sample.GpuTemperatureC, timeUtc, hours);
        _cpuLoad.Add(sample.CpuLoadPercent, timeUtc, hours);
        _gpuLoad.Add(sample.GpuLoadPercent, timeUtc, hours);
        _memory.Add(sample.MemoryLoadPercent, timeUtc, hours);

        var day = TimeZoneInfo.ConvertTimeFromUtc(timeUtc, _zone).Date;
        if (!_days.TryGetValue(day, out var tally))
        {
            _days[day] = tally = (new Series([]), new Series([]));
        }

        // The CPU series of a day carries the day's monitored hours even when the sensor is absent.
        tally.Cpu.Hours += hours;
        tally.Cpu.Add(sample.CpuTemperatureC, timeUtc, 0);
        tally.Gpu.Add(sample.GpuTemperatureC, timeUtc, 0);
    }

    private static DateTime AsUtc(DateTime time) =>
        time.Kind == DateTimeKind.Utc ? time : DateTime.SpecifyKind(time.ToUniversalTime(), DateTimeKind.Utc);

    /// <summary>
    /// One measured quantity: count, sum, maximum with its time, a half-unit histogram for the
    /// percentile (0 to 150) and the hours at or above each threshold.
    /// </summary>
    private sealed class Series(int[] thresholds)
    {
        private readonly int[] _histogram = new int[301];
        private readonly double[] _hoursAbove = new double[thresholds.Length];
        private long _count;
        private double _sum;
        private DateTime? _maximumAtUtc;

        public double Hours { get; set; }
        public double? Maximum { get; private set; }
        public double? Average => _count == 0 ? null : _sum / _count;

        public void Add(double? value, DateTime timeUtc, double hours)
        {
            if (value is not { } reading || !double.IsFinite(reading))
            {
                return;
            }

            _count++;
            _sum += reading;
            _histogram[Math.Clamp((int)(reading * 2), 0, _histogram.Length - 1)]++;
            if (Maximum is null || reading > Maximum)
            {
                Maximum = reading;
                _maximumAtUtc = timeUtc;
            }

            for (var band = 0; band < thresholds.Length; band++)
            {
                if (reading >= thresholds[band])
                {
                    _hoursAbove[band] += hours;
                }
            }
        }

        public HealthTemperature Temperature() => new(
            Average, Maximum, _maximumAtUtc, Percentile95(),
            _hoursAbove[0], _hoursAbove[1], _hoursAbove[2], thresholds[0], thresholds[1], thresholds[2]);

        public HealthLoad Load() => new(Average, _hoursAbove[0]);

        public HealthMemory Memory() => new(Average, Maximum, _hoursAbove[0]);

        private double? Percentile95()
        {
            if (_count == 0)
            {
                return null;
            }

            // The lower edge of the half-unit bin that holds the 95th percentile sample.
            var rank = (long)Math.Ceiling(_count * 0.95);
            long seen = 0;
            for (var bin = 0; bin < _histogram.Length; bin++)
            {
                seen += _histogram[bin];
                if (seen >= rank)
                {
                    return bin / 2.0;
                }
            }

            return Maximum;
        }
    }
}
