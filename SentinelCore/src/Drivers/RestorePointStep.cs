namespace Sentinel.Core.Drivers;

/// <summary>
/// An <see cref="IProgress{T}"/> that is nothing more than an action — the ordinary
/// <see cref="Progress{T}"/> posts every report to a context captured at construction. Inline, so a
/// report arrives the moment it is made and in the order it was made.
/// </summary>
internal sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Runs on the caller's thread at the moment of the report; a report that throws reaches the
    /// reporter.
    /// </summary>
    public void Report(T value) => report(value);
}

/// <summary>
/// The rule that an install runs without a restore point only on the user's own say-so, never
/// because the taking of one failed.
/// </summary>
internal static class RestorePointStep
{
    /// <summary>
    /// Reuses the shared restore point or creates one; NeedsDecision is true when none was created
    /// and the user has not agreed to go on without one.
    /// </summary>
    public static async Task<(RestorePointOutcome Outcome, bool NeedsDecision)> EnsureAsync(
        IRestorePointClient client, string description, bool proceedWithoutRestorePoint,
        RestorePointOutcome? shared, CancellationToken cancellationToken)
    {
        // A shared restore point is used as it is, with no new one made and no decision asked for,
        // whatever its status.
        if (shared is not null)
        {
            return (shared, false);
        }

        var created = await client.CreateAsync(description, cancellationToken).ConfigureAwait(false);
        if (created.Status == RestorePointStatus.Created)
        {
            return (created, false);
        }

        // A failed point turns into Skipped only with the user's consent, so the history shows
        // that it was a choice.
        return proceedWithoutRestorePoint
            ? (created with { Status = RestorePointStatus.Skipped }, false)
            : (created, true);
    }

    /// <summary>
    /// Yields text only for an unavailable or failed point that has a reason, e.g. "restore-point:
    /// " followed by that reason.
    /// </summary>
    public static string? ReasonDetail(RestorePointOutcome restore) =>
        restore.Status is RestorePointStatus.Unavailable or RestorePointStatus.Failed && !string.IsNullOrWhiteSpace(restore.Reason)
            ? "restore-point: " + restore.Reason
            : null;
}
