namespace Sentinel.Core.Rgb;

/// <summary>How Sentinel physically drives a device.</summary>
public enum RgbDriveMode
{
    /// <summary>Sentinel renders frames itself (per-LED set-color).</summary>
    Software,

    /// <summary>The device runs its own on-board mode; Sentinel configures it.</summary>
    Hardware,
}

/// <summary>What a zone's LEDs form, for preview drawing.</summary>
public enum RgbZoneLayout
{
    /// <summary>
    /// Drawn as a single row of LedCount LEDs.
    /// </summary>
    Linear,
    /// <summary>
    /// Only used when both MatrixWidth and MatrixHeight are positive; otherwise the zone falls back
    /// to linear.
    /// </summary>
    Matrix,
}

/// <summary>Direction styles a hardware mode offers.</summary>
[Flags]
public enum RgbDirectionStyles
{
    /// <summary>
    /// Flags enum, so a mode can offer both directions as Vertical | Horizontal (3).
    /// </summary>
    None = 0,
    Vertical = 1,
    Horizontal = 2,
}

/// <summary>How a hardware mode interacts with colours.</summary>
public enum RgbModeColorKind
{
    /// <summary>
    /// Unsupported and None both leave UsesColors false.
    /// </summary>
    Unsupported,
    None,
    /// <summary>
    /// Colours count only when at least one is set; a ModeSpecific mode with a CurrentColorCount of
    /// 0 reports UsesColors as false.
    /// </summary>
    ModeSpecific,

    /// <summary>A colour per LED.</summary>
    PerLed,
}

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
