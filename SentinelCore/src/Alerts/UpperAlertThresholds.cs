/*
 * Holds three ascending limits and reports which one a value reaches. The constructor rejects
 * limits that are non-finite, negative, or not strictly increasing. That lets Evaluate test from
 * Critical downward and return the first limit reached, or null.
 */
namespace Sentinel.Core.Alerts;

public sealed record UpperAlertThresholds
{
    public UpperAlertThresholds(double attention, double important, double critical)
    {
        ValidateFiniteNonNegative(attention, nameof(attention));
        ValidateFiniteNonNegative(important, nameof(important));
        ValidateFiniteNonNegative(critical, nameof(critical));
        // Equal limits are rejected too; for example, 80, 80, 95 throws.
        if (attention >= important || important >= critical)
        {
            throw new ArgumentException("Les seuils hauts doivent être strictement croissants.");
        }

        Attention = attention;
        Important = important;
        Critical = critical;
    }

    public double Attention { get; }
    public double Important { get; }
    public double Critical { get; }

    /// <summary>
    /// Bounds are inclusive. With limits of 70, 85 and 95, a value of 85 gives (Important, 85),
    /// 94.9 is still Important, and 69.9 or NaN gives null.
    /// </summary>
    internal (AlertSeverity Severity, double Threshold)? Evaluate(double value)
    {
        if (!double.IsFinite(value)) return null;
        if (value >= Critical) return (AlertSeverity.Critical, Critical);
        if (value >= Important) return (AlertSeverity.Important, Important);
        return value >= Attention ? (AlertSeverity.Attention, Attention) : null;
    }

    private static void ValidateFiniteNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
