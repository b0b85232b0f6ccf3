using System.Globalization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Installe un pilote Microsoft Update sans faire confiance à l'appelant: la
/// ligne du catalogue doit être plus récente qu'un pilote local, l'ID de
/// matériel doit appartenir au paquet annoncé puis extrait, le fichier doit
/// correspondre aux empreintes SHA-256 et SHA-1 renvoyées puis l'extraction est bornée.
/// Le staging est accessible uniquement au système et aux administrateurs, le
/// test de jeu est répété avant le téléchargement puis avant l'installation.
/// </summary>
public sealed class CatalogInstallApi : ICatalogInstallApi
{
    /// <summary>
    /// pnputil returns this code when another installed driver is a better fit. It counts as
    /// success, along with 0 and 3010.
    /// </summary>
    const int NoBetterDriverExitCode = 0x00000103; // un autre pilote l'emporte; pas une erreur de Sentinel.
    const int MaximumFiles = 2000;
    /// <summary>
    /// 2 * 1024 * 1024 * 1024 = 2,147,483,648 bytes. The 2L literal keeps the product in long, so
    /// it does not overflow int.
    /// </summary>
    const long MaximumExtractedBytes = 2L * 1024 * 1024 * 1024;
    static readonly TimeSpan ExpandTimeout = TimeSpan.FromMinutes(5);
    static readonly TimeSpan PnpUtilTimeout = TimeSpan.FromMinutes(10);

    readonly IMicrosoftCatalog _catalog;
    readonly IDriverSource _drivers;
    readonly IInstallerDownloader _downloader;
    readonly IProcessRunner _runner;
    readonly Func<bool> _gameRunning;
    readonly string _stagingRoot;
    readonly Func<DateTime> _utcNow;
    readonly Action<string> _protectDirectory;
    readonly IInfReader _inf;

    /// <param name="protectDirectory">Durcit un répertoire au moment de sa création: ACL du staging, puis de chaque sous-dossier qui donnera des droits.</param>
    /// <param name="infReader">Relit l'ID de matériel réellement couvert par un fichier .inf.</param>
    public CatalogInstallApi(IMicrosoftCatalog catalog, IDriverSource drivers, IInstallerDownloader downloader,
        IProcessRunner runner, Func<bool> gameRunning, string stagingRoot, Func<DateTime>? utcNow = null, Action<string>? protectDirectory = null,
        IInfReader? infReader = null)
    {
        _inf = infReader ?? new WindowsInfReader();
        _protectDirectory = protectDirectory ?? RestrictToAdministrators;
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _drivers = drivers ?? throw new ArgumentNullException(nameof(drivers));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _gameRunning = gameRunning ?? throw new ArgumentNullException(nameof(gameRunning));
        _stagingRoot = stagingRoot ?? throw new ArgumentNullException(nameof(stagingRoot));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public static string DefaultStagingDirectory() =>
        Path.Combine(DriverAdminService.DefaultStateDirectory(), "Staging");

    /// <summary>Durcit un répertoire: ACL explicite pour SYSTEM et les administrateurs, héritées par ses fichiers.</summary>
    public static void RestrictToAdministrators(string directory)
    {
        DirectorySecurity security = new();
        // This drops every inherited entry from the parent, so only the two rules added below
        // grant access.
        security.SetAccessRuleProtection(true, false);
        // Le libellé anglais de ces identités casserait la mise à jour sur les systèmes localisés.
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(directory).SetAccessControl(security);
    }

    public CatalogInstallOutcome Install(string updateId, string hardwareId, Action<string, int> progress, CancellationToken cancellationToken)
    {
        // This stays null until a staging folder exists. The finally block ignores null, so an
        // early return deletes nothing.
        string? staging = null;
        try
        {
            progress("Searching", 5);
            DriverInventorySnapshot inventory = DriverInventory.Build(_drivers.Read(), _utcNow());
            // Aucune installation sans ligne locale propre à Windows Update.
            DriverEntry[] locals = inventory.Entries.Where(entry => CatalogSelector.IsSearchable(entry) &&
                string.Equals(CatalogSelector.SearchHardwareId(entry), hardwareId, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Without a searchable local driver for this ID there is no installed version to
            // compare against, so nothing is installed.
            if (locals.Length == 0) return Failed("not-found", "device");

            IReadOnlyList<CatalogDriver> rows = _catalog.SearchAsync(hardwareId, cancellationToken).GetAwaiter().GetResult();
            // Seules les lignes du catalogue portant le jeton demandé sont retenues.
            CatalogDriver[] requested = rows.Where(row => string.Equals(row.UpdateId, updateId, StringComparison.OrdinalIgnoreCase)).ToArray();
            // If no catalog row carries the requested update ID, no local entry is evaluated and
            // the result is "package" not-found.
            DriverEntry[] candidates = requested.Length == 0 ? Array.Empty<DriverEntry>()
                : locals.Where(entry => CatalogSelector.Evaluate(entry, hardwareId, requested) is { Kind: CatalogMatchKind.Newer }).ToArray();
            if (candidates.Length == 0) return Failed("not-found", "package");

            // L'ID du package doit correspondre au matériel ciblé. La vérification
            // sera répétée sur les fichiers réellement extraits, avant pnputil.
            IReadOnlyList<string> packageIds = _catalog.GetHardwareIdsAsync(updateId, cancellationToken).GetAwaiter().GetResult();
            // This is checked against the IDs the catalog declares before anything is downloaded.
            CatalogApplicability packageApplicability = Applicability(candidates, packageIds);
            if (packageApplicability != CatalogApplicability.Applicable)
                return Failed(ApplicabilityCode(packageApplicability), "catalog");

            CatalogDownload? download = _catalog.GetDownloadAsync(updateId, cancellationToken).GetAwaiter().GetResult();
            // The URL must be official and at least one digest must be present. With neither
            // digest, DigestMatches would accept any file.
            if (download is null || !MicrosoftCatalogClient.IsOfficialDownloadUrl(download.Url) ||
                (download.Sha256Base64 is null && download.Sha1Base64 is null))
                return Failed("download-failed", "address-or-digest");

            // Décision prise avant le début du transfert et du décompactage.
            if (_gameRunning())
                return Failed("game-running");

            // The root is hardened on every run and before the per-job folder is created inside
            // it.
            Directory.CreateDirectory(_stagingRoot);
            _protectDirectory(_stagingRoot);
            // Each run gets its own GUID folder, so concurrent or leftover runs never share
            // package.cab or files.
            staging = Path.Combine(_stagingRoot, "catalog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            _protectDirectory(staging);
            string cab = Path.Combine(staging, "package.cab");
            string files = Path.Combine(staging, "files");

            progress("Downloading", 15);
            // Download percent 0–100 is mapped onto 15–50 of overall progress. For example, 50%
            // gives 15 + 50*35/100 = 32.
            DownloadOutcome downloaded = _downloader
                .DownloadAsync(new Uri(download.Url), cab, new InlineProgress<int>(percent => progress("Downloading", 15 + percent * 35 / 100)), cancellationToken)
                .GetAwaiter()
                .GetResult();
            if (!downloaded.Success) return Failed("download-failed", downloaded.Error);
            // The digest is verified before expand.exe ever opens the cab.
            if (!DigestMatches(cab, download)) return Failed("hash-mismatch");
            cancellationToken.ThrowIfCancellationRequested();

            progress("Installing", 55);
            Directory.CreateDirectory(files);
            ProcessOutcome expanded = _runner.Run(Path.Combine(Environment.SystemDirectory, "expand.exe"),
                $"\"{cab}\" -F:* \"{files}\"", ExpandTimeout);
            // A timeout is reported as "timeout". Otherwise the exit code is formatted with the
            // invariant culture.
            if (expanded.TimedOut || expanded.ExitCode != 0)
                return Failed("extract-failed", expanded.TimedOut ? "timeout" : expanded.ExitCode.ToString(CultureInfo.InvariantCulture));
            string? unsafeReason = CheckExtracted(files);
            // Only "no-driver-files" keeps its own code. Link and size violations both surface as
            // extract-failed.
            if (unsafeReason is not null) return Failed(unsafeReason == "no-driver-files" ? "no-driver-files" : "extract-failed", unsafeReason);

            // Les .inf extraits doivent eux aussi couvrir le matériel ciblé
            // avant tout passage par pnputil.
            CatalogApplicability extractedApplicability = Applicability(candidates, ReadExtractedHardwareIds(files));
            // This second check runs on the INF files actually extracted, not on the catalog's
            // claim.
            if (extractedApplicability != CatalogApplicability.Applicable)
                return Failed(ApplicabilityCode(extractedApplicability), "inf");

            // The game check is repeated here because download and extraction can take minutes
            // after the first check.
            if (_gameRunning())
                return Failed("game-running");
            cancellationToken.ThrowIfCancellationRequested();
            progress("Installing", 70);
            ProcessOutcome installed = _runner.Run(Path.Combine(Environment.SystemDirectory, "pnputil.exe"),
                $"/add-driver \"{Path.Combine(files, "*.inf")}\" /subdirs /install", PnpUtilTimeout);
            if (installed.TimedOut) return Failed("timed-out");
            // 3010 means success with a reboot pending, reported through the second outcome flag.
            if (installed.ExitCode is not (0 or 3010 or NoBetterDriverExitCode))
                return Failed("failed", $"{installed.ExitCode}: {Truncate(installed.Output, 300)}");
            progress("Installing", 95);
            return new CatalogInstallOutcome(true, installed.ExitCode == 3010);
        }
        finally
        {
            // Staging is removed on every exit path, including exceptions and cancellation.
            DeleteDirectory(staging);
        }
    }

    /// <summary>Meilleur verdict d'applicabilité parmi les lignes locales candidates.</summary>
    CatalogApplicability Applicability(IEnumerable<DriverEntry> entries, IEnumerable<string> packageIds)
    {
        // Applicable returns at once, and NotBetterMatch outranks NotApplicable. An empty entry
        // list yields NotApplicable.
        CatalogApplicability best = CatalogApplicability.NotApplicable;
        string[] ids = packageIds.ToArray();
        foreach (DriverEntry entry in entries)
        {
            CatalogApplicability one = HardwareIdMatch.Assess(entry, ids, _inf.ReadInf(entry.InfName));
            if (one == CatalogApplicability.Applicable) return one;
            if (one == CatalogApplicability.NotBetterMatch) best = one;
        }
        return best;
    }

    static string ApplicabilityCode(CatalogApplicability applicability) => applicability switch
    {
        CatalogApplicability.NotBetterMatch => "not-better-match",
        _ => "not-applicable",
    };

    /// <summary>Lit l'ID de matériel de chaque .inf du paquet extrait, en ignorant les fichiers trop volumineux.</summary>
    static IReadOnlyList<string> ReadExtractedHardwareIds(string directory)
    {
        List<string> ids = new();
        var files = Directory.EnumerateFiles(directory, "*.inf", SearchOption.AllDirectories);
        foreach (string path in files)
        {
            // INF files over 16 MiB (16,777,216 bytes) are skipped and contribute no IDs.
            if (new FileInfo(path).Length > 16L * 1024 * 1024) continue;
            ids.AddRange(HardwareIdMatch.FromInf(File.ReadAllText(path)));
        }
        return ids;
    }

    static CatalogInstallOutcome Failed(string code, string? detail = null) => new(false, false, code, detail);

    static bool DigestMatches(string path, CatalogDownload download)
    {
        using FileStream stream = File.OpenRead(path);
        // SHA-256 is always computed, even when only SHA-1 is expected.
        byte[] sha256 = SHA256.HashData(stream);
        if (download.Sha256Base64 is not null && !TryEqual(download.Sha256Base64, sha256)) return false;
        if (download.Sha1Base64 is not null)
        {
            // Hashing read the stream to the end, so it is rewound before SHA-1.
            stream.Position = 0;
            if (!TryEqual(download.Sha1Base64, SHA1.HashData(stream))) return false;
        }
        return true;
    }

    static bool TryEqual(string expectedBase64, byte[] actual)
    {
        try
        {
            // FixedTimeEquals returns false when lengths differ. Malformed base64 falls through to
            // false below.
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(expectedBase64), actual);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Bornes d'archive et liens: aucun fichier ne doit sortir du dossier d'extraction.</summary>
    public static string? CheckExtracted(string directory)
    {
        // The trailing separator stops a sibling such as "files2" from passing the prefix test for
        // "files".
        string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int files = 0;
        long bytes = 0;
        bool anyInf = false;
        foreach (string path in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories))
        {
            string full = Path.GetFullPath(path);
            // Reparse points are rejected for directories as well as files, before anything is
            // counted.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint))
                return "outside-or-link";
            // Directories pass the checks above but do not count toward the limits.
            if (!File.Exists(full)) continue;
            files++;
            bytes += new FileInfo(full).Length;
            anyInf |= full.EndsWith(".inf", StringComparison.OrdinalIgnoreCase);
            // Limits are checked after each file, so the 2001st file or the first byte past 2 GiB
            // stops the scan.
            if (files > MaximumFiles || bytes > MaximumExtractedBytes) return "too-large";
        }
        return anyInf ? null : "no-driver-files";
    }

    static string Truncate(string text, int length) => text.Length > length ? text[..length] : text;

    static void DeleteDirectory(string? directory)
    {
        if (directory is null) return;
        // Delete failures are swallowed, so a leftover folder can remain under the admin-only
        // root.
        try { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
