using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.GameMode;

/// <summary>
/// A hardware tuning back end: checks a validated tuning, captures the current state, applies and
/// restores. Providers that hold a device also implement IDisposable.
/// </summary>
public interface IGameBoostTuningProvider
{
    string Name { get; }

    GameBoostTuningSupportResult CheckSupport(SentinelValidatedTuning tuning);

    GameBoostTuningCaptureResult CaptureCurrentState();

    GameBoostTuningApplyResult Apply(SentinelValidatedTuning tuning);

    GameBoostTuningRestoreResult Restore(GameBoostTuningSnapshot snapshot);
}

/// <summary>
/// A provider bound to one identified device; discovery and recovery match on Descriptor.DeviceId.
/// </summary>
public interface IGameBoostTuningDiscoveryProvider
{
    GameBoostTuningProviderDescriptor Descriptor { get; }
}

public interface IGameBoostTuningProviderFactory
{
    string Name { get; }

    IReadOnlyList<GameBoostTuningProviderCandidate> DiscoverCandidates();
}

/// <summary>
/// Turns a provider's snapshot into journal text and back, for crash recovery.
/// </summary>
public interface IGameBoostTuningRecoveryCodec
{
    string CodecId { get; }

    bool CanEncode(IGameBoostTuningProvider provider, GameBoostTuningSnapshot snapshot);

    GameBoostRecoverySnapshotEncodeResult Encode(IGameBoostTuningProvider provider, GameBoostTuningSnapshot snapshot);

    GameBoostRecoverySnapshotDecodeResult Decode(IGameBoostTuningProvider provider, string? snapshotJson);
}

public enum GameBoostTuningApplyStatus
{
    Applied,
    Failed
}

public enum GameBoostReadCapabilityStatus
{
    Unknown,
    Readable
}

/// <summary>
/// NoJournal and NoSnapshot both mean nothing is left to restore; Recovered and RestoreCompleted
/// both mean the restore was confirmed.
/// </summary>
public enum GameBoostTuningRecoveryStatus
{
    NotConfigured,
    NoSnapshot,
    NoJournal = NoSnapshot,
    RestoreCompleted,
    Recovered = RestoreCompleted,
    SnapshotCleared,
    Blocked
}

/// <summary>
/// Missing, NoJournal and NotFound all name the absent journal file.
/// </summary>
public enum GameBoostRecoveryJournalStatus
{
    Missing,
    NoJournal = Missing,
    NotFound = Missing,
    Valid,
    Invalid
}

public enum CpuRecoveryReconciliationStatus
{
    NoJournal,
    Reconciled,
    Mismatch,
    Blocked
}
