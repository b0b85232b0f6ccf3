/*
 * Groups startup entries into the recommended, review and protected buckets.
 */
namespace Sentinel.Core.Startup;

public enum StartupOptimizationCategory
{
    Recommended,
    Review,
    Protected
}
