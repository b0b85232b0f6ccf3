/*
 * Assigns a risk level to a cleanup candidate from its scan category and path. It returns null
 * when the protection policy hard-protects the path, and a caller such as LargeFileAnalysisService
 * then drops the item. Most categories map to a fixed level. Log files depend on their name, and
 * duplicates depend on a prefix test against the temp and dependency-cache roots built in the
 * constructor.
 */
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

public sealed class RiskClassificationService : IRiskClassificationService
{
    private readonly ISystemProtectionPolicy _protectionPolicy;

    /// <summary>
    /// Racines dont le contenu est intégralement régénérable (téléchargement local de dépendances).
    /// Seuls les doublons trouvés à l'intérieur de ces racines sont classés Vert.
    /// </summary>
    private readonly List<string> _regenerableCacheRoots;

    public RiskClassificationService(ISystemProtectionPolicy protectionPolicy)
    {
        _protectionPolicy = protectionPolicy;

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        // The temp path has its trailing separator trimmed to match the other entries, and every
        // root is normalized again at comparison time.
        _regenerableCacheRoots = new List<string>
        {
            Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar),
            Path.Combine(localAppData, "Temp"),
            Path.Combine(windowsDir, "Temp"),
            Path.Combine(userProfile, ".nuget", "packages"),
            Path.Combine(userProfile, ".gradle", "caches"),
            Path.Combine(userProfile, ".m2", "repository"),
            Path.Combine(userProfile, ".cache", "pip"),
            Path.Combine(localAppData, "pip", "Cache"),
            Path.Combine(localAppData, "npm-cache"),
            Path.Combine(appData, "npm-cache"),
            Path.Combine(localAppData, "Yarn", "Cache")
        };
    }

    public RiskLevel? Classify(ScanCategory category, string fullPath, string detectionReason)
    {
        // Hard protection overrides the category, so even a normally Green category yields null
        // for a protected path.
        if (_protectionPolicy.IsHardProtected(fullPath))
        {
            return null;
        }

        var isSensitive = _protectionPolicy.IsSensitiveUserArea(fullPath);

        // Logs and duplicates are the only path-dependent cases. A duplicate under the user's
        // .nuget\packages folder and outside any sensitive area is Green, and any other duplicate
        // is Yellow. Unlisted categories fall back to Yellow.
        var risk = category switch
        {
            // Catégories Vert par nature.
            ScanCategory.TemporaryFiles => RiskLevel.Green,
            ScanCategory.SafeCaches => RiskLevel.Green,
            ScanCategory.NonCriticalLogs => IsRegistryHiveLog(fullPath) ? RiskLevel.Orange : RiskLevel.Yellow,
            ScanCategory.LargeFiles => RiskLevel.Yellow,

            // Zones utilisateur sensibles : jamais de suppression silencieuse, signalement seul.
            ScanCategory.OldFilesToReview => RiskLevel.Yellow,
            ScanCategory.OldDownloadsToReview => RiskLevel.Yellow,
            ScanCategory.OldFoldersToReview => RiskLevel.Yellow,

            ScanCategory.AppResidue => RiskLevel.Yellow,

            // Doublons : Vert uniquement si le fichier est hors zone sensible et dans un cache régénérable.
            ScanCategory.DuplicateFiles => !isSensitive && IsUnderRegenerableCache(fullPath)
                ? RiskLevel.Green
                : RiskLevel.Yellow,

            ScanCategory.RecycleBin => RiskLevel.Green,
            ScanCategory.WindowsLeftovers => RiskLevel.Yellow,

            _ => RiskLevel.Yellow
        };

        // The detection reason is discarded, so the level depends only on category and path.
        _ = detectionReason;
        return risk;
    }

    /// <summary>
    /// Matches any file name containing ".dat.log", ignoring case, so "user.DAT.LOG1" is Orange
    /// rather than Yellow. Only the file name is tested, not its directory.
    /// </summary>
    public static bool IsRegistryHiveLog(string fullPath)
    {
        var fileName = Path.GetFileName(fullPath);
        return fileName.Contains(".dat.log", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A path is inside a root when it equals the root or starts with the root plus a separator,
    /// ignoring case, so a root ending in "Temp" does not match a sibling "TempData". Blank roots
    /// are skipped.
    /// </summary>
    private bool IsUnderRegenerableCache(string fullPath)
    {
        var normalized = NormalizeForComparison(fullPath);
        foreach (var root in _regenerableCacheRoots)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            var normalizedRoot = NormalizeForComparison(root);
            if (normalizedRoot.Length == 0)
            {
                continue;
            }

            var withSeparator = normalizedRoot.EndsWith(Path.DirectorySeparatorChar)
                ? normalizedRoot
                : normalizedRoot + Path.DirectorySeparatorChar;

            if (normalized.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith(withSeparator, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Blank input gives an empty string, which matches no root. Otherwise the path is made
    /// absolute with its trailing separators removed, and if that fails the raw path is only
    /// trimmed.
    /// </summary>
    private static string NormalizeForComparison(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch
        {
            return path.TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
