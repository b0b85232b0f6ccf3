using System.Collections.Generic;

namespace Sentinel.Core.Rgb;

/// <summary>
/// Describes one effect the RGB engine can run: its colour slots, the parameters it uses
/// and its default colours.
/// </summary>
public sealed record RgbEffectDescriptor(
    string Id,
    int MinColors,
    int MaxColors,
    bool UsesSpeed,
    bool UsesDirection,
    bool UsesSize,
    bool SensorDriven,
    bool Animated,
    bool PerLedColors,
    IReadOnlyList<RgbColor> DefaultColors,
    RgbEffectCategory Category = RgbEffectCategory.Animated,
    bool AudioDriven = false)
{
    /// <summary>At least one colour slot.</summary>
    public bool UsesColors => MaxColors > 0;
}
