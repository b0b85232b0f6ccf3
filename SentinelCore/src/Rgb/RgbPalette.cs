/*
 * Picks a colour at a position along a list of stops with RgbColor.Lerp, either wrapping around
 * the list or clamped to its ends.
 */
namespace Sentinel.Core.Rgb;

public static class RgbPalette
{
    public static RgbColor Sample(IReadOnlyList<RgbColor> colors, double position, bool wrap)
    {
        if (colors.Count == 0)
        {
            return RgbColor.Black;
        }

        if (colors.Count == 1)
        {
            return colors[0];
        }

        if (wrap)
        {
            // With 4 stops, 0.9 gives index 3, blending 60% back toward stop 0.
            position -= Math.Floor(position);
            var scaled = position * colors.Count;
            var index = ((int)Math.Floor(scaled)) % colors.Count;
            return RgbColor.Lerp(colors[index], colors[(index + 1) % colors.Count], scaled - Math.Floor(scaled));
        }

        position = Math.Clamp(position, 0, 1);
        var spread = position * (colors.Count - 1);
        // At position 1, the last pair is used with fraction 1, so the last stop is returned
        // exactly.
        var first = Math.Min((int)Math.Floor(spread), colors.Count - 2);
        return RgbColor.Lerp(colors[first], colors[first + 1], spread - first);
    }
}
