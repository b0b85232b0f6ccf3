/*
 * Holds one scan's outcome: status, start and end times, snapshot, and warning, error and
 * unsupported-capability lists.
 */
using System;
using System.Collections.Generic;

namespace Sentinel.Core.Hardware.Checkup;
/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record HardwareCapabilityScanResult(HardwareCapabilityStatus Status, DateTime StartedAtUtc, DateTime CompletedAtUtc, HardwareCapabilitySnapshot Snapshot, IReadOnlyList<string> Warnings, IReadOnlyList<string> Errors, IReadOnlyList<string> UnsupportedCapabilities);
