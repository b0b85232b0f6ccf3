// Stand-in for the OpenRGB.NET library, which NuGet does not serve here: the mode of a lighting
// device as the OpenRGB SDK describes it, with only the members this project uses. The project's
// own SDK client (Sentinel.Core.Rgb.OpenRgbBackend) fills it from the server's controller data.
namespace OpenRGB.NET;

/// <summary>Capability bits of a mode, as the SDK sends them.</summary>
[Flags]
public enum ModeFlags : uint
{
    None = 0,
    HasSpeed = 1 << 0,
    HasDirectionLR = 1 << 1,
    HasDirectionUD = 1 << 2,
    HasDirectionHV = 1 << 3,
    HasBrightness = 1 << 4,
    HasPerLedColor = 1 << 5,
    HasModeSpecificColor = 1 << 6,
    HasRandomColor = 1 << 7,
}

public enum Direction : uint { Left, Right, Up, Down, Horizontal, Vertical }

public enum ColorMode : uint { None, PerLed, ModeSpecific, Random }

public readonly record struct Color(byte R, byte G, byte B);

public sealed class Mode
{
    public string Name { get; set; } = string.Empty;
    public int Value { get; set; }
    public ModeFlags Flags { get; set; }
    public uint SpeedMin { get; set; }
    public uint SpeedMax { get; set; }
    public uint BrightnessMin { get; set; }
    public uint BrightnessMax { get; set; }
    public uint ColorMin { get; set; }
    public uint ColorMax { get; set; }
    public uint Speed { get; set; }
    public uint Brightness { get; set; }
    public Direction Direction { get; set; }
    public ColorMode ColorMode { get; set; }
    public Color[] Colors { get; set; } = [];

    public bool SupportsDirection => (Flags & (ModeFlags.HasDirectionLR | ModeFlags.HasDirectionUD | ModeFlags.HasDirectionHV)) != 0;
}
