/*
 * Reports whether a stored performance lab record is missing, valid or invalid.
 */
namespace Sentinel.Core.PerformanceLab;

public enum PerformanceLabStoreStatus
{
    Missing,
    Valid,
    Invalid
}
