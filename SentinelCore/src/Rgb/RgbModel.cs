namespace Sentinel.Core.Rgb;

/// <summary>A zone on a device.</summary>
public sealed record RgbZoneInfo(
    int Index,
    string Name,
    int LedCount,
    int FirstLedIndex,
    RgbZoneLayout Layout,
    int MatrixWidth,
    int MatrixHeight,
    int MinLeds,
    int MaxLeds)
{
    /// <summary>Whether the zone's size can be changed (MinLeds != MaxLeds).</summary>
    public bool Resizable => MinLeds != MaxLeds;

    /// <summary>The preview layout for this zone.</summary>
    public RgbLayout ToLayout() => Layout == RgbZoneLayout.Matrix && MatrixWidth > 0 && MatrixHeight > 0
        ? RgbLayout.Matrix(MatrixWidth, MatrixHeight)
        : RgbLayout.Linear(LedCount);
}

/// <summary>A hardware mode a device can run, with its parameter ranges.</summary>
public sealed record RgbHardwareMode(
    int Index,
    string Name,
    bool SupportsSpeed,
    int SpeedMin,
    int SpeedMax,
    bool SupportsBrightness,
    RgbDirectionStyles DirectionStyles,
    RgbModeColorKind ColorKind,
    int ColorMin,
    int ColorMax,
    int CurrentColorCount)
{
    /// <summary>
    /// True for any non-zero combination of direction flags.
    /// </summary>
    public bool SupportsDirection => DirectionStyles != RgbDirectionStyles.None;

    public bool UsesColors => ColorKind == RgbModeColorKind.ModeSpecific && CurrentColorCount > 0;

    /// <summary>
    /// Per-LED modes are never picked as hardware defaults.
    /// </summary>
    public bool IsPerLed => ColorKind == RgbModeColorKind.PerLed;
}
