using System.Globalization;

namespace Sentinel.Core.CrashJournal;

/// <summary>
/// The evidence behind the two questions a broken machine is judged for:
/// is it TOO HOT to run, or is the GRAPHICS DRIVER the thing that broke.
/// </summary>
public static class CrashHints
{
    public const double HotCpuCelsius = 90;
    public const double HotGpuCelsius = 85;

    public const double IdleLoadPercent = 30;
    public const double HeavyLoadPercent = 85;

    public const double FullMemoryPercent = 95;

    // Stop codes a LiveKernelEvent can carry that point at the graphics
    // driver: display-driver resets (TDR/engine timeout/dxgkrnl) and the
    // graphics recovery codes.
    private static readonly HashSet<uint> GraphicsLiveKernelCodes = new()
    {
        0x116, // VIDEO_TDR_FAILURE
        0x117, // VIDEO_TDR_TIMEOUT_DETECTED
        0x119, // VIDEO_SCHEDULER_INTERNAL_ERROR
        0x10E, // VIDEO_MEMORY_MANAGEMENT_INTERNAL
        0x113, // VIDEO_DXGKRNL_FATAL_ERROR
        0x141, // VIDEO_ENGINE_TIMEOUT_DETECTED
        0x193  // VIDEO_WIN32K_CALLBACK_FAILED
    };

    /// <summary>
    /// Whether a mined crash signal is graphics-driver evidence: a display-driver
    /// reset marker, or a LiveKernelEvent whose detail ends in one of the
    /// graphics codes above.
    /// </summary>
    private static bool IsGraphicsSignal(CrashSignal signal)
    {
        if (signal.Kind == CrashSignalKind.DisplayDriverReset)
        {
            return true;
        }

        if (signal.Kind != CrashSignalKind.LiveKernelEvent)
        {
            return false;
        }

        // Only the text after the last "0x" is parsed, so "code 0x00000141" gives 0x141 and counts
        // as graphics evidence. Trailing whitespace is accepted. Any other trailing character, or
        // more than eight hex digits, fails the parse and yields false. 0x193 is in this set but
        // not in BugCheckCatalog's table, so Describe names it "0x193".
        var marker = signal.Detail.LastIndexOf("0x", StringComparison.Ordinal);
        return marker >= 0
            && uint.TryParse(signal.Detail.AsSpan(marker + 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code)
            && GraphicsLiveKernelCodes.Contains(code);
    }
}
