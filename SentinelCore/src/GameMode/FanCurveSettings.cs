/*
 * Maps the hotter of the CPU and GPU temperatures to a fan duty percentage through a curve of 2 to
 * 8 points. TryCreate rounds and sorts candidate points and rejects any set that breaks the count,
 * range or ordering rules. PercentFor interpolates linearly between neighbouring points, with
 * fixed overrides for unreadable and emergency temperatures. ConstrainPoint clamps a single edited
 * point between its neighbours, and HottestOf reduces the two sensor readings to the single input
 * PercentFor expects.
 */
using System.Text.Json;

namespace Sentinel.Core.GameMode;

public sealed class FanCustomCurve
{
    public const int MinPoints = 2;
    public const int MaxPoints = 8;
    public const double MinTemperatureC = 20d;
    public const double MaxTemperatureC = 100d;
    public const double MinPercent = 20d;
    public const double MaxPercent = 100d;

    // Radically safer than any selected curve, including silent, when either sensor reports this.
    public const double EmergencyTemperatureC = 85d;

    // Unreadable temperature is not evidence of a cool machine. Half power is conservative.
    public const double UnreadableTemperaturePercent = 50d;

    public static FanCustomCurve Default { get; } = new(
        [
            new FanCurvePoint(40d, 30d),
            new FanCurvePoint(55d, 45d),
            new FanCurvePoint(70d, 70d),
            new FanCurvePoint(80d, 100d)
        ]);

    /// <summary>
    /// Private, so callers get a curve only from TryCreate or Default, both of which give strictly
    /// rising temperatures.
    /// </summary>
    private FanCustomCurve(IReadOnlyList<FanCurvePoint> points)
    {
        Points = points;
    }

    public IReadOnlyList<FanCurvePoint> Points { get; }

    public static bool TryCreate(
        IEnumerable<FanCurvePoint> points,
        out FanCustomCurve? curve,
        out string? errorCode)
    {
        curve = null;
        errorCode = null;
        // A null sequence counts as empty, and null entries are dropped before counting, so three
        // points with one null count as two.
        var source = (points ?? Array.Empty<FanCurvePoint>()).Where(point => point is not null).ToArray();
        if (source.Length is < MinPoints or > MaxPoints)
        {
            errorCode = "points-count";
            return false;
        }

        if (source.Any(point =>
            !double.IsFinite(point.TemperatureC) ||
            !double.IsFinite(point.Percent)))
        {
            errorCode = "invalid-number";
            return false;
        }

        if (source.Any(point => point.TemperatureC is < MinTemperatureC or > MaxTemperatureC))
        {
            errorCode = "temperature-range";
            return false;
        }

        if (source.Any(point => point.Percent is < MinPercent or > MaxPercent))
        {
            errorCode = "percent-range";
            return false;
        }

        // Rounding happens before the order check, so 50.04 and 50.01 both become 50.0 and are
        // rejected as "temperature-order" rather than kept as two points.
        var ordered = source
            .Select(point => new FanCurvePoint(Math.Round(point.TemperatureC, 1), Math.Round(point.Percent, 1)))
            .OrderBy(point => point.TemperatureC)
            .ToArray();
        // Because the array is sorted, only adjacent pairs need comparing; equal temperatures fail
        // here.
        for (var index = 1; index < ordered.Length; index++)
        {
            if (ordered[index].TemperatureC <= ordered[index - 1].TemperatureC)
            {
                errorCode = "temperature-order";
                return false;
            }

            // Prevents a hotter point from cooling below a cooler point.
            if (ordered[index].Percent < ordered[index - 1].Percent)
            {
                errorCode = "percent-order";
                return false;
            }
        }

        curve = new FanCustomCurve(ordered);
        return true;
    }

    public static FanCurvePoint ConstrainPoint(
        IReadOnlyList<FanCurvePoint> points,
        int index,
        double temperatureC,
        double percent)
    {
        // End points have no neighbour on one side and are bounded by the global limits instead.
        var previous = index > 0 ? points[index - 1] : null;
        var next = index < points.Count - 1 ? points[index + 1] : null;
        var temperatureMinimum = previous is null ? MinTemperatureC : previous.TemperatureC + 1d;
        var temperatureMaximum = next is null ? MaxTemperatureC : next.TemperatureC - 1d;
        // Temperatures keep a 1-degree gap from their neighbours and are rounded to whole degrees.
        // For example, neighbours at 40 and 55 with input 60.4 give 60, clamped to 54. If the
        // neighbours are too close for any gap, the point keeps its current temperature, and a
        // non-finite input falls back to it as well.
        var constrainedTemperature = temperatureMinimum > temperatureMaximum
            ? points[index].TemperatureC
            : Math.Clamp(
                Math.Round(double.IsFinite(temperatureC)
                    ? temperatureC
                    : points[index].TemperatureC),
                temperatureMinimum,
                temperatureMaximum);
        // Percent bounds are the neighbours' own values with no gap, because equal percentages on
        // adjacent points are allowed.
        var percentMinimum = previous?.Percent ?? MinPercent;
        var percentMaximum = next?.Percent ?? MaxPercent;
        var constrainedPercent = percentMinimum > percentMaximum
            ? points[index].Percent
            : Math.Clamp(
                Math.Round(double.IsFinite(percent)
                    ? percent
                    : points[index].Percent),
                percentMinimum,
                percentMaximum);
        return new FanCurvePoint(constrainedTemperature, constrainedPercent);
    }

    public static double? HottestOf((double? Cpu, double? Gpu) temperatures)
    {
        // Missing or non-finite readings become negative infinity, so Math.Max picks the other
        // sensor. If both are unusable, the result is null.
        var cpu = temperatures.Cpu is { } value && double.IsFinite(value)
            ? value
            : double.NegativeInfinity;
        var gpu = temperatures.Gpu is { } value2 && double.IsFinite(value2)
            ? value2
            : double.NegativeInfinity;
        var hottest = Math.Max(cpu, gpu);
        return double.IsFinite(hottest) ? hottest : null;
    }

    public double PercentFor(double? hottestTemperatureC)
    {
        if (hottestTemperatureC is not { } temperature || !double.IsFinite(temperature))
        {
            return UnreadableTemperaturePercent;
        }

        // Checked before the curve, so even a curve ending below 100 percent gives full power at
        // 85°C or more.
        if (temperature >= EmergencyTemperatureC)
        {
            return MaxPercent;
        }

        var first = Points[0];
        var last = Points[^1];
        if (temperature <= first.TemperatureC)
        {
            return first.Percent;
        }

        if (temperature >= last.TemperatureC)
        {
            return last.Percent;
        }

        // With Default, 62°C falls between (55, 45) and (70, 70): progress is 7/15 ≈ 0.467, giving
        // 45 + 0.467 × 25 ≈ 56.7 percent. The division cannot be by zero because TryCreate leaves
        // temperatures strictly increasing.
        for (var index = 1; index < Points.Count; index++)
        {
            var upper = Points[index];
            if (temperature > upper.TemperatureC)
            {
                continue;
            }

            var lower = Points[index - 1];
            var progress = (temperature - lower.TemperatureC) /
                (upper.TemperatureC - lower.TemperatureC);
            return lower.Percent + progress * (upper.Percent - lower.Percent);
        }

        return last.Percent;
    }
}

public sealed record FanCurveStatus(IReadOnlyList<FanCurvePoint> Points);

/// <summary>
/// ErrorCode carries the codes produced by TryCreate, such as "points-count" or "percent-order".
/// </summary>
public sealed record FanCurveSetResult(
    bool Success,
    string? ErrorCode,
    IReadOnlyList<FanCurvePoint>? Points);
