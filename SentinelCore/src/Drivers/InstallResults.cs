using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sentinel.Core.Drivers;

/// <summary>
/// How one install maps onto the journal, owner by owner — the mapping the card and the
/// batch summary read.
/// </summary>
internal static class InstallResults
{
    /// <summary>
    /// What reaches the ledger. The user-facing wording — and the clean-up advice a
    /// failure can carry — stays the owner's reading, so a refusal keeps its
    /// reason without its remediation.
    /// </summary>
    public static DriverOperationOutcome OutcomeOf(DriverInstallStatus status) => status switch
    {
        DriverInstallStatus.Succeeded => DriverOperationOutcome.Succeeded,
        DriverInstallStatus.SucceededRebootRequired => DriverOperationOutcome.SucceededRebootRequired,
        DriverInstallStatus.Cancelled => DriverOperationOutcome.Cancelled,
        DriverInstallStatus.Incomplete => DriverOperationOutcome.Incomplete,
        DriverInstallStatus.Refused or
        DriverInstallStatus.RestorePointNeedsDecision => DriverOperationOutcome.Refused,
        _ => DriverOperationOutcome.Failed,
    };

    /// <summary>
    /// The journal kind a candidate's source installs through — the same family its
    /// checker reads, because the history reports 'update' and the checker is what a
    /// pending update comes from.
    /// </summary>
    public static DriverOperationKind KindOf(CandidateSource source) => source switch
    {
        CandidateSource.WindowsUpdate => DriverOperationKind.WindowsUpdate,
        CandidateSource.Nvidia => DriverOperationKind.Nvidia,
        CandidateSource.Amd => DriverOperationKind.Amd,
        CandidateSource.MicrosoftCatalog => DriverOperationKind.MicrosoftCatalog,
        _ => DriverOperationKind.Winget,
    };
}

/// <summary>
/// What the cross-vendor "official sources" install needs from its vendor — the verbs
/// NVIDIA and AMD do not otherwise share: how to be sure the page
/// was published by the vendor, whether the address is theirs, and how to read which
/// version is installed afterwards — read from the install itself, because this tool
/// installs nothing silently.
/// </summary>
public sealed record GuidedInstallSpec(
    string RequiredPublisher,
    Func<string, bool> IsOfficialUrl,
    Func<CancellationToken, Task<string?>> ReadInstalledVersionAsync);
