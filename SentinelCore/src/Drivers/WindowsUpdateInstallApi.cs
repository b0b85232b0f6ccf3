using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Native Windows Update install path. Drives the IUpdateSession API
/// and silent-installs driver updates by their Microsoft Update UpdateID,
/// answering EULAs without interactive consent. Dispatched over late binding:
/// Microsoft.Update.Session is a COM coclass with no interop assembly.
/// </summary>
public sealed class WindowsUpdateInstallApi : IWindowsUpdateInstallApi
{
    // "IsInstalled=0 and Type='Driver' and IsHidden=0" is the
    // documented IUpdateSearcher query; an installed driver drops out of
    // Updates (already current), a declined one is IsHidden=1.
    private const string SearchCriteria = "IsInstalled=0 and Type='Driver' and IsHidden=0";

    // IUpdate.Type is UpdateType (1 Software, 2 Driver).
    private const int DriverUpdateType = 2;

    // OperationResultCode
    // (0 NotStarted, 1 InProgress, 2 Succeeded, 3 SucceededWithErrors,
    //  4 Failed, 5 Aborted). Anything but Succeeded, SucceededWithErrors
    // included, is reported as a failure.
    private const int ResultSucceeded = 2;

    /// <summary>
    /// Progress percentages are fixed checkpoints (5, 20, 60), not measured completion; nothing
    /// reports 100.
    /// </summary>
    public WindowsUpdateInstallOutcome Install(
        IReadOnlyList<string> updateIds,
        Action<string, int> progress,
        CancellationToken cancellationToken)
    {
        // Resolved by ProgID; when the agent is absent the caller
        // gets "unavailable".
        var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
        var updateCollType = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl");
        if (sessionType == null || updateCollType == null)
        {
            return new WindowsUpdateInstallOutcome(
                false, false, "unavailable", "L'agent Windows Update est absent de cette machine.");
        }

        // Both ProgIDs are resolved before anything is created, so a missing agent returns
        // "unavailable" without touching COM.
        dynamic session = Activator.CreateInstance(sessionType)!;
        progress("Searching", 5);

        dynamic searcher = session.CreateUpdateSearcher();
        dynamic search = searcher.Search(SearchCriteria);

        // Select from these search results only the requested
        // updates that are drivers.
        dynamic toInstall = Activator.CreateInstance(updateCollType)!;
        foreach (dynamic update in search.Updates)
        {
            string identity = update.Identity.UpdateID;
            // Ids not found among the pending drivers are skipped without error; only an empty
            // selection reports "not-found", so a partial match installs what it found.
            if (updateIds.Contains(identity, StringComparer.OrdinalIgnoreCase)
                && (int)update.Type == DriverUpdateType)
            {
                // Nobody is there to consent, so a EULA not yet
                // accepted is accepted here; an accepted one is left alone.
                if ((bool)update.EulaAccepted != true)
                {
                    // Accepted before the update is added, since the installer is given exactly
                    // this collection.
                    update.AcceptEula();
                }
                toInstall.Add(update);
            }
        }
        if ((int)toInstall.Count == 0)
        {
            return new WindowsUpdateInstallOutcome(false, false, "not-found", null);
        }

        // Cancellation is checked only between phases; a Download or Install call already running
        // is not interrupted, and cancelling throws rather than returning an outcome.
        cancellationToken.ThrowIfCancellationRequested();
        progress("Downloading", 20);

        dynamic downloader = session.CreateUpdateDownloader();
        downloader.Updates = toInstall;
        dynamic downloadResult = downloader.Download();
        // SucceededWithErrors (3) is treated as failure here too, so a partial download stops
        // before any install is attempted.
        if ((int)downloadResult.ResultCode != ResultSucceeded)
        {
            return new WindowsUpdateInstallOutcome(
                false, false, "download-failed", $"ResultCode {(int)downloadResult.ResultCode}");
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress("Installing", 60);

        dynamic installer = session.CreateUpdateInstaller();
        installer.Updates = toInstall;
        // No source prompts and forced quiet: an interactive prompt
        // would have no one to answer it. A pending reboot is reported on
        // the result.
        installer.AllowSourcePrompts = false;
        // ForceQuiet alone does not restart the machine; a restart the install needs comes back as
        // RebootRequired, which is reported on every outcome, failures included.
        installer.ForceQuiet = true;

        dynamic installResult = installer.Install();
        // Read once into locals so the failure and success returns see the same values.
        int resultCode = installResult.ResultCode;
        bool rebootRequired = installResult.RebootRequired;
        if (resultCode != ResultSucceeded)
        {
            return new WindowsUpdateInstallOutcome(
                false, rebootRequired, "install-failed", $"ResultCode {resultCode}");
        }
        return new WindowsUpdateInstallOutcome(true, rebootRequired, null, null);
    }
}
