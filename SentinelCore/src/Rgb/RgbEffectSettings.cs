/*
 * Defines sensor readings, LED layout geometry and effect settings for RGB effects. RgbSensors
 * returns one reading chosen by source. RgbLayout maps an LED index to a position from 0 to 1.
 * RgbEffectSettings bundles effect parameters with their defaults.
 */
namespace Sentinel.Core.Rgb;

public readonly record struct RgbSensors(
    double? CpuTemperature,
    double? GpuTemperature,
    double? CpuLoad,
    double? GpuLoad,
    double? RamLoad,
    RgbAudioFrame? Audio = null )
{
    /// <summary>
    /// HottestTemperature takes the larger of the two temperatures, or whichever one is present;
    /// unknown sources give null.
    /// </summary>
    public double? Get( RgbSensorSource source )
        => source switch
        {
            RgbSensorSource.CpuTemperature => CpuTemperature,
            RgbSensorSource.GpuTemperature => GpuTemperature,
            RgbSensorSource.CpuLoad => CpuLoad,
            RgbSensorSource.GpuLoad => GpuLoad,
            RgbSensorSource.RamLoad => RamLoad,
            RgbSensorSource.HottestTemperature => CpuTemperature is { } a ? GpuTemperature is { } b ? Math.Max( a, b ) : a : GpuTemperature,
            _ => null
        };
}

public readonly record struct RgbLayout( int LedCount, int Width, int Height )
{
    public static RgbLayout Linear( int ledCount ) => new( Math.Max( 0, ledCount ), Math.Max( 0, ledCount ), 1 );
    /// <summary>
    /// Width and height are raised to at least 1, but LedCount uses zero for non-positive sides, so
    /// Matrix(0, 5) has no LEDs.
    /// </summary>
    public static RgbLayout Matrix( int width, int height ) => new( Math.Max( 0, width ) * Math.Max( 0, height ), Math.Max( 1, width ), Math.Max( 1, height ) );
    /// <summary>
    /// A single row is index/(LedCount-1). A grid weights the column fraction by 0.8 and the row
    /// fraction by 0.2. On a 4x3 grid, index 5 is column 1, row 1: 1/3·0.8 + 1/2·0.2 ≈ 0.367.
    /// </summary>
    public double Position( int index ) => Height <= 1 ? LedCount <= 1 ? 0 : (double) index / (LedCount - 1) : Math.Clamp( (Width <= 1 ? 0d : (double) index % Width / (Width - 1)) * 0.8 + ((Height <= 1 ? 0d : (double) (index / Width) / (Height - 1))) * 0.2, 0, 1 );
}

public sealed record RgbEffectSettings
{
    public string EffectId { get; init; } = "static";
    public IReadOnlyList<RgbColor> Colors { get; init; } = [new RgbColor( 255, 0, 60 )];
    public IReadOnlyList<RgbColor> LedColors { get; init; } = [];
    public int Speed { get; init; } = 50;
    public int Brightness { get; init; } = 100;
    public RgbDirection Direction { get; init; }
    public int Size { get; init; } = 50;
    public RgbSensorSource Sensor { get; init; }
    public double SensorMin { get; init; } = 30;
    public double SensorMax { get; init; } = 90;
    public int Sensitivity { get; init; } = 50;
    public RgbAudioSource AudioSource { get; init; }
}
