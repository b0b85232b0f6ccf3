/*
 * The explicit values make Unavailable the default, and Starting is numbered after Processing.
 */
namespace Sentinel.Core.PerformanceTest;

public enum PerformanceTestState
{
    Unavailable = 0,
    Idle = 1,
    Recording = 2,
    Processing = 3,
    Starting = 4
}
