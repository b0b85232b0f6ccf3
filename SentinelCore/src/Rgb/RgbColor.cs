/*
 * Defines an 8-bit RGB colour value with HSV conversion, linear blending, darkening and #RRGGBB
 * text, plus a JSON converter that stores colours as that hex string. Every byte produced passes
 * through ToByte, which takes a 0..1 channel, so Lerp and Scale divide byte values by 255 before
 * handing them over.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sentinel.Core.Rgb;

/// <summary>
/// Serialises as a hex string instead of an object with R, G and B members.
/// </summary>
[JsonConverter(typeof(RgbColorJsonConverter))]
public readonly record struct RgbColor(byte R, byte G, byte B)
{
    public static readonly RgbColor Black = new(0, 0, 0);
    public static readonly RgbColor White = new(255, 255, 255);

    public static RgbColor FromHsv(double hue, double saturation, double value)
    {
        // Hue wraps into [0, 1): 1.25 becomes 0.25, and -0.25 becomes 0.75.
        hue -= Math.Floor(hue);
        saturation = Math.Clamp(saturation, 0, 1);
        value = Math.Clamp(value, 0, 1);

        var scaled = hue * 6;
        // If a wrapped hue rounds up to exactly 1, the % 6 puts it in sector 0.
        var sector = ((int)Math.Floor(scaled)) % 6;
        var fraction = scaled - Math.Floor(scaled);
        var p = value * (1 - saturation);
        var q = value * (1 - (saturation * fraction));
        var t = value * (1 - (saturation * (1 - fraction)));

        // Hue 0.5 at full saturation and value gives sector 3 with fraction 0, so the tuple is (0,
        // 1, 1), i.e. (0, 255, 255).
        var (red, green, blue) = sector switch
        {
            0 => (value, t, p),
            1 => (q, value, p),
            2 => (p, value, t),
            3 => (p, q, value),
            4 => (t, p, value),
            _ => (value, p, q)
        };

        return new RgbColor(ToByte(red), ToByte(green), ToByte(blue));
    }

    /// <summary>
    /// Hue comes back in [0, 1); greys get hue 0 and black gets saturation 0.
    /// </summary>
    public (double Hue, double Saturation, double Value) ToHsv()
    {
        var red = R / 255.0;
        var green = G / 255.0;
        var blue = B / 255.0;
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var delta = max - min;

        double hue = 0;
        if (delta > 0)
        {
            if (max == red)
            {
                // This branch can go negative, which the + 1 below corrects: (255, 0, 128) gives
                // -0.502 / 6 + 1 ≈ 0.916.
                hue = ((green - blue) / delta) % 6;
            }
            else if (max == green)
            {
                hue = ((blue - red) / delta) + 2;
            }
            else
            {
                hue = ((red - green) / delta) + 4;
            }

            hue /= 6;
            if (hue < 0)
            {
                hue += 1;
            }
        }

        var saturation = max <= 0 ? 0 : delta / max;
        return (hue, saturation, max);
    }

    public static RgbColor Lerp(RgbColor from, RgbColor to, double amount)
    {
        // Interpolates in byte units, then divides by 255 because ToByte scales back and rounds; 0
        // to 255 at 0.5 yields 128.
        amount = Math.Clamp(amount, 0, 1);
        return new RgbColor(
            ToByte((from.R + ((to.R - from.R) * amount)) / 255),
            ToByte((from.G + ((to.G - from.G) * amount)) / 255),
            ToByte((from.B + ((to.B - from.B) * amount)) / 255));
    }

    public RgbColor Scale(double factor)
    {
        // Clamping to 0..1 means Scale can only darken.
        factor = Math.Clamp(factor, 0, 1);
        return new RgbColor(ToByte(R * factor / 255), ToByte(G * factor / 255), ToByte(B * factor / 255));
    }

    public string ToHex() => $"#{R:X2}{G:X2}{B:X2}";

    public static bool TryParseHex(string? text, out RgbColor color)
    {
        // Black is the output on every failure.
        color = Black;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Surrounding whitespace and any leading '#' characters are dropped, and exactly six hex
        // digits must remain.
        var value = text.Trim().TrimStart('#');
        if (value.Length != 6 || !int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var packed))
        {
            return false;
        }

        // Each byte cast keeps the low eight bits: "#FF8000" gives R 255, G 128, B 0.
        color = new RgbColor((byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
        return true;
    }

    private static byte ToByte(double unit) => (byte)Math.Clamp((int)Math.Round(unit * 255), 0, 255);
}

public sealed class RgbColorJsonConverter : JsonConverter<RgbColor>
{
    /// <summary>
    /// JSON null or unparseable text reads as black instead of throwing.
    /// </summary>
    public override RgbColor Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => RgbColor.TryParseHex(reader.GetString(), out var color) ? color : RgbColor.Black;

    public override void Write(Utf8JsonWriter writer, RgbColor value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToHex());
}
