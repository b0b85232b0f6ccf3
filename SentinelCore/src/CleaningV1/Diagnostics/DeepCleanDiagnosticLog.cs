using System.Diagnostics;
using System.IO;

namespace Sentinel.Core.CleaningV1.Diagnostics;

/// <summary>
/// Journal diagnostique opt-in du chemin <c>Nettoyage en profondeur</c> de la GUI.
///
/// Usage attendu :
/// <list type="bullet">
/// <item><description>Positionner <see cref="Enabled"/> à <c>true</c> puis reproduire le blocage GUI.</description></item>
/// <item><description>Lire la dernière étape dans <c>%LOCALAPPDATA%\BSensei\Sentinel\Logs\deep-clean-diagnostic.log</c> : sa position est la dernière évidence disponible.</description></item>
/// </list>
///
/// Ce service n'accomplit aucune suppression. Les écritures sont verrouillées pour garder un ordre strict et rester sûres entre threads.
/// </summary>
public static class DeepCleanDiagnosticLog
{
    private static readonly object Gate = new();
    private static readonly Stopwatch SessionClock = Stopwatch.StartNew();
    private static StreamWriter? _writer;
    /// <summary>
    /// Counts lines written since the last flush; only read or changed under Gate.
    /// </summary>
    private static int _pendingFlushCount;

    /// <summary>
    /// Activé par défaut lorsque <c>ELDEVO_DEEPCLEAN_DIAGNOSTIC=1</c> ; l'appelant peut écraser cette valeur.
    /// </summary>
    public static bool Enabled { get; set; } = IsDiagnosticModeRequested();

    public static TimeSpan SlowOperationThreshold { get; set; } = TimeSpan.FromSeconds(2);

    public static void Log(string stage, string? details = null)
    {
        if (!Enabled)
        {
            return;
        }

        try
        {
            string line =
                $"{DateTime.UtcNow:O} | t+{SessionClock.Elapsed.TotalSeconds:0.000}s | " +
                $"thread={Environment.CurrentManagedThreadId} | {stage}" +
                (details is null ? string.Empty : " | " + details);
            lock (Gate)
            {
                // A failed creation leaves the writer null, so the next call tries again rather
                // than giving up for the session.
                _writer ??= CreateWriter();
                if (_writer is null)
                {
                    return;
                }

                // Without a flush, up to 199 lines can still sit in the buffer; call Flush before
                // shutdown to keep the last steps.
                _writer.WriteLine(line);

                // On vide régulièrement sans flush() à chaque ligne.
                if (++_pendingFlushCount >= 200)
                {
                    _pendingFlushCount = 0;
                    _writer.Flush();
                }
            }
        }
        catch
        {
            // Diagnostic best-effort : une erreur d'écriture ne doit jamais interrompre l'appelant.
        }
    }

    public static void LogSlowOperationIfNeeded(
        string stage,
        TimeSpan elapsed,
        string details)
    {
        // Uses the same threshold for every stage; a zero threshold logs every call, since elapsed
        // is compared with greater-or-equal.
        if (elapsed >= SlowOperationThreshold)
        {
            // Logged through Log, so this does nothing while Enabled is false.
            Log("SLOW-OPERATION:" + stage, $"elapsedMs={elapsed.TotalMilliseconds:0} | {details}");
        }
    }

    public static void Flush()
    {
        try
        {
            lock (Gate)
            {
                _writer?.Flush();
            }
        }
        catch
        {
            // Ignore : fermeture applicative doit toujours continuer.
        }
    }

    private static StreamWriter? CreateWriter()
    {
        try
        {
            string root = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "EldeVo",
                "Sentinel",
                "Logs");
            Directory.CreateDirectory(root);

            // AutoFlush=false : perf contrôlée dans Log par cadence.
            var writer = new StreamWriter(
                new FileStream(
                    Path.Combine(root, "deep-clean-diagnostic.log"),
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.Read))
            {
                AutoFlush = false
            };
            writer.WriteLine(
                $"=== Session diagnostique Nettoyage en profondeur démarrée {DateTime.UtcNow:O} ===");
            return writer;
        }
        catch
        {
            // Pas de chemin de logs disponible : silence volontaire.
            return null;
        }
    }

    /// <summary>
    /// Mode demandé lorsque <c>ELDEVO_DEEPCLEAN_DIAGNOSTIC=1</c>.
    /// </summary>
    private static bool IsDiagnosticModeRequested()
    {
        try
        {
            // Only the exact text "1" turns the mode on; "true" or " 1" leave it off.
            return string.Equals(
                Environment.GetEnvironmentVariable("ELDEVO_DEEPCLEAN_DIAGNOSTIC"),
                "1",
                StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }
}
