using System;
using System.Collections.Generic;

namespace Sentinel.Core.Drivers;

/// <summary>
/// One normalised read of the driver inventory, with its per-scan counters.
/// </summary>
/// <remarks>
/// Separate from <see cref="DriverEntry"/> so the counters ride in the
/// snapshot instead of on every row. Immutable by value, not by identity:
/// <see cref="Entries"/> is an <see cref="IReadOnlyList{T}"/> over whatever
/// the caller handed in, and nothing copies it.
/// </remarks>
public sealed record DriverInventorySnapshot(
    DateTime ReadAtUtc,
    IReadOnlyList<DriverEntry> Entries,
    int MicrosoftDriverCount,
    int UnidentifiedDriverCount,
    int TotalDriverCount);
