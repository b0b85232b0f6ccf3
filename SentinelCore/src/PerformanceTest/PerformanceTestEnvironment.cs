using Sentinel.Core.Hardware.Memory;

namespace Sentinel.Core.PerformanceTest;

/// <summary>Best effort memory speed lookup.</summary>
internal static class PerformanceTestEnvironment
{
    /// <summary>
    /// Lazy caches the first result, including null, so a failed read is never retried in this
    /// process.
    /// </summary>
    private static readonly Lazy<int?> MemorySpeed = new(ReadMemorySpeed);

    /// <summary>
    /// The lowest configured module speed, or null when it cannot be read.
    /// This is evaluated once for the process lifetime so frequent polls do not read it repeatedly.
    /// </summary>
    public static int? ConfiguredMemorySpeedMhz => MemorySpeed.Value;

    private static int? ReadMemorySpeed()
    {
        try
        {
            // Modules reporting zero or no configured speed are ignored rather than pulling the
            // minimum down.
            var configuredSpeeds = WindowsMemoryModuleSpeedReader.Read()
                .Where(module => module.ConfiguredSpeedMhz is > 0)
                .Select(module => module.ConfiguredSpeedMhz!.Value)
                .ToArray();
            // The slowest module is taken since mixed modules run at the lowest speed; no readable
            // module gives null.
            return configuredSpeeds.Length == 0 ? null : configuredSpeeds.Min();
        }
        catch (Exception) { return null; }
    }
}
