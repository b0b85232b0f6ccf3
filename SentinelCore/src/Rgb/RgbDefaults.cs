namespace Sentinel.Core.Rgb;

/// <summary>
/// Default settings for a newly discovered RGB device, so a device lights up sensibly without
/// the user configuring anything. Software effects are preferred; a hardware mode is only
/// chosen when a device cannot be driven directly.
/// </summary>
public static class RgbDefaults
{
    /// <summary>
    /// Fallback LED count for an addressable strip, used when nothing else gives a length.
    /// </summary>
    public const int DefaultArgbLength = 60;

    /// <summary>
    /// Lower frame rate for devices that share a bus, so frame writes do not crowd it.
    /// </summary>
    public const int SharedBusFrameRate = 20;

    /// <summary>
    /// Only memory modules are treated as sharing a bus; every other kind runs at full rate.
    /// </summary>
    public static bool IsSharedBus(RgbDeviceInfo device) => device.Kind == RgbDeviceKind.Memory;

    /// <summary>
    /// The default setting for a freshly discovered device.
    /// </summary>
    public static RgbDeviceSetting? For(RgbDeviceInfo device)
    {
        // Devices that cannot be controlled get no setting at all, not even a hardware one.
        if (!device.IsControllable) return null;

        if (device.SupportsDirectControl)
            return new RgbDeviceSetting
            {
                Key = device.Key,
                Drive = RgbDriveMode.Software,
                Effect = RgbEffects.CreateDefault("rainbow-wave"),
            };

        // Returns null when no mode fits, for example when every mode is per-LED or appears in the
        // never-default list.
        var mode = PickHardwareMode(device);
        return mode is null ? null : new RgbDeviceSetting
        {
            Key = device.Key,
            Drive = RgbDriveMode.Hardware,
            Hardware = new RgbHardwareSettings
            {
                ModeIndex = mode.Index,
                SpeedPercent = mode.SupportsSpeed ? 50 : null,
            },
        };
    }

    /// <summary>
    /// The default while a game is running: a deliberately visible temperature gradient on
    /// every software controller. Unlike <see cref="For"/>, devices that have only hardware
    /// modes get no setting.
    /// </summary>
    public static RgbDeviceSetting? ForGame(RgbDeviceInfo device)
    {
        if (!device.IsControllable) return null;
        if (!device.SupportsDirectControl) return null;

        return new RgbDeviceSetting
        {
            Key = device.Key,
            Drive = RgbDriveMode.Software,
            Effect = GameTemperatureEffect,
        };
    }

    /// <summary>
    /// Built once and shared by every device; the range maps 35 to the bottom of the gradient and
    /// 90 to the top.
    /// </summary>
    public static RgbEffectSettings GameTemperatureEffect { get; } =
        RgbEffects.CreateDefault("temperature") with
        {
            Sensor = RgbSensorSource.HottestTemperature,
            SensorMin = 35,
            SensorMax = 90,
        };

    /// <summary>Mode names in order of preference when choosing a hardware default.</summary>
    private static readonly string[] HardwareModePreferences =
    [
        "Rainbow Wave", "Rainbow", "Spectrum Cycle", "Color Cycle", "Spectrum",
        "Rainbow Cycle", "Color Shift", "Wave",
    ];

    /// <summary>Mode names that are never a good default choice.</summary>
    private static readonly string[] NeverDefaultModes = ["Off", "Direct", "Static", "Custom", "Default", "Music", "Audio"];

    public static RgbHardwareMode? PickHardwareMode(RgbDeviceInfo device)
    {
        // Preference order wins over the device's own mode order: a later "Rainbow" mode still
        // beats an earlier "Color Cycle".
        foreach (var wanted in HardwareModePreferences)
        {
            // Per-LED modes are skipped even on a name match, since they need frames rendered by
            // software.
            var match = device.Modes.FirstOrDefault(mode =>
                !mode.IsPerLed &&
                string.Equals(mode.Name, wanted, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }

        // Otherwise: the first mode that is neither per-LED nor an obviously unhelpful default.
        return device.Modes.FirstOrDefault(mode =>
            !mode.IsPerLed &&
            !NeverDefaultModes.Any(name => string.Equals(mode.Name, name, StringComparison.OrdinalIgnoreCase)));
    }
}
