namespace Sentinel.Core.Rgb;

/// <summary>
/// Hardware-facing knobs of one effects-profile block: mode, speed,
/// brightness, direction and colors.
/// </summary>
public sealed record RgbHardwareSettings
{
    public RgbHardwareSettings()
    {
        // Each new settings instance starts with one default color, so Colors is never empty
        // unless set explicitly.
        Colors = [new RgbColor(255, 46, 136)];
    }

    public int ModeIndex { get; init; }
    public int? SpeedPercent { get; init; }
    public int? BrightnessPercent { get; init; }
    public RgbDirection Direction { get; init; }
    public IReadOnlyList<RgbColor> Colors { get; init; }
}
