/*
 * Describes one fan channel: its identifier, names, role kind, controllability, current readings
 * and allowed percent range.
 */
using System.Text.Json;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.HardwareMonitoring;

namespace Sentinel.Core.GameMode;

public sealed record FanChannelInfo(
    string ChannelId,
    string Name,
    FanChannelKind Kind,
    bool IsControllable,
    double? CurrentPercent,
    double? CurrentRpm,
    double MinPercent,
    double MaxPercent,
    string? CustomName = null);
