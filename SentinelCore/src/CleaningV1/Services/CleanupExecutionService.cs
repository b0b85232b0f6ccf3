using System.Runtime.InteropServices;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

/// <summary>
/// Carries out a reviewed plan item by item: a recycle-bin item empties that drive's bin, an item
/// marked for the bin is sent there (Shell, undoable), any other is deleted for good. Every path
/// is checked against the protection policy again first; one failure never stops the rest.
/// </summary>
public sealed class CleanupExecutionService : ICleanupExecutionService
{
    private const uint FoDelete = 3;
    private const ushort FofSilent = 0x0004, FofNoConfirmation = 0x0010, FofAllowUndo = 0x0040, FofNoErrorUi = 0x0400;
    private const uint SherbNoConfirmation = 0x1, SherbNoProgressUi = 0x2, SherbNoSound = 0x4;

    private readonly ISystemProtectionPolicy _protectionPolicy;

    public CleanupExecutionService(ISystemProtectionPolicy protectionPolicy)
    {
        _protectionPolicy = protectionPolicy ?? throw new ArgumentNullException(nameof(protectionPolicy));
    }

    public Task<CleanupExecutionResult> ExecuteAsync(
        CleanupPlan plan,
        IProgress<DeepScanProgress>? progress,
        CancellationToken cancellationToken) => Task.Run(() =>
    {
        ArgumentNullException.ThrowIfNull(plan);
        var results = new List<CleanupItemResult>();
        foreach (var item in plan.SelectedItems)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new DeepScanProgress
            {
                CurrentPhase = "Nettoyage",
                CurrentPath = item.Path,
                PercentComplete = 100.0 * results.Count / plan.SelectedItems.Count,
            });

            string? error = null;
            var recycled = false;
            try
            {
                if (_protectionPolicy.IsHardProtected(item.Path))
                {
                    error = "Chemin protégé : suppression refusée.";
                }
                else if (item.Category == ScanCategory.RecycleBin)
                {
                    var hr = SHEmptyRecycleBin(IntPtr.Zero, Path.GetPathRoot(item.Path), SherbNoConfirmation | SherbNoProgressUi | SherbNoSound);
                    error = hr == 0 ? null : $"Windows n'a pas pu vider la corbeille (HRESULT=0x{hr:X8}).";
                }
                else if (item.UseRecycleBin)
                {
                    error = SendToRecycleBin(item.Path);
                    recycled = error is null;
                }
                else if (Directory.Exists(item.Path))
                {
                    Directory.Delete(item.Path, recursive: true);
                }
                else
                {
                    File.Delete(item.Path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException)
            {
                error = exception.Message;
            }

            results.Add(new CleanupItemResult
            {
                Path = item.Path,
                Succeeded = error is null,
                ErrorMessage = error,
                BytesFreed = error is null ? item.SizeBytes : 0,
                SentToRecycleBin = recycled,
            });
        }

        return new CleanupExecutionResult { ItemResults = results, ExecutedAtUtc = DateTime.UtcNow };
    }, cancellationToken);

    private static string? SendToRecycleBin(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return "Élément introuvable.";
        }

        var operation = new ShFileOperation
        {
            Function = FoDelete,
            // The Shell reads a list of paths ended by an empty one.
            From = Path.GetFullPath(path) + "\0\0",
            Flags = FofAllowUndo | FofNoConfirmation | FofSilent | FofNoErrorUi,
        };
        var result = SHFileOperationW(ref operation);
        return result == 0 && !operation.AnyOperationsAborted ? null : $"Windows n'a pas pu mettre l'élément à la corbeille (code {result}).";
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOperation
    {
        public IntPtr Window;
        public uint Function;
        public string From;
        public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool AnyOperationsAborted;
        public IntPtr NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref ShFileOperation operation);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr window, string? rootPath, uint flags);
}
