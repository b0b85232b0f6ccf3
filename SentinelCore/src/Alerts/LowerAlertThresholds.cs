/*
 * Holds three floors for a metric that alerts when it drops. The constructor checks that they are
 * finite, non-negative and strictly decreasing, and Evaluate maps a reading to the severest floor
 * it lies below.
 */
namespace Sentinel.Core.Alerts;

/// <summary>Thresholds for a metric that raises alerts when it falls too low.</summary>
public sealed record LowerAlertThresholds
{
    public LowerAlertThresholds(double attention, double important, double critical)
    {
        ValidateFiniteNonNegative(attention, nameof(attention));
        ValidateFiniteNonNegative(important, nameof(important));
        ValidateFiniteNonNegative(critical, nameof(critical));

        // Equal floors are refused: 20, 10, 10 throws, while 20, 10, 5 passes.
        if (!(attention > important) || !(important > critical))
        {
            throw new ArgumentException("Les seuils bas doivent être strictement décroissants.");
        }

        Attention = attention;
        Important = important;
        Critical = critical;
    }

    public double Attention { get; }

    public double Important { get; }

    public double Critical { get; }

    /// <summary>
    /// Tests the lowest floor first so the worst band wins; with 20, 10, 5, a reading of 3 gives
    /// Critical with 5, 12 gives Attention with 20, and exactly 20 gives null.
    /// </summary>
    internal (AlertSeverity Severity, double Threshold)? Evaluate(double value)
    {
        if (!double.IsFinite(value))
        {
            return null;
        }

        if (value < Critical)
        {
            return (AlertSeverity.Critical, Critical);
        }

        if (value < Important)
        {
            return (AlertSeverity.Important, Important);
        }

        if (value < Attention)
        {
            return (AlertSeverity.Attention, Attention);
        }

        return null;
    }

    private static void ValidateFiniteNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0d)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
