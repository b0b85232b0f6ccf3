/*
 * Sorts enabled startup items into Recommended, Review or Protected, and adds up their measured
 * startup cost. Assess applies ordered rules: services first, then missing executables, protection
 * markers or the Windows folder, all-users scope and elevation, and finally optional-application
 * markers weighed against impact level. Analyze sorts the results. GetDisableOptions removes
 * protected items, services, and items that StartupAdminPolicy reports as needing the service but
 * refuses, then flags which options go through the service. Marker matching is a case-insensitive
 * substring search over the name, publisher, executable path and command.
 */
namespace Sentinel.Core.Startup;

/// <summary>Coût matériel estimé du démarrage, agrégé depuis la télémétrie mesurée.</summary>
/// <param name="CpuMilliseconds">CPU cumulé et mesuré, en millisecondes.</param>
/// <param name="DiskBytes">Octets disque lus et écrits cumulés.</param>
/// <param name="MeasuredCount">Nombre d’éléments portant une mesure exploitable.</param>
/// <param name="TotalCount">Nombre total d’éléments évalués, mesurés ou non.</param>
public sealed record StartupCostEstimate(
    double CpuMilliseconds,
    long DiskBytes,
    int MeasuredCount,
    int TotalCount);

public sealed partial class StartupOptimizationService
{
    /// <summary>
    /// Every item counts toward TotalCount, but only items whose CPU value is finite and
    /// non-negative and whose disk value is non-negative are summed. For example, items (120 ms,
    /// 4096 B), (null, 100 B) and (NaN, 0 B) give 120 ms, 4096 B, measured 1, total 3.
    /// </summary>
    public static StartupCostEstimate EstimateCost(IEnumerable<StartupItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        double cpuMilliseconds = 0;
        long diskBytes = 0;
        int measuredCount = 0;
        int totalCount = 0;

        foreach (StartupItem item in items)
        {
            totalCount++;
            double? cpu = item.ImpactCpuMilliseconds;
            long? disk = item.ImpactDiskBytes;
            if (cpu is { } cpuValue && double.IsFinite(cpuValue) && cpuValue >= 0 && disk is { } diskValue && diskValue >= 0)
            {
                measuredCount++;
                cpuMilliseconds += cpuValue;
                diskBytes += diskValue;
            }
        }

        return new StartupCostEstimate(cpuMilliseconds, diskBytes, measuredCount, totalCount);
    }

    /// <summary>
    /// GetProtectionReason uses the first marker that matches, in this array order. Markers match
    /// anywhere in the search text, so a short marker also matches inside a longer word.
    /// </summary>
    private static readonly string[] ProtectedMarkers =
    [
        "EldeVo Sentinel", "SecurityHealth", "Windows Security", "Microsoft Defender",
        "Windows Defender", "Antimalware", "Malwarebytes", "Bitdefender", "Kaspersky",
        "ESET", "Avast", "Stream Deck", "iCUE", "Corsair", "Logitech", "Razer", "SteelSeries",
        "NVIDIA", "Realtek", "Synaptics", "Bluetooth", "MSI Afterburner", "MSIAfterburner", "RivaTuner", "EasyTune", "GIGABYTE",
        "VPN", "OneDrive", "Dropbox"
    ];

    /// <summary>
    /// A match only makes an item a candidate; impact level then decides whether it is Recommended.
    /// </summary>
    private static readonly string[] OptionalMarkers =
    [
        "Discord", "Spotify", "Steam", "Epic", "Battle.net", "Riot", "Ubisoft", "EA app", "Electronic Arts", "Medal",
        "qBittorrent", "Acrobat", "Adobe", "Launcher", "Updater", "Update", "Assistant", "Helper", "Synchronizer"
    ];

    /// <summary>
    /// Every entry here is also in OptionalMarkers, so a Medium-impact item is Recommended only
    /// when one of these words appears.
    /// </summary>
    private static readonly string[] MediumOptionalMarkers =
    [
        "Launcher", "Updater", "Update", "Assistant", "Helper", "Synchronizer", "Acrobat", "Adobe"
    ];

    /// <summary>
    /// Only items with IsEnabled exactly true are assessed; false or null are left out. Results are
    /// ordered Recommended, Review, Protected, then by ImpactLevel value descending, then by name
    /// ignoring case.
    /// </summary>
    public IReadOnlyList<StartupOptimizationAssessment> Analyze(IEnumerable<StartupItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        return items.Where(item => item.IsEnabled == true)
            .Select(Assess)
            .OrderBy(assessment => CategorySort(assessment.Category))
            .ThenByDescending(assessment => assessment.Item.ImpactLevel)
            .ThenBy(assessment => assessment.Item.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// ViaService is set from StartupAdminPolicy.NeedsService. Items that need the service are kept
    /// only when ServiceRefusal returns null for them.
    /// </summary>
    public IReadOnlyList<StartupDisableOption> GetDisableOptions(IEnumerable<StartupItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        return Analyze(items)
            .Where(assessment => assessment.Category != StartupOptimizationCategory.Protected)
            .Where(assessment => assessment.Item.Source != StartupItemSource.Service
                && (!StartupAdminPolicy.NeedsService(assessment.Item) || StartupAdminPolicy.ServiceRefusal(assessment.Item) is null))
            .Select(assessment => new StartupDisableOption(assessment, StartupAdminPolicy.NeedsService(assessment.Item)))
            .ToArray();
    }

    private static StartupOptimizationAssessment Assess(StartupItem item)
    {
        // Services are never offered for disabling: they end up either Protected or Review.
        if (item.Source == StartupItemSource.Service)
        {
            (string reason, string key)? serviceRule = GetProtectionReason(item);
            return serviceRule is { } serviceProtection
                ? Protected(item, serviceProtection.reason, serviceProtection.key)
                : Review(item, "Service Windows : affiché pour information, Sentinel n’en modifie aucun.",
                    StartupOptimizationReasons.Service);
        }

        (string reason, string key)? protectedByRule = GetProtectionReason(item);

        // Uses is false, so an unknown existence state (null) falls through to the normal rules.
        if (item.ExecutableExists is false)
        {
            // A missing current-user entry that is not a scheduled task is Protected, even ahead
            // of protection markers, and its message asks for a repair first.
            if (item.Source != StartupItemSource.ScheduledTask && item.Scope == StartupItemScope.CurrentUser)
            {
                return Protected(item, "Chemin exécutable manquant : utilise d’abord RÉPARER.",
                    StartupOptimizationReasons.MissingPath);
            }

            if (protectedByRule is { } missingProtection)
            {
                return Protected(item, missingProtection.reason, missingProtection.key);
            }

            return Review(item, "Programme introuvable : l’entrée ne sert plus à rien, tu peux la désactiver.",
                StartupOptimizationReasons.MissingTaskPath);
        }

        // Protection rules outrank scope, elevation and impact.
        if (protectedByRule is { } protection)
        {
            return Protected(item, protection.reason, protection.key);
        }

        // All-users entries stop here at Review, so they can never be Recommended even if they
        // match an optional marker.
        if (item.Scope != StartupItemScope.CurrentUser)
        {
            return Review(item, "Entrée de tous les utilisateurs : le Service Sentinel peut la désactiver après ta confirmation.",
                StartupOptimizationReasons.AllUsers);
        }

        if (item.RequiresAdministrator)
        {
            return Review(item, "Tâche exécutée avec les privilèges administrateur : le Service Sentinel peut la désactiver après ta confirmation.",
                StartupOptimizationReasons.TaskAdministrator);
        }

        // Example: a current-user item named "Game Launcher" with High impact becomes Recommended
        // (OptionalImpact). At Medium impact it is still Recommended (OptionalMedium), because
        // "Launcher" is also a medium marker.
        string combined = BuildSearchText(item);
        bool looksOptional = OptionalMarkers.Any(marker => combined.Contains(marker, StringComparison.OrdinalIgnoreCase));
        if (looksOptional && item.ImpactLevel is StartupImpactLevel.High or StartupImpactLevel.Critical)
        {
            return Recommended(item, "Application optionnelle reconnue avec impact " + ImpactLabel(item.ImpactLevel) + ".",
                StartupOptimizationReasons.OptionalImpact);
        }

        if (looksOptional && item.ImpactLevel == StartupImpactLevel.Medium
            && MediumOptionalMarkers.Any(marker => combined.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return Recommended(item, "Composant optionnel de type launcher/updater/helper avec impact MOYEN.",
                StartupOptimizationReasons.OptionalMedium);
        }

        // An optional item at Medium impact with no medium marker, or any unrecognized item, falls
        // through to these impact-only Review rules.
        if (item.ImpactLevel == StartupImpactLevel.Unknown)
        {
            return Review(item, "Impact NON MESURÉ : attendre la télémétrie Sentinel ou décider manuellement.",
                StartupOptimizationReasons.ImpactUnknown);
        }

        if (item.ImpactLevel is StartupImpactLevel.High or StartupImpactLevel.Critical)
        {
            return Review(item, "Impact " + ImpactLabel(item.ImpactLevel) + " mais rôle non reconnu avec assez de certitude.",
                StartupOptimizationReasons.ImpactUnrecognized);
        }

        if (item.ImpactLevel == StartupImpactLevel.Medium)
        {
            return Review(item, "Impact MOYEN : gain possible, mais rôle insuffisamment connu pour une désactivation automatique.",
                StartupOptimizationReasons.ImpactMedium);
        }

        // Reached for Low impact and for any level not handled above.
        return Review(item, "Impact FAIBLE : le gain attendu est limité, aucune désactivation automatique.",
            StartupOptimizationReasons.ImpactLow);
    }

    /// <summary>True when a protection rule (marker or Windows folder) covers the item.</summary>
    public static bool IsProtected(StartupItem item) => GetProtectionReason(item) is not null;

    /// <summary>
    /// Tries the markers in array order and maps the first hit to a reason and key. If no marker
    /// matches, an executable path under the Windows folder still protects the item. Otherwise the
    /// result is null.
    /// </summary>
    private static (string reason, string key)? GetProtectionReason(StartupItem item)
    {
        string combined = BuildSearchText(item);

        if (ProtectedMarkers.FirstOrDefault(protectedMarker => combined.Contains(protectedMarker, StringComparison.OrdinalIgnoreCase)) is { } protectedName)
        {
            return protectedName switch
            {
                "EldeVo Sentinel" => ("Composant EldeVo Sentinel protégé.", StartupOptimizationReasons.Sentinel),
                "Windows Security" or "Windows Defender" or "SecurityHealth" or
                "Microsoft Defender" or "Antimalware" or "Bitdefender" or "Malwarebytes" or
                "Kaspersky" or "ESET" or "Avast" => ("Composant de sécurité protégé par l’optimiseur.", StartupOptimizationReasons.Security),
                "MSIAfterburner" or "Stream Deck" or "SteelSeries" or "Synaptics"
                or "Bluetooth" or "RivaTuner" or "iCUE" or "Razer" or "Corsair" or "Realtek" or "Logitech" or "EasyTune" or "GIGABYTE" or "NVIDIA" or "MSI Afterburner" =>
                    ("Pilote ou outil matériel protégé par l’optimiseur.", StartupOptimizationReasons.Hardware),
                "VPN" => ("Composant VPN protégé par l’optimiseur.", StartupOptimizationReasons.Vpn),
                "Dropbox" or "OneDrive" => ("Synchronisation de fichiers protégée par l’optimiseur.", StartupOptimizationReasons.FileSync),
                _ => ("Élément protégé par l’optimiseur.", StartupOptimizationReasons.Protected)
            };
        }

        if (!string.IsNullOrWhiteSpace(item.ExecutablePath))
        {
            // The Windows folder is resolved on each call, not cached.
            string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (IsPathInside(item.ExecutablePath, windowsDirectory))
            {
                return ("Exécutable situé dans Windows : protégé par l’optimiseur.",
                    StartupOptimizationReasons.InsideWindows);
            }
        }

        return null;
    }

    private static StartupOptimizationAssessment Recommended(StartupItem item, string reason, string? reasonKey = null) =>
        new(item, StartupOptimizationCategory.Recommended, reason, reasonKey);

    private static StartupOptimizationAssessment Review(StartupItem item, string reason, string? reasonKey = null) =>
        new(item, StartupOptimizationCategory.Review, reason, reasonKey);

    private static StartupOptimizationAssessment Protected(StartupItem item, string reason, string? reasonKey = null) =>
        new(item, StartupOptimizationCategory.Protected, reason, reasonKey);

    /// <summary>
    /// Gives the sort rank used by Analyze; an unrecognized category sorts last.
    /// </summary>
    private static int CategorySort(StartupOptimizationCategory category) => category switch
    {
        StartupOptimizationCategory.Recommended => 0,
        StartupOptimizationCategory.Review => 1,
        StartupOptimizationCategory.Protected => 2,
        _ => 3
    };

    /// <summary>
    /// Uppercase French labels built into reason texts; Unknown and any other level read "NON
    /// MESURÉ".
    /// </summary>
    private static string ImpactLabel(StartupImpactLevel level) => level switch
    {
        StartupImpactLevel.Critical => "CRITIQUE",
        StartupImpactLevel.High => "FORT",
        StartupImpactLevel.Medium => "MOYEN",
        StartupImpactLevel.Low => "FAIBLE",
        _ => "NON MESURÉ"
    };

    /// <summary>
    /// A null publisher or path becomes empty. Because the fields are joined with spaces, a
    /// multi-word marker could match across two fields.
    /// </summary>
    private static string BuildSearchText(StartupItem item) =>
        string.Join(" ", item.Name, item.Publisher ?? string.Empty, item.ExecutablePath ?? string.Empty, item.Command);

    /// <summary>
    /// Both paths are made absolute and the folder gets a trailing separator. So with a folder of
    /// C:\Windows, C:\Windows\a.exe is inside but C:\WindowsApps\a.exe is not. A relative path is
    /// resolved against the current directory. A path that cannot be resolved counts as outside.
    /// </summary>
    private static bool IsPathInside(string path, string directory)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        try
        {
            string fullPath = Path.GetFullPath(path);
            string fullDirectory = Path.GetFullPath(directory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Option de désactivation proposée à l’interface. Porte aussi la source de la
/// décision : <c>ViaService</c> est vrai lorsqu’Administrateur prend le relais via
/// le Service Sentinel (élément de tous les utilisateurs, tâches élevées, ou tout
/// ce que <see cref="StartupAdminPolicy.NeedsService"/> désigne).
/// </summary>
public sealed record StartupDisableOption(StartupOptimizationAssessment Assessment, bool ViaService)
{
    public StartupItem Item => Assessment.Item;

    /// <summary>
    /// Only Recommended options start out selected; Review options must be chosen by hand.
    /// </summary>
    public bool PreSelected => Assessment.Category == StartupOptimizationCategory.Recommended;
}
