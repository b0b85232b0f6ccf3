namespace Sentinel.Core.Rgb;

/// <summary>Identity and inventory of one discovered RGB lighting device.</summary>
/// <param name="Index">The backend's stable index for issuing commands.</param>
/// <param name="Key">A stable identity that survives re-enumeration, used to record preferences.</param>
/// <param name="ActiveModeIndex">The mode currently applied, -1 when unknown.</param>
public sealed record RgbDeviceInfo(
    int Index,
    string Key,
    string Name,
    string Vendor,
    RgbDeviceKind Kind,
    string Serial,
    string Location,
    int LedCount,
    IReadOnlyList<RgbZoneInfo> Zones,
    IReadOnlyList<RgbHardwareMode> Modes,
    IReadOnlyList<string> LedNames,
    int ActiveModeIndex)
{
    /// <summary>
    /// The markers that identify a streamer input device rather than a lighting
    /// device.
    /// </summary>
    private static readonly string[] DisplayDeviceMarkers = ["Stream Deck", "Loupedeck"];

    /// <summary>
    /// True when a per-LED command will light this device: it reports at least
    /// one LED and at least one of its modes paints individual LEDs. A device
    /// that reports zero LEDs is never direct-controllable, whatever its modes claim.
    /// </summary>
    public bool SupportsDirectControl => LedCount > 0 && Modes.Any(mode => mode.IsPerLed);

    /// <summary>
    /// True when <see cref="Name"/> identifies a streamer input device rather
    /// than lighting hardware.
    /// </summary>
    /// <remarks>
    /// Matched case-insensitively against <see cref="Name"/>.
    /// </remarks>
    public bool IsDisplayDevice =>
        DisplayDeviceMarkers.Any(marker => Name.Contains(marker, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A short reason this device is deliberately excluded from direct control,
    /// or <c>null</c> when nothing structural prevents answering RGB for it.
    /// </summary>
    public string? UnsupportedReason => RgbUnsupportedDevices.ReasonFor(this);

    /// <summary>True when <see cref="UnsupportedReason"/> is set.</summary>
    public bool IsUnsupported => UnsupportedReason is not null;

    /// <summary>
    /// True when the device is a normal lighting device the all-device fan-out
    /// should drive: not a streamer input (<see cref="IsDisplayDevice"/>)
    /// and not classified as a non-lighting device (<see cref="IsUnsupported"/>).
    /// </summary>
    public bool IsControllable => !IsDisplayDevice && !IsUnsupported;

    /// <summary>
    /// Derives the stable key from vendor, model name, serial and physical
    /// location, skipping blank parts and trimming the rest.
    /// </summary>
    public static string BuildKey(string vendor, string name, string serial, string location)
    {
        // Blank or whitespace-only parts are dropped so that a missing serial or location leaves
        // no empty segment between separators. Vendor "ACME", name " Strip ", serial "" and
        // location "USB 1" give "ACME|Strip|USB 1". Because of this, keys built with different
        // fields missing can collide, and the field boundaries cannot be recovered from the key.
        IEnumerable<string> parts = new[] { vendor, name, serial, location }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part.Trim());
        // When every part is blank, the key is the empty string, so several such devices would
        // share one key for stored preferences.
        return string.Join('|', parts);
    }
}

/// <summary>
/// An optional edit merged over a mode's current values. Every field is
/// optional and unset fields keep whatever the mode already has.
/// </summary>
public sealed record RgbHardwareModeRequest(
    int? SpeedPercent,
    int? BrightnessPercent,
    RgbDirection? Direction,
    IReadOnlyList<RgbColor>? Colors);

/// <summary>
/// Marks a failure to reach OpenRGB or to apply a change the caller asked for,
/// distinct from being handed a bad argument (<see cref="ArgumentException"/>)
/// or a device that simply does not support something.
/// </summary>
public sealed class RgbBackendException : Exception
{
    /// <summary>
    /// Inner is optional so that a failure detected locally, such as a rejected change, can be
    /// reported with no underlying exception. A connection error can be wrapped to keep its
    /// original cause.
    /// </summary>
    public RgbBackendException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
