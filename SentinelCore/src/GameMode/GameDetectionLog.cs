/*
 * Appends one timestamped line per game-detection event to a shared log file. A static lock
 * serialises the writes, the diagnostic files helper caps the file size, and any error is
 * swallowed so logging never disturbs detection.
 */
namespace Sentinel.Core.GameMode;

/// <summary>
/// Journal local minimal de la détection de jeu.
/// </summary>
public static class GameDetectionLog
{
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes, passed to AppendWithRotation as the size cap.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    private static readonly object Sync = new();

    public static string FilePath => Path.Combine(
        SentinelDiagnosticFiles.CommonLogsDirectory,
        "game-detection.log");

    public static void Write(string eventName, string details)
    {
        try
        {
            // Carriage returns and newlines in details become spaces, so each event stays on one
            // line. The timestamp is UTC in round-trip "O" format.
            var line = $"{DateTime.UtcNow:O} [{eventName}] " +
                details.Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
            lock (Sync)
            {
                var directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                SentinelDiagnosticFiles.AppendWithRotation(
                    FilePath,
                    line,
                    System.Text.Encoding.UTF8,
                    MaxBytes);
            }
        }
        catch
        {
            // La détection ne doit jamais être perturbée par une erreur de log.
        }
    }
}
