using System;

namespace Sentinel.Core.GameMode;

/// <summary>
/// One user correction over a channel's derived identity.
/// </summary>
/// <remarks>
/// A null <see cref="CustomName"/> means a role-only override: no name override is applied.
/// </remarks>
public sealed record FanUserMappingEntry(
    string ChannelId,
    string CustomName,
    FanChannelKind? RoleOverride,
    string LastKnownHardwareName,
    DateTime UpdatedAtUtc);
