/*
 * Immutable records describe a game mode session: whether it is active, which process it targets,
 * the before and current metrics, the last report and its tuning state, plus the device identity
 * and capture time of the values behind an NVIDIA tuning snapshot.
 */
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.GameMode;

public sealed record GameModeSessionStatus(
    bool Active,
    int? ProcessId,
    string? ExecutableName,
    string? DisplayName,
    DateTime? StartedAtUtc,
    bool AutoActivatedGameMode,
    GameModeProcessPriorityState GamePriority,
    GameModeSessionMetrics Before,
    GameModeSessionMetrics Current,
    GameModeSessionReport LastReport,
    string Message)
{
    public GameModeGameProfile Profile { get; init; }
    /// <summary>
    /// Omitting Tuning from an object initializer leaves it at NotRequested.
    /// </summary>
    public GameBoostTuningSessionState Tuning { get; init; } = GameBoostTuningSessionState.NotRequested;
    public bool AutomationSuspended { get; init; }
    public GpuTuningDefinition? GpuTuningSnapshot { get; init; }
}

/// <summary>
/// Values holds what was read for DeviceId at CapturedAtUtc.
/// </summary>
public sealed record NvidiaGameBoostTuningSnapshot(
    string DeviceId,
    DateTime CapturedAtUtc,
    GameBoostTuningReadCapabilities Values) : GameBoostTuningSnapshot;

internal sealed record NvidiaGameBoostDevice(
    string DeviceId,
    string DeviceName);
