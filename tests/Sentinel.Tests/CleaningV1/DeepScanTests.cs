using Sentinel.Core.CleaningV1.Models;
using Sentinel.Core.CleaningV1.Services;

namespace Sentinel.Tests.CleaningV1;

public sealed class DeepScanTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-deepscan").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Write(string name, byte[] content)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public async Task A_deep_scan_finds_duplicates_and_large_files_and_the_reviewed_plan_is_carried_out()
    {
        var photo = Enumerable.Range(0, 8192).Select(index => (byte)index).ToArray();
        var kept = Write("a/photo.jpg", photo);
        var copy = Write("b/photo-copy.jpg", photo);
        Write("c/other.jpg", photo.Reverse().ToArray());
        // Same size and same first 64 KB, different ends: only the full hash tells them apart.
        var archive = new byte[100_000];
        Write("d/archive-1.zip", archive);
        archive[^1] = 1;
        Write("d/archive-2.zip", archive);
        var large = Write("e/image.iso", new byte[300_000]);
        var temporary = Write("e/cache.tmp", new byte[5000]);

        var policy = new SystemProtectionPolicy();
        var risk = new RiskClassificationService(policy);
        var coordinator = new DeepScanCoordinator(
            new FileEnumerationService(policy), () => new DuplicateDetectionService(), new LargeFileAnalysisService(risk),
            () => new TempCacheAnalysisService(policy, risk), new AppResidueAnalysisService(), new RecycleBinAnalysisService(),
            new WindowsLeftoversAnalysisService(), risk, policy);

        var summary = await coordinator.RunAsync(new DeepScanOptions { RootPaths = [_dir], LargeFileThresholdBytes = 200_000 }, null, CancellationToken.None);

        Assert.False(summary.WasCancelled);
        var group = Assert.Single(summary.DuplicateGroups);
        Assert.Equal([kept, copy], group.FilePaths.Order());
        Assert.Equal(kept, group.KeptPath);
        var duplicate = summary.Items.Single(item => item.Category == ScanCategory.DuplicateFiles);
        Assert.Equal((copy, 8192L), (duplicate.Path, duplicate.SizeBytes));
        Assert.Equal(large, summary.Items.Single(item => item.Category == ScanCategory.LargeFiles).Path);
        var temp = summary.Items.Single(item => item.Path == temporary);
        Assert.Equal((ScanCategory.TemporaryFiles, false), (temp.Category, temp.UseRecycleBin));

        duplicate.IsSelectedByUser = temp.IsSelectedByUser = true;
        var protectedItem = new CleanupItem
        {
            Id = "p", Path = policy.GetSkippedDuringEnumeration().First(root => root.Length > 0), Category = ScanCategory.OldFilesToReview,
            DetectionReason = "", Risk = RiskLevel.Yellow, Recommendation = "", CountsAsRecoverable = false, IsSelectedByUser = true,
        };
        var result = await new CleanupExecutionService(policy).ExecuteAsync(
            CleanupPlan.FromScanResults(summary.Items.Append(protectedItem)), null, CancellationToken.None);

        var outcomes = result.ItemResults.ToDictionary(item => item.Path);
        Assert.Equal((true, 5000L, false), (outcomes[temporary].Succeeded, outcomes[temporary].BytesFreed, File.Exists(temporary)));
        // The copy goes to the Windows recycle bin; without the Windows shell it stays, with the reason.
        Assert.Equal(outcomes[copy].Succeeded, !File.Exists(copy));
        Assert.Equal(outcomes[copy].Succeeded, outcomes[copy].ErrorMessage is null);
        Assert.Equal("Chemin protégé : suppression refusée.", outcomes[protectedItem.Path].ErrorMessage);
        Assert.True(File.Exists(kept));
    }
}
