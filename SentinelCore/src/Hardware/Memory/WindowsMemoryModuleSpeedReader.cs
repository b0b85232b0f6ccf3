using System.Globalization;
using System.Management;

namespace Sentinel.Core.Hardware.Memory;

/// <summary>
/// Reads <c>Win32_PhysicalMemory</c> through WMI and keeps every module the query returns. All
/// decisions live in <see cref="MemorySpeedAdvisor"/>, which can be tested without real hardware.
/// </summary>
public static class WindowsMemoryModuleSpeedReader
{
    /// <summary>Every module <c>Win32_PhysicalMemory</c> returns, or an empty list when WMI has
    /// nothing to report.</summary>
    public static IReadOnlyList<MemoryModuleSpeedInfo> Read()
    {
        var modules = new List<MemoryModuleSpeedInfo>();
        // The query names exactly the five properties read below. Indexing a property that is not
        // selected throws.
        using var searcher = new ManagementObjectSearcher("SELECT DeviceLocator, PartNumber, ConfiguredClockSpeed, Speed, FormFactor FROM Win32_PhysicalMemory");
        using var collection = searcher.Get();
        foreach (var module in collection)
        {
            // Each ManagementObject wraps a COM object and is disposed as soon as its fields are
            // copied.
            using (module)
            {
                modules.Add(new MemoryModuleSpeedInfo(
                    AsText(module["DeviceLocator"]),
                    AsText(module["PartNumber"]),
                    AsInt(module["ConfiguredClockSpeed"]),
                    AsInt(module["Speed"]),
                    AsInt(module["FormFactor"])));
            }
        }

        return modules;
    }

    /// <summary>
    /// Non-string values come back as null, and MemorySpeedAdvisor treats a null part number as
    /// carrying no rating.
    /// </summary>
    private static string? AsText(object? value) => value as string;

    private static int? AsInt(object? value)
    {
        if (value is null)
        {
            return null;
        }

        try
        {
            // WMI returns these as unsigned integers. Values above int.MaxValue or in an
            // unconvertible form throw, and the catch below turns that into null.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
