using System.Globalization;

namespace Sentinel.Core.PerformanceTest;

/// <summary>
/// Construit les paramètres du binaire de capture dédié Sentinel. Ils sont exacts,
/// explicites et orientés frames.
/// </summary>
public static class PresentMonCommandLine
{
    public const string BundledFolderName = "PresentMon";
    /// <summary>
    /// These constants are the file and folder names looked up under the bundle; renaming one here
    /// requires renaming the shipped files too.
    /// </summary>
    public const string BundledExecutableName = "EldeVo.Sentinel.FrameCapture.exe";
    public const string SessionName = "EldeVoSentinelPerf";
    /// <summary>
    /// Live and timed captures use different session names so that starting one with
    /// --stop_existing_session does not stop the other.
    /// </summary>
    public const string LiveSessionName = "EldeVoSentinelLive";

    /// <summary>
    /// maximumSeconds is formatted with the invariant culture so the tool always receives plain
    /// digits, whatever the system locale.
    /// </summary>
    public static IReadOnlyList<string> Build(
        string executableName,
        string csvPath,
        int maximumSeconds)
    {
        // Each flag and its value are separate list items, so the caller must pass them as
        // distinct arguments rather than joining them into one string.
        return
        [
            "--process_name", executableName,
            "--output_file", csvPath,
            "--session_name", SessionName,
            "--stop_existing_session",
            "--terminate_on_proc_exit",
            "--timed", maximumSeconds.ToString(CultureInfo.InvariantCulture),
            "--terminate_after_timed",
            "--no_console_stats",
            "--v1_metrics",
            "--no_track_input",
            "--no_track_gpu"
        ];
    }

    public static IReadOnlyList<string> BuildLive(string executableName)
    {
        return
        [
            "--process_name", executableName,
            "--output_stdout",
            "--session_name", LiveSessionName,
            "--stop_existing_session",
            "--terminate_on_proc_exit",
            "--no_console_stats",
            "--v1_metrics",
            "--no_track_input",
            "--no_track_gpu"
        ];
    }

    /// <summary>
    /// Termine la session nommée dont le processus parent a disparu sans passer
    /// par le nettoyage.
    /// </summary>
    public static IReadOnlyList<string> BuildTerminate(string sessionName = SessionName)
    {
        return
        [
            "--session_name", sessionName,
            "--terminate_existing_session"
        ];
    }

    /// <summary>
    /// The name must end in ".exe" and is capped at 120 characters; the allowed set excludes
    /// quotes, slashes, ampersands and percent signs.
    /// </summary>
    public static bool IsValidExecutableName(string? name)
    {
        // Liste blanche de caractères : aucun métacaractère de ligne de
        // commande n'est accepté.
        return !string.IsNullOrWhiteSpace(name) &&
            name.Length <= 120 &&
            name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
            name.All(character =>
                char.IsLetterOrDigit(character) ||
                character is ' ' or '.' or '-' or '_' or '(' or ')');
    }
}
