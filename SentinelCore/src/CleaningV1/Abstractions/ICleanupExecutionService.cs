/*
 * Declares asynchronous execution of a cleanup plan into one result, with optional progress
 * reports and cancellation.
 */
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>Executes a validated cleanup plan.</summary>
public interface ICleanupExecutionService
{
    Task<CleanupExecutionResult> ExecuteAsync(
        CleanupPlan plan,
        IProgress<DeepScanProgress>? progress,
        CancellationToken cancellationToken);
}
