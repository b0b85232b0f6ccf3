using System.Text.RegularExpressions;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Orchestre la détection de mises à jour en agrégeant plusieurs sources.
///
/// Les sources sont interrogées en parallèle. Une source qui échoue, expire ou
/// ne s'applique pas est enregistrée dans le rapport et l'analyse se poursuit :
/// l'échec d'une source ne masque pas les résultats des autres.
/// </summary>
public sealed class UpdateScanner
{
    // Une ligne catalogue importante peut correspondre à des dizaines d'appareils
    // portant le même code matériel vendeur : l'interroger par appareil plutôt que
    // par ligne reviendrait à recontacter le même serveur des centaines de fois.
    private const int MaximumCatalogSearches = 40;
    private const int CatalogConcurrency = 3;
    /// <summary>
    /// Caps the newer catalog rows whose hardware IDs are fetched for each device.
    /// </summary>
    private const int MaximumRowsChecked = 6;

    /// <summary>
    /// Takes a dotted version in parentheses at the end of a title, for example "Display
    /// (31.0.15.5222)" gives "31.0.15.5222". At least two numeric parts are required.
    /// </summary>
    private static readonly Regex VersionInTitle = new(@"\((?<v>\d+(?:\.\d+)+)\)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly IDriverUpdateSource _windowsUpdate;
    private readonly IVendorDriverSource _nvidia;
    private readonly AmdChipsetSource _amd;
    private readonly IBoardReader _board;
    private readonly IMicrosoftCatalog _catalog;
    private readonly WingetUpdateSource _winget;
    private readonly Func<DateTime> _utcNow;
    private readonly IInfReader _inf;

    public UpdateScanner(
        IDriverUpdateSource windowsUpdate,
        IVendorDriverSource nvidia,
        AmdChipsetSource amd,
        IBoardReader board,
        IMicrosoftCatalog catalog,
        WingetUpdateSource winget,
        Func<DateTime>? utcNow = null,
        IInfReader? inf = null)
    {
        // With no reader supplied, installed INF files are read from this machine.
        _inf = inf ?? new WindowsInfReader();
        _windowsUpdate = windowsUpdate ?? throw new ArgumentNullException(nameof(windowsUpdate));
        _nvidia = nvidia ?? throw new ArgumentNullException(nameof(nvidia));
        _amd = amd ?? throw new ArgumentNullException(nameof(amd));
        _board = board ?? throw new ArgumentNullException(nameof(board));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _winget = winget ?? throw new ArgumentNullException(nameof(winget));
        // The clock can be injected so the scan timestamp can be fixed.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public async Task<UpdateScan> ScanAsync(
        DriverInventorySnapshot snapshot,
        IReadOnlySet<string> excluded,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(excluded);

        // Les exclusions s'appliquent à la source : un matériel écarté n'est pas
        // interrogé, ce qui évite d'afficher "à jour" un matériel que l'utilisateur
        // n'a pas choisi de surveiller.
        var entries = snapshot.Entries.Where(entry => !excluded.Contains(DriverExclusionStore.KeyOf(entry))).ToArray();

        // Les sources sont interrogées en parallèle ET isolées : chacune renvoie son
        // propre résultat, aucun état partagé entre elles.
        var outcomes = await Task.WhenAll(
            Isolated(CandidateSource.WindowsUpdate, () => Task.Run(() => ScanWindowsUpdate(entries, cancellationToken), CancellationToken.None)),
            Isolated(CandidateSource.Nvidia, () => ScanNvidiaAsync(entries, cancellationToken)),
            Isolated(CandidateSource.Amd, () => ScanAmdAsync(entries, cancellationToken)),
            Isolated(CandidateSource.MicrosoftCatalog, () => ScanCatalogAsync(entries, cancellationToken)),
            Isolated(CandidateSource.Winget, () => ScanWingetAsync(entries, cancellationToken))).ConfigureAwait(false);

        var candidates = new List<UpdateCandidate>();
        var upToDate = new HashSet<string>(StringComparer.Ordinal);
        // Only devices that a source actually checked end up here; a device that no source checked
        // is neither offered nor current.
        var searched = new HashSet<string>(StringComparer.Ordinal);
        foreach (var outcome in outcomes)
        {
            candidates.AddRange(outcome.Candidates);
            upToDate.UnionWith(outcome.UpToDate);
            if (outcome.Searched is not null)
            {
                searched.UnionWith(outcome.Searched);
            }
        }

        // Un appareil couvert par un candidat ne peut pas être déclaré à jour par une
        // autre source consultée dans le même passage.
        foreach (var candidate in candidates)
        {
            // Subtraction happens after every source has been merged, so the order in which
            // sources finish cannot let an up-to-date claim win over an offer.
            upToDate.ExceptWith(candidate.CoveredEntryKeys);
        }

        return new UpdateScan(_utcNow(), candidates, upToDate, outcomes.Select(outcome => outcome.Report).ToArray())
        {
            SearchedEntryKeys = searched
        };
    }

    /// <param name="SearchedEntryKeys">
    /// Appareils que cette source a effectivement consultés. Sans cela, un appareil
    /// simplement ignoré serait déclaré à jour : seul ce qui a été vérifié est
    /// déclaré à jour.
    /// </param>
    private sealed record SourceOutcome(
        SourceReport Report,
        List<UpdateCandidate> Candidates,
        HashSet<string> UpToDate,
        HashSet<string>? Searched = null);

    /// <summary>
    /// Exécute une source en l'isolant : ses exceptions deviennent un résultat de
    /// source, jamais une panne de l'analyse.
    /// </summary>
    private static async Task<SourceOutcome> Isolated(CandidateSource source, Func<Task<SourceOutcome>> scan)
    {
        try
        {
            return await scan().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as its own status with zero counts, separate from failures.
            return new SourceOutcome(new SourceReport(source, SourceStatus.Cancelled, null, 0, 0), new List<UpdateCandidate>(), new HashSet<string>());
        }
        catch (Exception exception)
        {
            // The innermost exception's message is kept so wrapped errors show their cause.
            return new SourceOutcome(new SourceReport(source, SourceStatus.Failed, exception.GetBaseException().Message, 0, 0), new List<UpdateCandidate>(), new HashSet<string>());
        }
    }

    private static SourceOutcome Done(CandidateSource source, List<UpdateCandidate> candidates, HashSet<string> upToDate, HashSet<string>? searched = null)
    {
        return new SourceOutcome(new SourceReport(source, SourceStatus.Succeeded, null, candidates.Count, upToDate.Count), candidates, upToDate, searched);
    }

    private static SourceOutcome NotApplicable(CandidateSource source)
    {
        return new SourceOutcome(new SourceReport(source, SourceStatus.NotApplicable, null, 0, 0), new List<UpdateCandidate>(), new HashSet<string>());
    }

    private static string[] KeysOf(IEnumerable<DriverEntry> entries)
    {
        return entries.Select(DriverExclusionStore.KeyOf).Distinct().ToArray();
    }

    /// <summary>Windows Update : une offre par mise à jour de pilote proposée.</summary>
    private SourceOutcome ScanWindowsUpdate(DriverEntry[] entries, CancellationToken cancellationToken)
    {
        var search = _windowsUpdate.Search(cancellationToken);
        if (search.Status != DriverUpdateSearchStatus.Succeeded)
        {
            var status = search.Status switch
            {
                DriverUpdateSearchStatus.Cancelled => SourceStatus.Cancelled,
                DriverUpdateSearchStatus.Unavailable => SourceStatus.NotApplicable,
                _ => SourceStatus.Failed
            };
            return new SourceOutcome(new SourceReport(CandidateSource.WindowsUpdate, status, search.Error, 0, 0), new List<UpdateCandidate>(), new HashSet<string>());
        }

        var candidates = new List<UpdateCandidate>();
        // Offers with no update ID are skipped because both the candidate ID and the package ID
        // are built from it.
        foreach (var offer in search.Offers.Where(offer => !string.IsNullOrWhiteSpace(offer.UpdateId)))
        {
            var matched = entries.Where(entry => DriverUpdateMatcher.Matches(entry, offer)).ToArray();
            var versionMatch = VersionInTitle.Match(offer.Title);
            candidates.Add(new UpdateCandidate(
                Id: "wu:" + offer.UpdateId,
                Source: CandidateSource.WindowsUpdate,
                Title: offer.Title,
                Vendor: offer.Manufacturer ?? offer.Provider ?? string.Empty,
                InstalledVersion: matched.FirstOrDefault()?.Version,
                AvailableVersion: versionMatch.Success ? versionMatch.Groups["v"].Value : offer.VersionDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "?",
                ReleaseDate: offer.VersionDate,
                SizeBytes: offer.SizeBytes,
                DownloadUrl: null,
                DetailsUrl: null,
                PackageId: offer.UpdateId,
                RebootLikely: offer.RebootRequired,
                CoveredEntryKeys: KeysOf(matched))
            { WindowsUpdateOffer = offer });
        }

        // Windows Update never declares a device up to date; it only lists offers.
        return Done(CandidateSource.WindowsUpdate, candidates, new HashSet<string>());
    }

    /// <summary>NVIDIA : une carte choisie, un produit, une série.</summary>
    private async Task<SourceOutcome> ScanNvidiaAsync(DriverEntry[] entries, CancellationToken cancellationToken)
    {
        // La source reconnaît elle-même le contrôleur d'affichage qu'elle prend en
        // charge dans l'inventaire.
        var gpu = entries.FirstOrDefault(_nvidia.Handles);
        if (gpu is null)
        {
            return NotApplicable(CandidateSource.Nvidia);
        }

        var lookup = await _nvidia.LookupAsync(gpu, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (lookup.Status is VendorLookupStatus.NotFound or VendorLookupStatus.Unavailable or VendorLookupStatus.Cancelled)
        {
            // A product with no offered version is reported as a failure with a fixed message, not
            // as not applicable.
            return new SourceOutcome(new SourceReport(CandidateSource.Nvidia, lookup.Status == VendorLookupStatus.Cancelled ? SourceStatus.Cancelled : SourceStatus.Failed, lookup.Status == VendorLookupStatus.NotFound ? "aucune version proposée pour ce produit" : lookup.Error, 0, 0), new List<UpdateCandidate>(), new HashSet<string>());
        }

        var result = DriverUpdateEvaluator.Evaluate(gpu, [], lookup);
        // The vendor match is exact and case-sensitive. Every entry reported as "NVIDIA" is
        // covered, not only the card that was looked up.
        var nvidiaKeys = KeysOf(entries.Where(entry => entry.Vendor == "NVIDIA"));
        var candidates = new List<UpdateCandidate>();
        var upToDate = new HashSet<string>(StringComparer.Ordinal);

        // Seule l'offre officielle du fabricant pour la carte est proposée ; sans
        // offre, les appareils NVIDIA ne sont déclarés à jour que si l'évaluateur
        // l'affirme.
        if (result.VendorOffer is { } offer)
        {
            candidates.Add(new UpdateCandidate(
                Id: $"nvidia:{offer.Version}",
                Source: CandidateSource.Nvidia,
                Title: $"{offer.Title} {offer.Version}",
                Vendor: "NVIDIA",
                InstalledVersion: result.InstalledOfficialVersion,
                AvailableVersion: offer.Version,
                ReleaseDate: offer.ReleaseDate,
                SizeBytes: offer.SizeBytes,
                DownloadUrl: offer.DownloadUrl,
                DetailsUrl: offer.DetailsUrl,
                PackageId: offer.Version,
                RebootLikely: false,
                CoveredEntryKeys: nvidiaKeys)
            { VendorOffer = offer });
        }
        else if (result.State == DriverUpdateState.UpToDate)
        {
            upToDate.UnionWith(nvidiaKeys);
        }

        // All NVIDIA keys count as searched whether or not an offer or an up-to-date verdict came
        // back.
        return Done(CandidateSource.Nvidia, candidates, upToDate, new HashSet<string>(nvidiaKeys, StringComparer.Ordinal));
    }

    /// <summary>
    /// AMD : le logiciel de chipset est recherché à partir du produit de la carte
    /// mère lu sur la machine.
    /// </summary>
    private async Task<SourceOutcome> ScanAmdAsync(DriverEntry[] entries, CancellationToken cancellationToken)
    {
        // The board read is synchronous and moved off the calling thread. It cannot be cancelled,
        // but the lookup that follows can.
        var product = await Task.Run(_board.ReadProduct, CancellationToken.None).ConfigureAwait(false);
        var lookup = await _amd.LookupAsync(product, cancellationToken).ConfigureAwait(false);
        if (lookup.Status == SourceStatus.NotApplicable)
        {
            return NotApplicable(CandidateSource.Amd);
        }
        // A success without an offer is reported with the lookup's own status and no devices.
        if (lookup.Status != SourceStatus.Succeeded || lookup.Offer is null)
        {
            return new SourceOutcome(new SourceReport(CandidateSource.Amd, lookup.Status, lookup.Error, 0, 0), new List<UpdateCandidate>(), new HashSet<string>());
        }

        var amdKeys = KeysOf(entries.Where(entry => entry.Vendor == "AMD" && entry.Category == DriverCategory.Chipset));
        var offer = lookup.Offer;
        var candidates = new List<UpdateCandidate>();
        var upToDate = new HashSet<string>(StringComparer.Ordinal);
        // An unknown installed version always yields an offer. If the installed version is newer
        // than the offer, the devices are neither offered nor declared up to date.
        if (lookup.InstalledVersion is null || DottedVersion.IsNewer(lookup.InstalledVersion, offer.Version))
        {
            candidates.Add(new UpdateCandidate(
                Id: $"amd:chipset:{offer.Version}",
                Source: CandidateSource.Amd,
                Title: "AMD Chipset Software",
                Vendor: "AMD",
                InstalledVersion: lookup.InstalledVersion,
                AvailableVersion: offer.Version,
                ReleaseDate: offer.ReleaseDate,
                SizeBytes: offer.SizeBytes,
                DownloadUrl: offer.DownloadUrl,
                DetailsUrl: offer.PageUrl,
                PackageId: offer.Version,
                RebootLikely: true,
                CoveredEntryKeys: amdKeys));
        }
        else if (DottedVersion.IsCurrent(lookup.InstalledVersion, offer.Version))
        {
            upToDate.UnionWith(amdKeys);
        }
        return Done(CandidateSource.Amd, candidates, upToDate, new HashSet<string>(amdKeys, StringComparer.Ordinal));
    }

    private async Task<SourceOutcome> ScanCatalogAsync(DriverEntry[] entries, CancellationToken cancellationToken)
    {
        var searchable = entries.Where(CatalogSelector.IsSearchable).ToArray();
        if (searchable.Length == 0)
        {
            return NotApplicable(CandidateSource.MicrosoftCatalog);
        }

        // GroupBy préserve l'ordre de première apparition.
        var groups = searchable.GroupBy(
                entry => CatalogSelector.SearchHardwareId(entry),
                StringComparer.OrdinalIgnoreCase)
            .Take(MaximumCatalogSearches)
            .ToArray();
        // This counts only devices in the groups kept by the cap. Devices in groups past the 40th
        // are never searched and never counted as failures.
        var examined = groups.Sum(group => group.Count());
        // At most three catalog searches run at once.
        using var gate = new SemaphoreSlim(CatalogConcurrency);

        // Isolement par appareil : on compte combien d'appareils le catalogue n'a pas
        // pu interroger. Si tout a échoué, rien n'a été examiné et la source est
        // déclarée en échec.
        int failures = 0;
        string? firstError = null;
        void Failed(Exception exception, int deviceCount)
        {
            Interlocked.Add(ref failures, deviceCount);
            // Only the first failure message is kept for the report; later ones are dropped.
            firstError ??= exception.GetBaseException().Message;
        }

        // Un seul appel par mise à jour du catalogue pour tout le passage.
        var details = new System.Collections.Concurrent.ConcurrentDictionary<string, Task<IReadOnlyList<string>>>(StringComparer.Ordinal);
        var searched = new System.Collections.Concurrent.ConcurrentBag<string>();
        var found = new System.Collections.Concurrent.ConcurrentBag<CatalogMatch>();

        var searches = groups.Select(async group =>
        {
            // The wait sits outside the try, so the finally only releases a slot that was actually
            // acquired. Cancelling while waiting leaves the count unchanged.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                IReadOnlyList<CatalogDriver> rows;
                try
                {
                    rows = await _catalog.SearchAsync(group.Key, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // L'annulation se propage : elle n'est pas un échec d'appareil.
                    throw;
                }
                catch (Exception exception)
                {
                    // A failed search fails every device in the group, because they all share this
                    // one row list.
                    Failed(exception, group.Count());
                    return;
                }

                foreach (var entry in group)
                {
                    try
                    {
                        var match = await FromRowsAsync(entry, rows).ConfigureAwait(false);
                        // The key is recorded only after evaluation succeeds. A failed device
                        // therefore never counts as checked.
                        searched.Add(DriverExclusionStore.KeyOf(entry));
                        if (match is not null)
                        {
                            found.Add(match);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        Failed(exception, 1);
                    }
                }
            }
            finally
            {
                gate.Release();
            }

            async Task<CatalogMatch?> FromRowsAsync(DriverEntry entry, IReadOnlyList<CatalogDriver> rows)
            {
                var hardwareId = CatalogSelector.SearchHardwareId(entry);
                var evaluated = CatalogSelector.Evaluate(entry, hardwareId, rows);
                // Null and up-to-date verdicts are returned as they are. Only a newer verdict is
                // confirmed against the update's own hardware IDs before it becomes an offer.
                if (evaluated is null || evaluated.Kind != CatalogMatchKind.Newer)
                {
                    return evaluated;
                }

                var installedInf = _inf.ReadInf(entry.InfName);
                foreach (var driver in CatalogSelector.NewerRows(entry, rows).Take(MaximumRowsChecked))
                {
                    // The dictionary stores the task, so devices sharing an update ID await one
                    // detail request across the whole pass. A faulted task stays stored and fails
                    // every later device that checks the same update.
                    var hardwareIds = await details.GetOrAdd(
                        driver.UpdateId,
                        updateId => _catalog.GetHardwareIdsAsync(updateId, cancellationToken)).ConfigureAwait(false);

                    var state = HardwareIdMatch.Assess(entry, hardwareIds, installedInf);
                    if (state != CatalogApplicability.Applies)
                    {
                        continue;
                    }

                    return new CatalogMatch(entry, CatalogMatchKind.Newer, driver, hardwareId);
                }

                // None of the first six newer rows matched this device. It is still counted as
                // searched but is neither offered nor declared up to date.
                return null;
            }
        });

        await Task.WhenAll(searches).ConfigureAwait(false);
        // Every device in the examined groups was either in a failed search or failed its own
        // evaluation. For example, with groups of 4, 2 and 1 devices, examined is 7. A failed
        // search for the group of 4 plus three failed single devices gives 7, so the source is
        // reported failed with the first message kept and no results.
        if (failures >= examined)
        {
            return new SourceOutcome(
                new SourceReport(CandidateSource.MicrosoftCatalog, SourceStatus.Failed, firstError, 0, 0),
                new List<UpdateCandidate>(),
                new HashSet<string>());
        }
        // The bag returns items in no set order. Sorting by position in the inventory fixes which
        // device names each catalog candidate and which match wins the de-duplication below.
        var matches = found.OrderBy(match => Array.IndexOf(searchable, match.Entry)).ToArray();

        var candidates = new List<UpdateCandidate>();
        var upToDate = new HashSet<string>(StringComparer.Ordinal);

        foreach (var match in matches)
        {
            var key = DriverExclusionStore.KeyOf(match.Entry);
            if (match.Kind == CatalogMatchKind.UpToDate)
            {
                upToDate.Add(key);
                continue;
            }

            var driver = match.Driver!;
            // Several devices can match the same catalog update. Only the first match, in
            // inventory order, creates the candidate; the covered keys gather every matching
            // device.
            if (candidates.Any(existing => existing.PackageId == driver.UpdateId))
            {
                continue;
            }

            candidates.Add(new UpdateCandidate(
                Id: $"catalog:{driver.UpdateId}",
                Source: CandidateSource.MicrosoftCatalog,
                Title: driver.Title,
                Vendor: match.Entry.Vendor,
                InstalledVersion: match.Entry.Version,
                AvailableVersion: driver.Version,
                ReleaseDate: driver.Date,
                SizeBytes: driver.SizeBytes,
                DownloadUrl: null,
                DetailsUrl: null,
                PackageId: driver.UpdateId,
                RebootLikely: false,
                CoveredEntryKeys: KeysOf(matches.Where(item => item.Driver?.UpdateId == driver.UpdateId).Select(item => item.Entry)))
            {
                CatalogDriver = driver,
                HardwareId = match.HardwareId
            });
        }

        return Done(CandidateSource.MicrosoftCatalog, candidates, upToDate, new HashSet<string>(searched, StringComparer.Ordinal));
    }

    /// <summary>
    /// Winget : paquets de pilotes pour lesquels une mise à niveau est disponible.
    /// </summary>
    private async Task<SourceOutcome> ScanWingetAsync(DriverEntry[] entries, CancellationToken cancellationToken)
    {
        var (upgrades, failure) = await _winget.FindUpgradesAsync(cancellationToken).ConfigureAwait(false);
        if (failure is not null)
        {
            // Une source indisponible n'est pas « à jour » : l'échec est rapporté tel
            // quel et rien n'est affirmé pour ce qui n'a pas été lu.
            return new SourceOutcome(
                new SourceReport(CandidateSource.Winget, SourceStatus.Failed, failure, 0, 0),
                new List<UpdateCandidate>(),
                new HashSet<string>());
        }

        // Covered devices are chosen by the package's driver vendors, compared without regard to
        // case, not by hardware ID.
        var candidates = upgrades.Select(upgrade => new UpdateCandidate(
            Id: $"winget:{upgrade.Id}",
            Source: CandidateSource.Winget,
            Title: upgrade.Name,
            Vendor: WingetDriverPackages.VendorOf(upgrade.Id),
            InstalledVersion: upgrade.InstalledVersion,
            AvailableVersion: upgrade.AvailableVersion,
            ReleaseDate: null,
            SizeBytes: 0,
            DownloadUrl: null,
            DetailsUrl: null,
            PackageId: upgrade.Id,
            RebootLikely: false,
            CoveredEntryKeys: KeysOf(entries.Where(entry =>
                WingetDriverPackages.DriverVendors(upgrade.Id).Contains(entry.Vendor, StringComparer.OrdinalIgnoreCase))))).ToList();

        // Winget n'annonce pas à jour un produit sans paquet : le silence n'est pas
        // une information, il couvrirait aussi des entrées qu'il n'a pas lues.
        return Done(CandidateSource.Winget, candidates, new HashSet<string>());
    }
}
