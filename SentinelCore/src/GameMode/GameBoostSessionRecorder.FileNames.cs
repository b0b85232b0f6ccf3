namespace Sentinel.Core.GameMode;

public sealed partial class GameBoostSessionRecorder
{
    /// <summary>
    /// Replaces characters a file name cannot hold with '_'; a blank name becomes "game".
    /// </summary>
    private static string SanitizeForFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string((value ?? string.Empty).Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return sanitized.Length == 0 ? "game" : sanitized;
    }
}
