/*
 * Builds a machine's alert profile from a system snapshot through three independent lookups.
 * Memory thresholds come from the first tier whose ceiling covers the detected RAM. CPU and GPU
 * thresholds come from a case-insensitive name match against one known model each. If there is no
 * match, the caller's fallback thresholds are used unchanged.
 */
using Sentinel.Core.Models;

namespace Sentinel.Core.Alerts;

public static class AdaptiveAlertProfileResolver
{
    private const double Gibibyte = 1024d * 1024d * 1024d;

    /// <summary>
    /// Ceilings are in ascending order, which First depends on. The final double.MaxValue ceiling
    /// makes every finite positive size match a tier. Columns are the detected ceiling, nominal
    /// size, load percentages, then per-process GiB limits.
    /// </summary>
    private static readonly MemoryTier[] MemoryTiers =
    [
        new(6, 4, 70, 85, 95, 1, 2, 3),
        new(12, 8, 75, 88, 96, 1.5, 3, 5),
        new(24, 16, 78, 90, 97, 2.5, 6, 10),
        new(48, 32, 82, 92, 97, 4, 10, 18),
        new(96, 64, 85, 94, 98, 6, 16, 32),
        new(192, 128, 88, 95, 98, 10, 32, 64),
        new(double.MaxValue, 256, 90, 96, 99, 16, 64, 128)
    ];

    public static AdaptiveAlertProfile Resolve(
        SystemSnapshot system,
        AlertThresholds fallback)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(fallback);

        return new AdaptiveAlertProfile(
            ResolveMemory(system.TotalMemoryGb, fallback),
            ResolveCpu(system.CpuName, fallback.CpuTemperatureCelsius),
            ResolveGpu(system.GpuName, fallback.GpuTemperatureCelsius));
    }

    public static MemoryAlertProfile ResolveMemory(
        double totalMemoryGb,
        AlertThresholds fallback)
    {
        ArgumentNullException.ThrowIfNull(fallback);

        // NaN, infinity, zero and negative sizes all take the generic profile, with a nominal
        // capacity of 0 and the fallback thresholds.
        if (!double.IsFinite(totalMemoryGb) || totalMemoryGb <= 0)
        {
            return new(
                "RAM inconnue · configuration générique",
                0,
                fallback.MemoryLoadPercent,
                fallback.ProcessWorkingSetBytes);
        }

        // For example, 15.9 GB skips the 6 and 12 ceilings and stops at 24, giving a nominal 16,
        // load 78/90/97 and process limits of 2.5/6/10 GiB.
        MemoryTier tier = MemoryTiers.First(candidate =>
            totalMemoryGb <= candidate.MaximumDetectedGb);

        return new(
            $"Profil RAM {tier.NominalCapacityGb:0} Go",
            tier.NominalCapacityGb,
            new(
                tier.LoadAttention,
                tier.LoadImportant,
                tier.LoadCritical),
            new(
                tier.ProcessAttentionGb * Gibibyte,
                tier.ProcessImportantGb * Gibibyte,
                tier.ProcessCriticalGb * Gibibyte));
    }

    public static ThermalAlertProfile ResolveCpu(
        string? cpuName,
        UpperAlertThresholds fallback)
    {
        ArgumentNullException.ThrowIfNull(fallback);

        // This is a substring match, so longer reported names that contain the model text still
        // match.
        if (Contains(cpuName, "AMD Ryzen 7 3700X"))
        {
            return new(
                "AMD Ryzen 7 3700X · Tjmax 95 °C",
                95,
                new(80, 88, 93),
                true);
        }

        return GenericThermalProfile("CPU", fallback);
    }

    public static ThermalAlertProfile ResolveGpu(
        string? gpuName,
        UpperAlertThresholds fallback)
    {
        ArgumentNullException.ThrowIfNull(fallback);

        if (Contains(gpuName, "GeForce RTX 3070 Ti"))
        {
            return new(
                "NVIDIA GeForce RTX 3070 Ti · maximum 93 °C",
                93,
                new(84, 89, 92),
                true);
        }

        return GenericThermalProfile("GPU", fallback);
    }

    /// <summary>
    /// The name depends only on the hardware type; no maximum temperature is claimed and the
    /// profile is marked as not hardware-specific.
    /// </summary>
    private static ThermalAlertProfile GenericThermalProfile(
        string hardwareType,
        UpperAlertThresholds fallback) =>
        new(
            $"{hardwareType} inconnu · configuration générique",
            null,
            fallback,
            false);

    /// <summary>
    /// A null or whitespace name never matches, so it always leads to the generic profile.
    /// </summary>
    private static bool Contains(string? value, string expected) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Contains(expected, StringComparison.OrdinalIgnoreCase);

    private sealed record MemoryTier(
        double MaximumDetectedGb,
        double NominalCapacityGb,
        double LoadAttention,
        double LoadImportant,
        double LoadCritical,
        double ProcessAttentionGb,
        double ProcessImportantGb,
        double ProcessCriticalGb);
}
