/*
 * Gives the result of comparing versions, with invalid current and manifest versions kept apart
 * from the normal outcomes.
 */
namespace Sentinel.Core.Updating;

public enum SentinelUpdateDecisionKind
{
    UpToDate,
    UpdateAvailable,
    InvalidCurrentVersion,
    InvalidManifestVersion
}
