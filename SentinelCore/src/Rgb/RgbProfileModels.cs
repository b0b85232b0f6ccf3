using System.Text.Json.Serialization;

namespace Sentinel.Core.Rgb
{
    public enum RgbEffectCategory { Basic, Animated, Ambient, System, Audio }

    /// <summary>
    /// What lighting does while a game runs. None (stored as Resume) is the default, no policy
    /// chosen: effects pause during the game and resume after it. Ambient is KeepRunning.
    /// </summary>
    public enum RgbGamePolicy { Freeze, KeepRunning, SwitchProfile, TurnOff, None, Ambient = KeepRunning, Resume = None }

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

    public enum RgbAudioSource { All, Bass, Mid, Treble, Level = All }
}
