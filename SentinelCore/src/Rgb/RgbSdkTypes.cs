namespace Sentinel.Core.Rgb
{
    public enum RgbConnectionState { Disconnected, Connecting, Connected, Error }

    /// <summary>
    /// Device types as reported by the lighting SDK.
    /// </summary>
    public enum RgbDeviceKind
    {
        Other, Motherboard, Memory, Gpu, Cooler, LedStrip,
        Keyboard, Mouse, Mousepad, Headset, HeadsetStand, Gamepad,
        Light, Speaker, Virtual
    }

    /// <summary>
    /// A zone is a single LED group, a line of LEDs or a matrix grid.
    /// </summary>
    public enum RgbZoneLayout { Single, Linear, Matrix }

    /// <summary>Vendor color model of a firmware effect, mirroring the OpenRGB SDK <c>ModeColorsType</c>.</summary>
    public enum RgbModeColorKind { None, PerLed, ModeSpecific, Random }

    /// <summary>
    /// Bounce runs forward and then back.
    /// </summary>
    public enum RgbDirection { Forward, Backward, Bounce }

    /// <summary>Which placement axes a direction-capable effect supports.</summary>
    [System.Flags]
    public enum RgbDirectionStyles
    {
        /// <summary>
        /// Flags may be combined, for example 3 means both LeftRight and UpDown.
        /// </summary>
        None = 0,
        LeftRight = 1,
        UpDown = 2,
        HorizontalVertical = 4
    }

    /// <summary>
    /// Unmanaged leaves the device alone; Hardware uses firmware effects and Software sets colours
    /// from this program. Inherit and Effect are the other names the profile code gives the first
    /// and the last.
    /// </summary>
    public enum RgbDriveMode { Unmanaged, Off, Hardware, Software, Inherit = Unmanaged, Effect = Software }
}
