/*
 * Immutable summary of a profile's id, name, type and status.
 */
namespace Sentinel.Core.Hardware.FirstRun;

using Sentinel.Core.Hardware.Profiles;

public sealed record FirstRunProfileSummary(
    string Id,
    string Name,
    SentinelProfileType Type,
    SentinelProfileStatus Status);
