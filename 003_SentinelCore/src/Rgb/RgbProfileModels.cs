using System.Text.Json.Serialization;

namespace Sentinel.Core.Rgb
{
    public enum RgbEffectCategory { Basic, Animated, Ambient, System, Audio }

    /// <summary>
    /// What lighting does while a game runs.
    /// </summary>
    public enum RgbGamePolicy { Freeze, KeepRunning, SwitchProfile, TurnOff }

    /// <summary>
    /// HottestTemperature follows whichever temperature reading is highest.
    /// </summary>
    public enum RgbSensorSource
    {
        CpuTemperature,
        GpuTemperature,
        CpuLoad,
        GpuLoad,
        RamLoad,
        HottestTemperature
    }

    public enum RgbAudioSource { All, Bass, Mid, Treble }
}
