using System.Runtime.InteropServices;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

/// <remarks>
/// La Corbeille est un objet shell spécial : <c>DirectoryInfo.EnumerateFileSystemInfos</c> ne permet
/// pas de la mesurer de façon fiable. On utilise donc l'API Windows <c>SHQueryRecycleBin</c>, via
/// P/Invoke direct plutôt que via Windows Forms, afin de conserver une bibliothèque sans dépendance UI.
/// </remarks>
public sealed class RecycleBinAnalysisService : IRecycleBinAnalysisService
{
    /// <summary>
    /// Field order and widths must match the native SHQUERYRBINFO layout; reordering or resizing
    /// them corrupts the values written back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    public Task<CleanupItem?> AnalyzeAsync(string driveRootPath, CancellationToken cancellationToken)
    {
        // Runs on the thread pool because the shell query can block while it walks each bin
        // folder.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // cbSize must carry the managed struct size so the native call knows which layout it
            // is filling.
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };

            int hr;
            try
            {
                hr = SHQueryRecycleBin(driveRootPath, ref info);
            }
            catch (DllNotFoundException)
            {
                // Hors Windows : API indisponible.
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }

            // A nonzero HRESULT or an empty bin yields no item rather than a zero-byte entry.
            if (hr != 0 || info.i64NumItems <= 0)
            {
                return null;
            }

            return new CleanupItem
            {
                Id = $"recyclebin-{Guid.NewGuid():N}",
                Path = Path.Combine(driveRootPath, "$Recycle.Bin"),
                Category = ScanCategory.RecycleBin,
                SizeBytes = info.i64Size,
                LastModifiedUtc = DateTime.UtcNow,
                DetectionReason = $"{info.i64NumItems} élément(s) dans la Corbeille de {driveRootPath}",
                Risk = RiskLevel.Green,
                Recommendation = "Vider la Corbeille (les éléments ont déjà été supprimés par l'utilisateur)",
                CountsAsRecoverable = true,
                UseRecycleBin = false
            };
        }, cancellationToken);
    }
}
