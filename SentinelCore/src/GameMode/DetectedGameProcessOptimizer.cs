/*
 * Temporarily raises the scheduling priority of one game process and later puts back the priority
 * it had before. Enable checks that the PID still belongs to the named executable, boosts low
 * classes to AboveNormal and stores a SessionState. ReadState and Disable use that session to
 * report the process's current state or restore its old priority. Every public call takes the same
 * lock, so the three methods never work on the session at the same time. Each outcome, including a
 * failure, comes back as a GameModeProcessPriorityState with a user-facing message.
 */
using System.Diagnostics;

namespace Sentinel.Core.GameMode;

public sealed class DetectedGameProcessOptimizer
{
    /// <summary>
    /// Guards _session, so that a check and the update that follows it happen as one step.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Null means no boost is being tracked; otherwise it holds what Disable needs to undo the
    /// change.
    /// </summary>
    private SessionState? _session;

    /// <summary>
    /// Only the three low classes are raised. For example, Normal becomes AboveNormal, while High
    /// or RealTime is returned unchanged, so the game is never lowered.
    /// </summary>
    public static ProcessPriorityClass SelectTargetPriority(ProcessPriorityClass current) =>
        current is ProcessPriorityClass.Normal or ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal
            ? ProcessPriorityClass.AboveNormal : current;

    public GameModeProcessPriorityState Enable(int processId, string executableName)
    {
        lock (_sync)
        {
            // A repeat Enable for the same PID and name only reports the state. A different game
            // first gets its previous priority back, so only one session exists at a time.
            if (_session is not null)
            {
                if (MatchesActiveSession(_session, processId, executableName))
                    return ReadStateCore();
                DisableCore();
            }

            try
            {
                using var proc = Process.GetProcessById(processId);
                if (proc.HasExited) return Failure(processId, executableName, "Le jeu est déjà terminé.");
                var actualName = proc.ProcessName;
                // ProcessName has no extension, so "game.exe" is reduced to "game" before the
                // case-insensitive comparison.
                var expectedName = Path.GetFileNameWithoutExtension(executableName);
                if (!string.Equals(actualName, expectedName, StringComparison.OrdinalIgnoreCase)) return Failure(processId, executableName, "Le PID du jeu ne correspond plus à l’exécutable.");
                // The start time is kept so that IsSameProcess can tell apart a later process that
                // reuses this PID.
                var startTime = proc.StartTime;
                var previous = proc.PriorityClass;
                var target = SelectTargetPriority(previous);
                var changed = target != previous;
                if (changed) proc.PriorityClass = target;
                // The class is read back because the write may not take effect; optimized reflects
                // the class the process actually has.
                var active = proc.PriorityClass;
                var optimized = active is ProcessPriorityClass.AboveNormal or ProcessPriorityClass.High or ProcessPriorityClass.RealTime;
                // A session is stored even when nothing changed, so Disable can report that no
                // priority was modified.
                _session = new SessionState(processId, expectedName, startTime, previous, active, changed);
                return new GameModeProcessPriorityState(true, changed, optimized, false, processId, executableName, previous.ToString(), active.ToString(),
                    optimized ? changed ? "Priorité du jeu élevée à AboveNormal." : "Priorité du jeu déjà adaptée, conservée." : "La priorité du jeu n’a pas pu être optimisée.");
            }
            catch (Exception ex)
            {
                return Failure(processId, executableName, "Priorité du jeu non modifiée : " + ex.GetBaseException().Message);
            }
        }
    }

    public GameModeProcessPriorityState ReadState()
    {
        lock (_sync) return ReadStateCore();
    }

    public GameModeProcessPriorityState Disable()
    {
        lock (_sync) return DisableCore();
    }

    private GameModeProcessPriorityState ReadStateCore()
    {
        if (_session is null) return GameModeProcessPriorityState.Inactive;
        var session = _session;
        try
        {
            using var proc = Process.GetProcessById(session.ProcessId);
            // The name was stored without its extension, so ".exe" is added back for display.
            if (!IsSameProcess(proc, session)) return new GameModeProcessPriorityState(false, session.Changed, false, true, session.ProcessId, session.ExecutableName + ".exe", session.PreviousPriority.ToString(), null, "Le processus du jeu n’est plus actif.");
            var active = proc.PriorityClass;
            var optimized = active is ProcessPriorityClass.AboveNormal or ProcessPriorityClass.High or ProcessPriorityClass.RealTime;
            return new GameModeProcessPriorityState(true, session.Changed, optimized, false, session.ProcessId, session.ExecutableName + ".exe", session.PreviousPriority.ToString(), active.ToString(), session.Changed ? "Priorité jeu temporaire active." : "Priorité jeu conservée.");
        }
        catch { return new GameModeProcessPriorityState(false, session.Changed, false, true, session.ProcessId, session.ExecutableName + ".exe", session.PreviousPriority.ToString(), null, "Le processus du jeu n’est plus disponible."); }
    }

    private GameModeProcessPriorityState DisableCore()
    {
        if (_session is null) return GameModeProcessPriorityState.Inactive;
        var session = _session;
        // The session is cleared before the process is touched, so a failed restore leaves no
        // stale session and a second Disable returns Inactive.
        _session = null;
        try
        {
            using var proc = Process.GetProcessById(session.ProcessId);
            if (!IsSameProcess(proc, session)) return RestoredBecauseGone(session);
            var current = proc.PriorityClass;
            // Nothing was changed at Enable, so nothing is written back.
            if (!session.Changed) return new GameModeProcessPriorityState(false, false, false, true, session.ProcessId, session.ExecutableName + ".exe", session.PreviousPriority.ToString(), current.ToString(), "Aucune priorité de jeu n’avait été modifiée.");
            // Restores only if the class is still the one that was applied. For example, if
            // AboveNormal was applied but the class is now High, the new value is left in place.
            if (current != session.AppliedPriority) return new GameModeProcessPriorityState(false, true, false, true, session.ProcessId, session.ExecutableName + ".exe", session.PreviousPriority.ToString(), current.ToString(), "La priorité a changé extérieurement ; Sentinel ne l’a pas écrasée.");
            proc.PriorityClass = session.PreviousPriority;
            var restored = proc.PriorityClass;
            // The class is read back again; ok is false when the write did not take the previous
            // value.
            var ok = restored == session.PreviousPriority;
            return new GameModeProcessPriorityState(false, true, false, ok, session.ProcessId, session.ExecutableName + ".exe", session.PreviousPriority.ToString(), restored.ToString(), ok ? "Priorité précédente du jeu restaurée." : "La priorité précédente du jeu n’a pas été restaurée.");
        }
        catch (ArgumentException) { return RestoredBecauseGone(session); }
        catch (InvalidOperationException) { return RestoredBecauseGone(session); }
        catch (Exception ex) { return new GameModeProcessPriorityState(false, session.Changed, false, false, session.ProcessId, session.ExecutableName + ".exe", session.PreviousPriority.ToString(), null, "Restauration de priorité impossible : " + ex.GetBaseException().Message); }
    }

    private static bool IsSameProcess(Process process, SessionState session)
    {
        // StartTime is only read after the exit check.
        if (process.HasExited) return false;
        // Both the name and the start time must match; a match on the PID alone could point at an
        // unrelated process.
        return string.Equals(process.ProcessName, session.ExecutableName, StringComparison.OrdinalIgnoreCase) && process.StartTime == session.StartTime;
    }

    private static bool MatchesActiveSession(SessionState session, int processId, string executableName) =>
        session.ProcessId == processId && string.Equals(session.ExecutableName, Path.GetFileNameWithoutExtension(executableName), StringComparison.OrdinalIgnoreCase);

    private static GameModeProcessPriorityState RestoredBecauseGone(SessionState session) =>
        new(false, session.Changed, false, true, session.ProcessId, session.ExecutableName + ".exe", session.PreviousPriority.ToString(), null, "Jeu fermé : aucune priorité temporaire ne subsiste.");

    private static GameModeProcessPriorityState Failure(int processId, string executableName, string message) =>
        new(false, false, false, false, processId, executableName, null, null, message);

    /// <summary>
    /// ExecutableName holds the name without its extension; AppliedPriority is the class read back
    /// after Enable.
    /// </summary>
    private sealed record SessionState(int ProcessId, string ExecutableName, DateTime StartTime, ProcessPriorityClass PreviousPriority, ProcessPriorityClass AppliedPriority, bool Changed);
}

public sealed record GameModeProcessPriorityState(
    bool Active,
    bool Changed,
    bool Optimized,
    bool Restored,
    int? ProcessId,
    string? ExecutableName,
    string? PreviousPriority,
    string? ActivePriority,
    string Message)
{
    /// <summary>
    /// Restored is true because, with no session, there is nothing left to undo.
    /// </summary>
    public static GameModeProcessPriorityState Inactive { get; } = new(false, false, false, true, null, null, null, null, "Aucune priorité de jeu temporaire active.");
}
