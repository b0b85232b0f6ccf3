using System.Collections.Generic;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Applies persisted user mappings over automatically derived channel identity. Pure function,
/// no telemetry.
/// </summary>
internal static class FanUserMappingApplier
{
    /// <summary>
    /// A null name override means the derived name stays; the role falls back to the automatic kind
    /// when the entry has no role.
    /// </summary>
    internal static (FanChannelKind Kind, string NameOverride) Apply(
        FanChannelKind automaticKind,
        string channelId,
        IReadOnlyDictionary<string, FanUserMappingEntry> userMappings)
    {
        // Lookup uses the dictionary's own comparer; the store builds it ordinal, so channel ids
        // match case-sensitively.
        if (!userMappings.TryGetValue(channelId, out var entry))
        {
            return (automaticKind, null);
        }

        return (entry.RoleOverride ?? automaticKind, entry.CustomName);
    }
}
