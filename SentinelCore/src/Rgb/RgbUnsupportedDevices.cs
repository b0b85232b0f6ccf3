namespace Sentinel.Core.Rgb;

/// <summary>Why a discovered device is kept out of lighting control.</summary>
public static class RgbUnsupportedDevices
{
    /// <summary>"no-lighting" for a device that reports neither a LED nor a mode; otherwise null.</summary>
    public static string? ReasonFor(RgbDeviceInfo device)
        => device.LedCount == 0 && device.Modes.Count == 0 ? "no-lighting" : null;
}
