/*
 * Names the download phases of an update: fetching the file and verifying it.
 */
namespace Sentinel.Core.Updating;

public enum SentinelDownloadPhase
{
    Downloading,
    Verifying
}
