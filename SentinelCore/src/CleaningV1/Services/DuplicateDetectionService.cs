using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Diagnostics;
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

/// <summary>
/// Production implementation of <see cref="IDuplicateDetectionService"/>. Groups scanned entries
/// by size, then by a partial hash, then by a full SHA-256 hash, hashing size groups in parallel
/// on dedicated long-running workers. No in-memory full-file copy: the disk streams through a
/// fixed-size buffer.
///
/// Parallelism: <see cref="MaxDegreeOfParallelism"/> is an eighth of the processor count, clamped
/// between 1 and 4, so hashing cannot DOS a laptop.
///
/// Safety: every read is wrapped in a <see cref="FileStream"/> with <see cref="FileShare.Read"/>;
/// we never open files for write or delete anything. Per-file access failures increment the
/// <see cref="DeepScanProgress.ErrorsEncountered"/> counter and the file is silently excluded
/// from the duplicate groups.
/// </summary>
public sealed class DuplicateDetectionService : IDuplicateDetectionService
{
    /// <summary>The single largest count of parallel file hashing tasks.</summary>
    public static int MaxDegreeOfParallelism { get; } = Math.Clamp(Environment.ProcessorCount / 8, 1, 4);

    /// <summary>
    /// Files below 4 KB are never hashed or grouped, so small identical files are not reported as
    /// duplicates.
    /// </summary>
    private const long MinCandidateSizeBytes = 4 * 1024; // skip sub-4KB files (config stubs, logs)
    private const int PartialHashBytes = 64 * 1024;
    private const int HashChunkBytes = 1024 * 1024;
    private const long ProgressThrottleMilliseconds = 150;
    private const double ProgressThrottleMinimumPercentDelta = 1.0;

    public static long DiagnosticLastRunWorkersCreated;

    private readonly ConcurrentDictionary<long, ConcurrentBag<FileEntry>> _bySize = new();

    public void Ingest(FileEntry entry)
    {
        if (entry.SizeBytes < MinCandidateSizeBytes)
        {
            return;
        }

        // GetOrAdd may run the factory more than once under contention, but only one bag is stored
        // per size, so concurrent Ingest calls all land in the same bag.
        _bySize.GetOrAdd(entry.SizeBytes, _ => new ConcurrentBag<FileEntry>())
            .Add(entry);
    }

    public async Task<IReadOnlyList<DuplicateGroup>> ResolveAsync(
        IProgress<DeepScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        // This is a snapshot. Each bag is copied to a list, so entries ingested after this point
        // do not join this run. Sizes seen only once cannot have a duplicate and are dropped
        // before any file is opened.
        var sizeCandidateGroups = _bySize.Values
            .Where(bag => bag.Count >= 2)
            .Select(bag => bag.ToList())
            .ToList();

        var results = new ConcurrentBag<DuplicateGroup>();
        // This is the denominator for every percent report. Each candidate file is later marked
        // resolved exactly once, whether it was grouped, unique or failed, so completedFiles ends
        // equal to totalFiles on a full run.
        long totalFiles = sizeCandidateGroups.Sum(g => (long)g.Count);
        long completedFiles = 0;
        long completedGroups = 0;
        long hashErrors = 0;

        // Group-level parallelism: each worker pulls the next unprocessed size group via an
        // atomically-incremented cursor, so at most MaxDegreeOfParallelism groups are hashed at once.
        long groupCursor = -1;
        // This is kept separate from the cursor so group ids follow the order in which groups are
        // claimed, not their list position.
        long groupIdSeed = 0;

        DeepCleanDiagnosticLog.Log("ResolveAsync:start", $"groups={sizeCandidateGroups.Count} totalFiles={totalFiles} maxWorkers={MaxDegreeOfParallelism}");

        // Progress throttle: hashing worker threads call reportProgress for every resolved file
        // and for large-file chunks. The UI only needs a refresh every few hundred milliseconds, so
        // guard the actual progress callback with a lock + timestamp to avoid progress spam
        // competing with disk I/O.
        object progressGate = new();
        long lastReportTicks = 0;
        // The starting values make the first report always pass the throttle, because any percent
        // is at least one point above -1.
        double lastReportedPercent = -1;

        void ReportProgress(string currentPath, long? fileBytesProcessed, long? fileTotalBytes)
        {
            if (progress is null)
            {
                return;
            }

            lock (progressGate)
            {
                // For example, 37 of 200 files resolved gives 18.5. With no candidates the percent
                // is reported as 100 rather than dividing by zero.
                var percent = totalFiles == 0 ? 100.0 : (100.0 * Interlocked.Read(ref completedFiles)) / totalFiles;
                var now = Environment.TickCount64;
                bool enoughTimeElapsed = now - lastReportTicks >= ProgressThrottleMilliseconds;
                bool enoughPercentChanged = percent - lastReportedPercent >= ProgressThrottleMinimumPercentDelta;
                // A report goes out if 150 ms have passed or the percent rose by at least one
                // point. For example, going from 18.5 to 19.2 after 40 ms is dropped.
                if (!enoughTimeElapsed && !enoughPercentChanged)
                {
                    return;
                }

                lastReportTicks = now;
                lastReportedPercent = percent;

                progress.Report(new DeepScanProgress
                {
                    CurrentPhase = "Détection des doublons",
                    CurrentPath = currentPath,
                    PercentComplete = percent,
                    CurrentFileBytesProcessed = fileBytesProcessed,
                    CurrentFileTotalBytes = fileTotalBytes,
                    ErrorsEncountered = (int)Interlocked.Read(ref hashErrors),
                    FilesScanned = Interlocked.Read(ref completedFiles),
                    FilesToProcess = totalFiles,
                });
            }
        }

        void MarkFileResolved() => Interlocked.Increment(ref completedFiles);
        void IncrementError() => Interlocked.Increment(ref hashErrors);

        // The number of workers never exceeds the number of size groups. With 3 cores-worth of
        // parallelism and 2 groups, only 2 workers are started.
        int maxWorkers = Math.Min(MaxDegreeOfParallelism, Math.Max(1, sizeCandidateGroups.Count));
        if (sizeCandidateGroups.Count == 0)
        {
            // With no groups, the task array is empty and Task.WhenAll completes at once.
            maxWorkers = 0;
        }

        Interlocked.Exchange(ref DiagnosticLastRunWorkersCreated, 0);

        var tasks = new Task[maxWorkers];
        for (int w = 0; w < maxWorkers; w++)
        {
            int workerIndex = w;
            Interlocked.Increment(ref DiagnosticLastRunWorkersCreated);
            tasks[w] = Task.Factory.StartNew(
                () =>
                {
                    // The thread's priority is saved so the finally block can restore it after
                    // hashing at BelowNormal.
                    var priorPriority = Thread.CurrentThread.Priority;
                    var workerClock = Stopwatch.StartNew();
                    DeepCleanDiagnosticLog.Log("Worker:start", $"worker={workerIndex}");
                    try
                    {
                        Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                        while (true)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Workers pull groups until the cursor passes the end, so uneven group
                            // sizes balance across workers without any fixed partitioning.
                            long idx = Interlocked.Increment(ref groupCursor);
                            if (idx >= sizeCandidateGroups.Count)
                            {
                                return;
                            }

                            var sameSizeFiles = sizeCandidateGroups[(int)idx];
                            // GroupId combines this id with a per-group sub-index, for example
                            // "dup-3-0" and "dup-3-1" when one size group splits into two content
                            // groups.
                            long hashGroupId = Interlocked.Increment(ref groupIdSeed);
                            var groupClock = Stopwatch.StartNew();
                            DeepCleanDiagnosticLog.Log("Group:start", $"worker={workerIndex} groupIndex={idx} groupSize={sameSizeFiles.Count} " +
                                $"fileSizeBytes={(sameSizeFiles.Count > 0 ? sameSizeFiles[0].SizeBytes : 0)}");

                            var hashSubGroups = ResolveSizeGroup(
                                sameSizeFiles,
                                reportProgress: (p, fb, ft) => ReportProgress(p, fb, ft),
                                markFileResolved: MarkFileResolved,
                                incrementError: IncrementError,
                                cancellationToken);

                            int subIndex = 0;
                            foreach (var hashSubGroup in hashSubGroups)
                            {
                                results.Add(new DuplicateGroup
                                {
                                    GroupId = $"dup-{hashGroupId}-{subIndex++}",
                                    FileSizeBytes = hashSubGroup.SizeBytes,
                                    ContentHash = hashSubGroup.FullHash,
                                    FilePaths = hashSubGroup.Paths,
                                    KeptPath = ChooseKeptPath(hashSubGroup.Entries),
                                });
                            }

                            Interlocked.Increment(ref completedGroups);
                            DeepCleanDiagnosticLog.Log("Group:end", $"worker={workerIndex} groupIndex={idx} elapsedMs={groupClock.Elapsed.TotalMilliseconds:0} " +
                                $"duplicateSubGroups={hashSubGroups.Count}");
                            DeepCleanDiagnosticLog.LogSlowOperationIfNeeded("Group", groupClock.Elapsed, $"worker={workerIndex} groupIndex={idx} groupSize={sameSizeFiles.Count}");
                        }
                    }
                    finally
                    {
                        Thread.CurrentThread.Priority = priorPriority;
                        DeepCleanDiagnosticLog.Log("Worker:end", $"worker={workerIndex} elapsedMs={workerClock.Elapsed.TotalMilliseconds:0}");
                    }
                },
                cancellationToken,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }

        DeepCleanDiagnosticLog.Log("Task.WhenAll:start", $"workers={maxWorkers}");
        var whenAllClock = Stopwatch.StartNew();
        // If cancellation or an unexpected exception faults a worker, it propagates here, and the
        // final 100% report and the flush below are skipped.
        await Task.WhenAll(tasks).ConfigureAwait(false);
        DeepCleanDiagnosticLog.Log("Task.WhenAll:end", $"elapsedMs={whenAllClock.Elapsed.TotalMilliseconds:0}");

        progress?.Report(new DeepScanProgress
        {
            CurrentPhase = "Détection des doublons terminée",
            PercentComplete = 100,
            ErrorsEncountered = (int)Interlocked.Read(ref hashErrors),
            FilesScanned = Interlocked.Read(ref completedFiles),
            FilesToProcess = totalFiles,
        });

        DeepCleanDiagnosticLog.Log("ResolveAsync:end", $"completedFiles={Interlocked.Read(ref completedFiles)} totalFiles={totalFiles} " +
            $"errors={Interlocked.Read(ref hashErrors)} groups={sizeCandidateGroups.Count} " +
            $"duplicateGroupsFound={results.Count}");
        DeepCleanDiagnosticLog.Flush();

        // The order of the results is not stable between runs, because groups are finished in
        // parallel and collected in a bag.
        return results.ToList();
    }

    private sealed record HashSubGroup(long SizeBytes, string FullHash, IReadOnlyList<string> Paths, IReadOnlyList<FileEntry> Entries);

    private static List<HashSubGroup> ResolveSizeGroup(
        List<FileEntry> sameSizeFiles,
        Action<string, long?, long?> reportProgress,
        Action markFileResolved,
        Action incrementError,
        CancellationToken cancellationToken)
    {
        // The partial-hash and full-hash keys live in separate dictionaries, so a 64 KB prefix
        // digest is only ever compared with other prefix digests.
        var byPartialHash = new Dictionary<string, List<FileEntry>>(StringComparer.Ordinal);

        foreach (var entry in sameSizeFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var partialSw = Stopwatch.StartNew();
            string? hash = TryComputeHash(entry.FullPath, maxBytes: PartialHashBytes, reportProgress, cancellationToken);
            DeepCleanDiagnosticLog.LogSlowOperationIfNeeded("PartialHash", partialSw.Elapsed, $"path={entry.FullPath} size={entry.SizeBytes}");
            if (hash is null)
            {
                incrementError();

                // A pure partial-hash failure still counts as a resolved file so the progress bar keeps advancing.
                markFileResolved();
                // Passing null byte counts clears any per-file byte bar left over from a large
                // file.
                reportProgress(entry.FullPath, null, null);
                continue;
            }

            if (!byPartialHash.TryGetValue(hash, out var bucket))
            {
                bucket = new List<FileEntry>();
                byPartialHash[hash] = bucket;
            }

            bucket.Add(entry);
        }

        var result = new List<HashSubGroup>();
        foreach (var (_, bucket) in byPartialHash)
        {
            // A bucket of one means no other file shares the same prefix, so the full hash is
            // skipped entirely for that file.
            if (bucket.Count < 2)
            {
                // Partial hash matched nobody — file is unique by partial hash. It stays out of
                // the duplicate groups but is counted as resolved here.
                foreach (var entry in bucket)
                {
                    markFileResolved();
                    reportProgress(entry.FullPath, null, null);
                }

                continue;
            }

            // Only files whose prefixes match are read in full. A 2 GB file with a unique first 64
            // KB costs only one 64 KB read.
            var byFullHash = new Dictionary<string, List<FileEntry>>(StringComparer.Ordinal);
            foreach (var entry in bucket)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fullSw = Stopwatch.StartNew();
                string? fullHash = TryComputeHash(entry.FullPath, maxBytes: null, reportProgress, cancellationToken);
                DeepCleanDiagnosticLog.LogSlowOperationIfNeeded("FullHash", fullSw.Elapsed, $"path={entry.FullPath} size={entry.SizeBytes}");

                // markFileResolved is called regardless of hash success so every file in the
                // group is counted exactly once.
                if (fullHash is null)
                {
                    incrementError();
                }

                markFileResolved();
                reportProgress(entry.FullPath, null, null);

                if (fullHash is null)
                {
                    continue;
                }

                if (!byFullHash.TryGetValue(fullHash, out var subBucket))
                {
                    subBucket = new List<FileEntry>();
                    byFullHash[fullHash] = subBucket;
                }

                subBucket.Add(entry);
            }

            foreach (var (fullHash, paths) in byFullHash)
            {
                // A full-hash failure can leave a single survivor, and a lone file is not a
                // duplicate group.
                if (paths.Count >= 2)
                {
                    result.Add(new HashSubGroup(
                        SizeBytes: paths[0].SizeBytes,
                        FullHash: fullHash,
                        Paths: paths.Select(g => g.FullPath).ToList(),
                        Entries: paths));
                }
            }
        }

        return result;
    }

    /// <summary>Streams the file (or its leading bytes) through SHA-256 and returns the hex digest.
    /// Returns <c>null</c> if any I/O error occurs (file vanished, permission denied, etc).</summary>
    private static string? TryComputeHash(
        string path,
        long? maxBytes,
        Action<string, long?, long?> reportProgress,
        CancellationToken cancellationToken)
    {
        try
        {
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 80 * 1024, options: FileOptions.SequentialScan);
            // For partial hashes, total is the 64 KB cap even when the file is shorter. Such a cap
            // is always below the large-file threshold, so no byte progress is reported against
            // it.
            long total = maxBytes ?? stream.Length;
            // Files of 4 MB or more get byte-level progress. Partial hashes never do.
            bool isLargeFile = total >= 4 * 1024 * 1024;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = ArrayPool<byte>.Shared.Rent(HashChunkBytes);
            try
            {
                // For full hashes, remaining starts at long.MaxValue and the loop ends at end of
                // file. The Math.Min with the buffer length keeps the int cast in range.
                long remaining = maxBytes ?? long.MaxValue;
                long processed = 0;
                long lastReported = 0;
                int read;
                // For a partial hash, remaining 65536 limits the read to 64 KB even though the
                // rented buffer is at least 1 MB.
                while (remaining > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining))) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    sha.AppendData(buffer, 0, read);
                    processed += read;
                    remaining -= read;

                    // Throttle current-file sub-progress to every ~1 MB, and only for large files,
                    // so the UI byte bar moves smoothly without flooding the progress callback.
                    if (isLargeFile && processed - lastReported >= 1024 * 1024)
                    {
                        lastReported = processed;
                        reportProgress(path, processed, total);
                    }
                }

                // Final tick for large files so the bar always reaches 100% before the next file.
                if (isLargeFile)
                {
                    reportProgress(path, processed, total);
                }

                // The digest is 64 uppercase hex characters, and it is compared with ordinal
                // string equality.
                return Convert.ToHexString(sha.GetHashAndReset());
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Picks the file to keep. Strategy: oldest creation time wins (the file that was on
    /// disk first); on tie, the shortest full path, then the path itself ignoring case. The default
    /// is deterministic and reproducible.</summary>
    private static string ChooseKeptPath(IReadOnlyList<FileEntry> entries)
    {
        // The ordering breaks ties fully except for paths that are equal ignoring case. Because
        // OrderBy is stable, those keep their input order.
        return entries
            .OrderBy(e => e.CreationTimeUtc)
            .ThenBy(e => e.FullPath.Length)
            .ThenBy(e => e.FullPath, StringComparer.OrdinalIgnoreCase)
            .First()
            .FullPath;
    }
}
