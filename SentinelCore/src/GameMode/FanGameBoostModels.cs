/*
 * Immutable records with value equality that carry fan-channel data: eligibility for boosting, a
 * timestamped set of channel snapshots, per-channel boost status, learned maximum RPM and the
 * outcome of a learning run.
 */
using Sentinel.Core.Thermal;
using System;
using System.Collections.Generic;

namespace Sentinel.Core.GameMode;

public sealed record FanChannelEligibility(
    string ChannelId,
    string Name,
    FanChannelKind Kind,
    bool IsControllable,
    bool IsEligibleForGameBoost,
    string ExclusionReason);

public sealed record FanGameBoostSnapshot(
    DateTime CapturedAtUtc,
    IReadOnlyList<FanChannelSnapshot> Channels);

/// <summary>
/// Percentages are nullable, so any of them may be absent; both trailing flags default to false
/// when callers omit them.
/// </summary>
public sealed record GameBoostFanChannelStatus(
    string ChannelId,
    string Name,
    FanChannelKind Kind,
    double? OriginalPercent,
    double? TargetFloorPercent,
    double? CurrentPercent,
    string? Anomaly,
    bool WasSoftwareControlled = false,
    bool OriginalEstimated = false);

public sealed record FanMaxRpmEntry(
    double MaxRpm,
    DateTime LearnedAtUtc,
    string? Note = null);

/// <summary>
/// Completed and Reason describe the whole run, while Learned and Failed hold separate string
/// lists.
/// </summary>
public sealed record FanMaxRpmLearningResult(
    bool Completed,
    string Reason,
    IReadOnlyList<string> Learned,
    IReadOnlyList<string> Failed);
