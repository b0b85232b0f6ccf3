/*
 * Declares an asynchronous stream of file entries under given roots, shaped by scan options, with
 * optional progress and cancellation.
 */
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>Streams files under the given roots.</summary>
public interface IFileEnumerationService
{
    IAsyncEnumerable<FileEntry> EnumerateAsync(
        IReadOnlyList<string> rootPaths,
        DeepScanOptions options,
        IProgress<DeepScanProgress>? progress,
        CancellationToken cancellationToken);
}
