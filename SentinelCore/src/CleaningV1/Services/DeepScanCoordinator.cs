/*
 * Runs a multi-phase disk scan and merges every finding into one summary. A producer task streams
 * file entries from the enumeration service into a bounded channel, and several consumer tasks
 * pass each entry to the duplicate, large-file and temp/cache analyzers. Once that pipeline ends,
 * the enabled phases run one after another in fixed order: old folders, duplicate groups, app
 * residue, recycle bins and Windows leftovers. All phases add to one shared concurrent bag. A
 * cancellation stops the remaining phases but still returns a summary of what was gathered, while
 * a wrapper around the progress sink totals error counts across phases.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Channels;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Diagnostics;
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

public sealed class DeepScanCoordinator : IDeepScanCoordinator
{
    private readonly IFileEnumerationService _fileEnumerationService;
    /// <summary>
    /// Stored as a factory rather than an instance so that each run gets its own detector, whose
    /// ingested entries feed that run's duplicate resolution.
    /// </summary>
    private readonly Func<IDuplicateDetectionService> _duplicateDetectionFactory;
    private readonly ILargeFileAnalysisService _largeFileAnalysisService;
    /// <summary>
    /// Factory for the same reason: each run's instance ingests entries for folder aggregation that
    /// are resolved later in that run.
    /// </summary>
    private readonly Func<ITempCacheAnalysisService> _tempCacheAnalysisFactory;
    private readonly IAppResidueAnalysisService _appResidueAnalysisService;
    private readonly IRecycleBinAnalysisService _recycleBinAnalysisService;
    private readonly IWindowsLeftoversAnalysisService _windowsLeftoversAnalysisService;
    private readonly IRiskClassificationService _riskClassificationService;
    private readonly ISystemProtectionPolicy _protectionPolicy;

    public DeepScanCoordinator(
        IFileEnumerationService fileEnumerationService,
        Func<IDuplicateDetectionService> duplicateDetectionFactory,
        ILargeFileAnalysisService largeFileAnalysisService,
        Func<ITempCacheAnalysisService> tempCacheAnalysisFactory,
        IAppResidueAnalysisService appResidueAnalysisService,
        IRecycleBinAnalysisService recycleBinAnalysisService,
        IWindowsLeftoversAnalysisService windowsLeftoversAnalysisService,
        IRiskClassificationService riskClassificationService,
        ISystemProtectionPolicy protectionPolicy)
    {
        _fileEnumerationService = fileEnumerationService;
        _duplicateDetectionFactory = duplicateDetectionFactory;
        _largeFileAnalysisService = largeFileAnalysisService;
        _tempCacheAnalysisFactory = tempCacheAnalysisFactory;
        _appResidueAnalysisService = appResidueAnalysisService;
        _recycleBinAnalysisService = recycleBinAnalysisService;
        _windowsLeftoversAnalysisService = windowsLeftoversAnalysisService;
        _riskClassificationService = riskClassificationService;
        _protectionPolicy = protectionPolicy;
    }

    /// <summary>
    /// The phases run strictly in sequence after the enumeration pipeline. Only
    /// OperationCanceledException is caught, so the summary, the final progress report and the log
    /// flush happen on cancellation but not when any other exception escapes.
    /// </summary>
    public async Task<DeepScanSummary> RunAsync(
        DeepScanOptions options,
        IProgress<DeepScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var startedAtUtc = DateTime.UtcNow;
        // A concurrent bag because the enumeration consumers add items from several tasks at once;
        // the later phases add to it sequentially.
        var allItems = new ConcurrentBag<CleanupItem>();
        var duplicateGroups = new List<DuplicateGroup>();
        // Every phase reports through this wrapper so that the summary's error count covers all
        // phases.
        var errorTracker = new ErrorTrackingProgress(progress);

        // Created before the pipeline because the pipeline ingests into these instances and the
        // later phases resolve from the same ones.
        var duplicateDetectionService = _duplicateDetectionFactory();
        var tempCacheAnalysisService = _tempCacheAnalysisFactory();

        bool wasCancelled = false;
        var stopwatch = Stopwatch.StartNew();

        try
        {
            DeepCleanDiagnosticLog.Log("Coordinator:Enumeration:start");
            // Restarted at the start of each phase, so each elapsedMs value logged at a phase's
            // end is that phase's own duration.
            stopwatch.Restart();
            await RunEnumerationPipelineAsync(
                options,
                errorTracker,
                allItems,
                duplicateDetectionService,
                tempCacheAnalysisService,
                cancellationToken).ConfigureAwait(false);

            DeepCleanDiagnosticLog.Log("Coordinator:Enumeration:end", $"elapsedMs={stopwatch.Elapsed.TotalMilliseconds:0}");

            // Old folder resolution
            if (options.IncludeOldFilesAndFolders)
            {
                DeepCleanDiagnosticLog.Log("Coordinator:OldFolders:start");
                stopwatch.Restart();

                // This runs only after the pipeline has finished, so folder aggregation has seen
                // every entry ingested during enumeration.
                foreach (var oldFolderItem in tempCacheAnalysisService.ResolveOldFolders(options))
                {
                    allItems.Add(oldFolderItem);
                }

                DeepCleanDiagnosticLog.Log("Coordinator:OldFolders:end", $"elapsedMs={stopwatch.Elapsed.TotalMilliseconds:0}");
            }

            // Duplicate resolution
            if (options.IncludeDuplicates)
            {
                // Carries over the error total so far, because the duplicate service counts its
                // errors from zero.
                errorTracker.BeginPhase("Résolution des doublons");

                DeepCleanDiagnosticLog.Log("Coordinator:Duplicates:start");
                stopwatch.Restart();

                // Relies on every entry having been ingested by the pipeline consumers; groups are
                // also kept whole for the summary.
                var groups = await duplicateDetectionService.ResolveAsync(errorTracker, cancellationToken).ConfigureAwait(false);
                duplicateGroups.AddRange(groups);

                foreach (var group in groups)
                {
                    foreach (var removablePath in group.RemovableCandidatePaths)
                    {
                        var reason = $"Copie identique conservée : {group.KeptPath}";
                        var risk = _riskClassificationService.Classify(ScanCategory.DuplicateFiles, removablePath, reason);
                        // A null classification drops the path entirely, so it appears neither
                        // among the items nor in the byte totals.
                        if (risk == null)
                        {
                            continue;
                        }

                        allItems.Add(new CleanupItem
                        {
                            Id = $"dup-item-{Guid.NewGuid():N}",
                            Path = removablePath,
                            Category = ScanCategory.DuplicateFiles,
                            SizeBytes = group.FileSizeBytes,
                            LastModifiedUtc = DateTime.UtcNow,
                            DetectionReason = reason,
                            Risk = risk.Value,
                            Recommendation = $"Copie en double : la copie conservée n'est jamais affectée",
                            CountsAsRecoverable = risk.Value == RiskLevel.Green,
                            DuplicateGroupId = group.GroupId,
                            UseRecycleBin = true
                        });
                    }
                }

                DeepCleanDiagnosticLog.Log("Coordinator:Duplicates:end", $"elapsedMs={stopwatch.Elapsed.TotalMilliseconds:0} groupsFound={groups.Count}");
            }

            // App residue analysis
            if (options.IncludeAppResidue)
            {
                errorTracker.BeginPhase("Analyse des résidus d'applications");

                DeepCleanDiagnosticLog.Log("Coordinator:AppResidue:start");
                stopwatch.Restart();

                var residueCandidates = await _appResidueAnalysisService
                    .ScanAsync(options.RootPaths, errorTracker, cancellationToken)
                    .ConfigureAwait(false);

                foreach (var residue in residueCandidates)
                {
                    var risk = _riskClassificationService.Classify(
                        ScanCategory.AppResidue,
                        residue.Path,
                        residue.Reason);
                    if (risk == null)
                    {
                        continue;
                    }

                    // Downgrade Yellow risk to Orange for low-confidence candidates
                    if (residue.ConfidenceScore < 0.4 && risk == RiskLevel.Yellow)
                    {
                        risk = RiskLevel.Orange;
                    }

                    allItems.Add(new CleanupItem
                    {
                        Id = $"residue-{Guid.NewGuid():N}",
                        Path = residue.Path,
                        Category = ScanCategory.AppResidue,
                        SizeBytes = residue.SizeBytes,
                        SizeKnown = residue.SizeKnown,
                        LastModifiedUtc = residue.LastModifiedUtc,
                        DetectionReason = residue.Reason,
                        Risk = risk.Value,
                        Recommendation = $"Résidu probable de « {residue.LikelyAppName} » (confiance {residue.ConfidenceScore:P0})",
                        CountsAsRecoverable = false,
                        UseRecycleBin = true
                    });
                }

                DeepCleanDiagnosticLog.Log("Coordinator:AppResidue:end", $"elapsedMs={stopwatch.Elapsed.TotalMilliseconds:0} residuesFound={residueCandidates.Count}");
            }

            // Recycle Bin analysis
            if (options.IncludeRecycleBin)
            {
                errorTracker.BeginPhase("Analyse de la Corbeille");

                DeepCleanDiagnosticLog.Log("Coordinator:RecycleBin:start");
                stopwatch.Restart();

                // Reduces the roots to distinct drive roots, compared case-insensitively: for
                // example, C:\Users\a and c:\Data both give one root, and only the first spelling
                // is kept. Relative paths yield an empty root and are dropped.
                var roots = options.RootPaths
                    .Select(Path.GetPathRoot)
                    .Where(r => !string.IsNullOrEmpty(r))
                    .Distinct(StringComparer.OrdinalIgnoreCase);

                foreach (var root in roots)
                {
                    // Checked between roots so that cancellation is noticed before each drive is
                    // analyzed.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The null-forgiving operator holds because the filter above removed null and
                    // empty roots.
                    var recycleBinItem = await _recycleBinAnalysisService.AnalyzeAsync(root!, cancellationToken).ConfigureAwait(false);
                    if (recycleBinItem != null)
                    {
                        allItems.Add(recycleBinItem);
                    }
                }

                DeepCleanDiagnosticLog.Log("Coordinator:RecycleBin:end", $"elapsedMs={stopwatch.Elapsed.TotalMilliseconds:0}");
            }

            // Windows Leftovers analysis
            if (options.IncludeWindowsLeftovers)
            {
                errorTracker.BeginPhase("Analyse des restes Windows");

                DeepCleanDiagnosticLog.Log("Coordinator:WindowsLeftovers:start");
                stopwatch.Restart();

                var windowsLeftovers = await _windowsLeftoversAnalysisService
                    .ScanAsync(errorTracker, cancellationToken)
                    .ConfigureAwait(false);

                foreach (var item in windowsLeftovers)
                {
                    // Hard-protected paths are dropped here; the other phases go through risk
                    // classification instead.
                    if (!_protectionPolicy.IsHardProtected(item.Path))
                    {
                        allItems.Add(item);
                    }
                }

                // itemsFound is the count returned before the protection filter, so it can exceed
                // the number of items added.
                DeepCleanDiagnosticLog.Log("Coordinator:WindowsLeftovers:end", $"elapsedMs={stopwatch.Elapsed.TotalMilliseconds:0} itemsFound={windowsLeftovers.Count}");
            }
        }
        catch (OperationCanceledException)
        {
            wasCancelled = true;
            DeepCleanDiagnosticLog.Log("Coordinator:Cancelled", $"elapsedMs={stopwatch.Elapsed.TotalMilliseconds:0}");
        }

        DeepCleanDiagnosticLog.Log("Coordinator:BuildSummary:start", $"totalItems={allItems.Count}");
        stopwatch.Restart();

        // A snapshot of the bag; no producers are running by this point.
        var finalItems = allItems.ToList();
        var completedAtUtc = DateTime.UtcNow;

        var summary = new DeepScanSummary
        {
            SafeToCleanBytes = finalItems
                .Where(i => i.CountsAsRecoverable)
                .Sum(i => i.SizeBytes),

            PotentialToReviewBytes = finalItems
                .Where(i => !i.CountsAsRecoverable)
                .Sum(i => i.SizeBytes),

            DuplicateFileCount = finalItems.Count(i => i.Category == ScanCategory.DuplicateFiles),
            LargeFileCount = finalItems.Count(i => i.Category == ScanCategory.LargeFiles),
            OldFolderCount = finalItems.Count(i => i.Category == ScanCategory.OldFoldersToReview),
            AppResidueCandidateCount = finalItems.Count(i => i.Category == ScanCategory.AppResidue),

            Items = finalItems,
            DuplicateGroups = duplicateGroups,
            StartedAtUtc = startedAtUtc,
            CompletedAtUtc = completedAtUtc,
            WasCancelled = wasCancelled,
            ErrorsEncountered = errorTracker.LastKnownErrorCount
        };

        DeepCleanDiagnosticLog.Log("Coordinator:BuildSummary:end", $"elapsedMs={stopwatch.Elapsed.TotalMilliseconds:0} finalItems={finalItems.Count} " +
            $"duplicateGroups={duplicateGroups.Count}");

        // This final report goes straight to the caller's sink, bypassing the wrapper, so it
        // cannot change the count already stored in the summary.
        progress?.Report(new DeepScanProgress
        {
            CurrentPhase = wasCancelled ? "Analyse annulée" : "Analyse terminée",
            PercentComplete = 100,
            ErrorsEncountered = summary.ErrorsEncountered
        });

        DeepCleanDiagnosticLog.Log("Coordinator:RunAsync:return", $"wasCancelled={wasCancelled}");
        // Flushed once per run, after the summary is built, including after a cancellation.
        DeepCleanDiagnosticLog.Flush();

        return summary;
    }

    /// <summary>
    /// Streams enumerated entries to parallel consumers and returns only when the producer and
    /// every consumer have finished.
    /// </summary>
    private async Task RunEnumerationPipelineAsync(
        DeepScanOptions options,
        IProgress<DeepScanProgress> progress,
        ConcurrentBag<CleanupItem> allItems,
        IDuplicateDetectionService duplicateDetectionService,
        ITempCacheAnalysisService tempCacheAnalysisService,
        CancellationToken cancellationToken)
    {
        // The bounded capacity with Wait mode makes the producer pause when consumers fall behind,
        // which limits how many entries are held in memory. Math.Max turns a zero or negative
        // capacity into 1.
        var channel = Channel.CreateBounded<FileEntry>(
            new BoundedChannelOptions(Math.Max(1, options.ChannelCapacity))
            {
                SingleWriter = true,
                SingleReader = false,
                FullMode = BoundedChannelFullMode.Wait
            });

        var producerTask = Task.Run(async () =>
        {
            // Records any enumeration or write failure, including cancellation, so that it can be
            // passed to the readers.
            Exception? failure = null;
            try
            {
                await foreach (var entry in _fileEnumerationService
                    .EnumerateAsync(options.RootPaths, options, progress, cancellationToken)
                    .WithCancellation(cancellationToken)
                    .ConfigureAwait(false))
                {
                    await channel.Writer.WriteAsync(entry, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception error)
            {
                failure = error;
            }
            finally
            {
                // Completing the writer in finally is what ends the consumers' read loops; without
                // it they would wait forever. A recorded failure is rethrown to them when they
                // read.
                channel.Writer.Complete(failure);
            }
        }, cancellationToken);

        // At least one consumer, so zero or negative parallelism still drains the channel.
        int consumerCount = Math.Max(1, options.MaxDegreeOfParallelism);

        var consumerTasks = Enumerable.Range(0, consumerCount)
            .Select(_ => Task.Run(async () =>
            {
                await foreach (var entry in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The detection, large-file and temp/cache service instances are shared and
                    // called from all consumer tasks at once.
                    if (options.IncludeDuplicates)
                    {
                        duplicateDetectionService.Ingest(entry);
                    }

                    if (options.IncludeLargeFiles)
                    {
                        var largeItem = _largeFileAnalysisService.Evaluate(entry, options);
                        if (largeItem != null)
                        {
                            allItems.Add(largeItem);
                        }
                    }

                    // Temp/cache evaluation runs if either flag is set, because the same service
                    // also produces the old-file items.
                    if (options.IncludeTempAndCache || options.IncludeOldFilesAndFolders)
                    {
                        var temporaryItem = tempCacheAnalysisService.Evaluate(entry, options);
                        if (temporaryItem != null)
                        {
                            allItems.Add(temporaryItem);
                        }
                    }

                    // Feeds the folder aggregation that ResolveOldFolders reads after the
                    // pipeline.
                    if (options.IncludeOldFilesAndFolders)
                    {
                        tempCacheAnalysisService.IngestForFolderAggregation(entry);
                    }
                }
            }, cancellationToken))
            .ToArray();

        // The producer is awaited too, so no write can still be in progress when the method
        // returns.
        await Task.WhenAll(consumerTasks.Append(producerTask)).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes every report through and keeps the latest ErrorsEncountered, added to the earlier
    /// phases' total, so the summary can include it. Reports may arrive from several threads; the
    /// count is simply whichever report came last.
    /// </summary>
    private sealed class ErrorTrackingProgress : IProgress<DeepScanProgress>
    {
        private readonly IProgress<DeepScanProgress>? _inner;
        /// <summary>
        /// The error total as it stood when the current phase began.
        /// </summary>
        private int _earlierPhasesErrorCount;

        /// <summary>
        /// Set from whichever report arrived last, added to the earlier phases' total.
        /// </summary>
        public int LastKnownErrorCount { get; private set; }

        public ErrorTrackingProgress(IProgress<DeepScanProgress>? inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// Each phase's service counts its errors from zero, so the total so far is carried over.
        /// </summary>
        public void BeginPhase(string phase)
        {
            // For example, if enumeration last reported 3 errors and the duplicate phase then
            // reports 2, the count becomes 5. The enumeration and old-folder phases do not call
            // this, so their counts merge into the phase that follows.
            _earlierPhasesErrorCount = LastKnownErrorCount;
            // Null PercentComplete marks the start of a phase with no percentage yet. Reporting
            // errors as zero here leaves the total unchanged at the carried-over count.
            Report(new DeepScanProgress { CurrentPhase = phase, PercentComplete = null });
        }

        public void Report(DeepScanProgress value)
        {
            // Computed before forwarding, so the count is updated even when there is no inner
            // sink.
            LastKnownErrorCount = _earlierPhasesErrorCount + value.ErrorsEncountered;
            _inner?.Report(value);
        }
    }
}
