/*
 * Holds a saved fan channel state: identifier, an optional original percent, and whether software
 * controlled it.
 */
using System.Collections.Concurrent;
using LibreHardwareMonitor.Hardware;
using Sentinel.Core.AsusLighting;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.HardwareMonitoring;
using Sentinel.Core.Protection;

namespace Sentinel.Core.GameMode;

public sealed record FanChannelSnapshot(
    string ChannelId,
    double? OriginalPercent,
    bool WasSoftwareControlled);
