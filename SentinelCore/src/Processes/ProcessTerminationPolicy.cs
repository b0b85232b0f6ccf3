using System.IO;

namespace Sentinel.Core.Processes;

/// <summary>
/// Verrouille la règle produit : aucune terminaison de processus sans
/// confirmation explicite, et aucune terminaison des processus critiques
/// Windows ou de Sentinel lui-même.
/// </summary>
public sealed class ProcessTerminationPolicy
{
    /// <summary>
    /// Names are compared without the ".exe" suffix and case-insensitively, so "SvcHost.EXE"
    /// matches "svchost" after NormalizeName.
    /// </summary>
    private static readonly HashSet<string> CriticalProcessNames = new(
        [
            "system",
            "idle",
            "dwm",
            "registry",
            "secure system",
            "memory compression",
            "smss",
            "csrss",
            "wininit",
            "services",
            "svchost",
            "lsass",
            "winlogon"
        ],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Évalue une demande de terminaison utilisateur sans exécuter la
    /// terminaison elle-même. Cette méthode est le contrat à privilégier pour
    /// l'UI et l'IA : elle ne confond jamais « sécurisé », « confirmation
    /// requise » et « bloqué ».
    /// </summary>
    /// <param name="process">Processus cible préalablement détecté par Sentinel Core.</param>
    /// <param name="sentinelProcessId">Identifiant du processus Sentinel courant, lorsqu'il est connu.</param>
    /// <param name="userConfirmed">Vrai uniquement si l'utilisateur a explicitement confirmé l'action.</param>
    /// <returns>Décision déterministe Allowed, ConfirmationRequired ou Blocked.</returns>
    public ProcessTerminationAssessment Evaluate(
        ProcessSnapshot process,
        int? sentinelProcessId = null,
        bool userConfirmed = false)
    {
        // A null snapshot is a caller error, not a "blocked" decision.
        ArgumentNullException.ThrowIfNull(process);

        var normalizedName = NormalizeName(process.Name);
        // Ids 0 and 4 are blocked by number, so a critical process is still refused when its name
        // arrives empty or unexpected.
        if (process.ProcessId is 0 or 4 ||
            CriticalProcessNames.Contains(normalizedName))
        {
            return new ProcessTerminationAssessment(
                ProcessTerminationDecision.Blocked,
                "Processus Windows critique : terminaison interdite.");
        }

        // The self check runs before the confirmation check, so even a confirmed request cannot
        // end Sentinel; both the passed id and the current process id are tested.
        if (sentinelProcessId == process.ProcessId ||
            process.ProcessId == Environment.ProcessId ||
            normalizedName.StartsWith("eldevo sentinel", StringComparison.OrdinalIgnoreCase) ||
            normalizedName.StartsWith("eldevo.sentinel", StringComparison.OrdinalIgnoreCase))
        {
            return new ProcessTerminationAssessment(
                ProcessTerminationDecision.Blocked,
                "Sentinel ne peut pas se terminer depuis le gestionnaire de processus.");
        }

        // Windows-owned only changes the wording here; once confirmed, such a process falls
        // through to Allowed like any other.
        if (!userConfirmed)
        {
            var reason = IsWindowsOwned(process)
                ? "Processus Windows ou compte système : confirmation renforcée requise."
                : "La terminaison d'un processus exige une confirmation explicite de l'utilisateur.";
            return new ProcessTerminationAssessment(ProcessTerminationDecision.ConfirmationRequired, reason);
        }

        return new ProcessTerminationAssessment(
            ProcessTerminationDecision.Allowed,
            "Confirmation explicite reçue pour un processus non critique.");
    }

    private static bool IsWindowsOwned(ProcessSnapshot process)
    {
        // Only the account suffix is checked, so "NT AUTHORITY\SYSTEM" and a localized domain
        // prefix both match.
        if (!string.IsNullOrWhiteSpace(process.UserName) &&
            (process.UserName.EndsWith("\\SYSTEM", StringComparison.OrdinalIgnoreCase) ||
             process.UserName.EndsWith("\\LOCAL SERVICE", StringComparison.OrdinalIgnoreCase) ||
             process.UserName.EndsWith("\\NETWORK SERVICE", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Without a path there is nothing to compare with the Windows folder, so the process
        // counts as user-owned.
        if (string.IsNullOrWhiteSpace(process.ExecutablePath))
        {
            return false;
        }

        try
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrWhiteSpace(windows))
            {
                return false;
            }

            // The trailing separator keeps "C:\Windows2\app.exe" from matching the root
            // "C:\Windows".
            var windowsRoot = Path.GetFullPath(windows).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, so "C:\Windows\..\Temp\x.exe" does not pass as
            // under Windows.
            return Path.GetFullPath(process.ExecutablePath).StartsWith(
                windowsRoot,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Malformed paths throw from GetFullPath; they are treated as not Windows-owned, which
            // only changes the message.
            return false;
        }
    }

    private static string NormalizeName(string name)
    {
        var trimmed = name.Trim();
        // Only one ".exe" suffix is removed: "a.exe.exe" becomes "a.exe".
        return trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? trimmed[..^4]
            : trimmed;
    }
}
