/*
 * Searches the Windows Update agent through COM late binding for uninstalled, non-hidden driver
 * updates and turns each one into a DriverUpdateOffer. Search resolves the session ProgID and runs
 * the blocking search on a long-running task. It polls that task every 250 ms so it can stop
 * waiting on cancellation or after three minutes. Every result, success or failure, is stamped
 * with the injected clock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Source fondée sur l’API de l’agent Windows Update. Elle recherche les pilotes de
/// périphériques non installés, mais ne télécharge pas, n’installe pas et n’inscrit
/// pas l’ordinateur au service.
/// </summary>
public sealed class WindowsUpdateDriverSource : IDriverUpdateSource
{
    private const string SearchCriteria = "IsInstalled=0 and Type='Driver' and IsHidden=0";
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(3);
    private readonly Func<DateTime> _utcNow;

    /// <summary>Initialise la source avec l'horloge système ou une horloge injectée.</summary>
    public WindowsUpdateDriverSource(Func<DateTime>? utcNow = null) => _utcNow = utcNow ?? (() => DateTime.UtcNow);

    /// <inheritdoc />
    public DriverUpdateSearchResult Search(CancellationToken cancellationToken)
    {
        Type? sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
        if (sessionType is null)
            return Fail(DriverUpdateSearchStatus.Unavailable,
                "L'agent Windows Update est absent de cette machine.");

        // CancellationToken.None lets the task always start; SearchBlocking takes no token, so
        // cancellation is honoured only by the polling loop below, which returns without waiting
        // for the worker.
        Task<DriverUpdateSearchResult> worker = Task.Factory.StartNew(
            () => SearchBlocking(sessionType),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

        // The deadline uses the injected clock, so a test clock can force a timeout. If it reads
        // 10:00:00, the first poll after 10:03:00 returns Failed.
        DateTime deadline = _utcNow() + MaximumDuration;
        while (!worker.Wait(PollInterval))
        {
            // Cancellation is checked before the deadline, so when both hold, Cancelled is
            // returned.
            if (cancellationToken.IsCancellationRequested)
                return Fail(DriverUpdateSearchStatus.Cancelled);
            if (_utcNow() > deadline)
                return Fail(DriverUpdateSearchStatus.Failed,
                    "Windows Update n'a pas répondu à temps.");
        }

        // Result does not throw here, because SearchBlocking turns every exception into a Failed
        // result.
        return worker.Result;
    }

    private DriverUpdateSearchResult SearchBlocking(Type sessionType)
    {
        try
        {
            dynamic session = Activator.CreateInstance(sessionType)!;
            dynamic searcher = session.CreateUpdateSearcher();
            dynamic searchResult = searcher.Search(SearchCriteria);
            List<DriverUpdateOffer> offers = new();

            foreach (dynamic update in (System.Collections.IEnumerable)searchResult.Updates)
                offers.Add(ReadOffer(update));

            return new DriverUpdateSearchResult(
                DriverUpdateSearchStatus.Succeeded,
                offers,
                null,
                _utcNow());
        }
        catch (System.Runtime.InteropServices.COMException exception)
        {
            // The unchecked uint cast prints a negative HRESULT as eight hex digits; for example,
            // -1 becomes FFFFFFFF.
            return Fail(
                DriverUpdateSearchStatus.Failed,
                $"Windows Update a répondu par une erreur (0x{unchecked((uint)exception.HResult):X8}) : " +
                exception.Message.Trim());
        }
        catch (Exception exception)
        {
            // GetBaseException reports the innermost exception's message rather than a wrapper's.
            return Fail(DriverUpdateSearchStatus.Failed, exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Each property is read in its own guard, so one unreadable field leaves a default value
    /// instead of losing the whole offer.
    /// </summary>
    internal static DriverUpdateOffer ReadOffer(dynamic update)
    {
        long size = 0;
        bool reboot = false;
        DateTime? driverDate = null;

        try { size = Convert.ToInt64(update.MaxDownloadSize); } catch { }
        // Any nonzero RebootBehavior counts as requiring a restart.
        try { reboot = (int)update.InstallationBehavior.RebootBehavior != 0; } catch { }
        try
        {
            object value = update.DriverVerDate;
            // Dates before 1995 are discarded, and the time of day is dropped from the rest.
            if (value is DateTime date && date.Year >= 1995)
                driverDate = date.Date;
        }
        catch { }

        // Title and UpdateID fall back to an empty string, while the other text fields stay null.
        return new DriverUpdateOffer(
            Text(() => update.Title as string) ?? string.Empty,
            Text(() => update.DriverClass as string),
            Text(() => update.DriverManufacturer as string),
            Text(() => update.DriverProvider as string),
            Text(() => update.DriverModel as string),
            Text(() => update.DriverHardwareID as string),
            driverDate,
            size,
            reboot,
            Text(() => (string)update.Identity.UpdateID) ?? string.Empty);
    }

    /// <summary>
    /// A read that throws, returns null or returns only whitespace yields null. Any other value is
    /// trimmed, so "  Intel  " becomes "Intel".
    /// </summary>
    private static string? Text(Func<string?> read)
    {
        try
        {
            string? value = read();
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch { return null; }
    }

    /// <summary>
    /// Failures always carry an empty offer array, never null.
    /// </summary>
    private DriverUpdateSearchResult Fail(DriverUpdateSearchStatus status, string? error = null) =>
        new(status, Array.Empty<DriverUpdateOffer>(), error, _utcNow());
}
