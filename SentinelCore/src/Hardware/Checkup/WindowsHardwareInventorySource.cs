/*
 * Collects Windows, CPU, GPU, memory and motherboard facts from the registry, the runtime
 * environment and WMI queries. Each read method does its work synchronously and returns an already
 * completed task. Every method checks cancellation first, then wraps its work in a try, so any
 * exception becomes a result with a default value and the innermost exception message in the third
 * list. Soft problems, such as no processor being returned, go in the second list with a null or
 * empty value. The Read helpers turn WMI properties into trimmed strings or nullable numbers, and
 * ReadReliableIdentifier drops serial and processor identifiers that match firmware placeholder
 * text.
 */
using System.Management;
using Microsoft.Win32;

namespace Sentinel.Core.Hardware.Checkup;

/// <summary>
/// Sources Windows résilientes: chaque requête est indépendante et retourne null
/// en cas d'échec. Aucun appel ne termine le bilan après un problème local.
/// </summary>
internal sealed class WindowsHardwareInventorySource : IWindowsHardwareInventorySource
{
    public Task<HardwareSourceResult<WindowsCapabilityInfo>> ReadWindowsAsync(
        CancellationToken cancellationToken)
    {
        // Checked once, outside the try, so cancellation surfaces as OperationCanceledException
        // instead of a Failure result; the synchronous work that follows can't be cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            string? displayName = ReadRegistryString("ProductName");
            string? edition = ReadRegistryString("EditionID");
            // The fallback applies only when the registry value is absent; an empty string is
            // kept, because ReadRegistryString trims but doesn't null it.
            string? buildNumber = ReadRegistryString("CurrentBuildNumber") ?? Environment.OSVersion.Version.Build.ToString();

            return Task.FromResult(Success(new WindowsCapabilityInfo(
                displayName,
                edition,
                Environment.OSVersion.Version.ToString(),
                buildNumber,
                System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
                Environment.Is64BitOperatingSystem,
                System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription)));
        }
        catch (Exception ex)
        {
            return Task.FromResult(Failure<WindowsCapabilityInfo>(ex));
        }
    }

    public Task<HardwareSourceResult<CpuCapabilityInfo>> ReadCpuAsync(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Manufacturer, Name, Architecture, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, VirtualizationFirmwareEnabled, VMMonitorModeExtensions, ProcessorId FROM Win32_Processor");

            using var values = searcher.Get();
            // Only the first Win32_Processor instance is read when Windows returns several.
            using var value = values.Cast<ManagementObject>().FirstOrDefault();

            if (value is null)
            {
                // An empty query result is reported as a message with a null value, not as an
                // error, unlike an exception, which lands in the third list.
                return Task.FromResult(new HardwareSourceResult<CpuCapabilityInfo>(
                    null,
                    ["Aucun processeur n'a été retourné par Windows."],
                    Array.Empty<string>()));
            }

            bool? virtualizationFirmwareEnabled = ReadBool(value, "VirtualizationFirmwareEnabled");
            bool? vmMonitorModeExtensions = ReadBool(value, "VMMonitorModeExtensions");
            // Supported when either flag is true; false and null both end as Unknown, never
            // Unsupported.
            bool virtualizationEnabled = virtualizationFirmwareEnabled == true ||
                                         vmMonitorModeExtensions == true;

            // Fields this query can't fill are passed as null or Unknown.
            return Task.FromResult(Success(new CpuCapabilityInfo(
                ReadString(value, "Manufacturer"),
                ReadString(value, "Name"),
                DescribeCpuArchitecture(ReadUInt16(value, "Architecture")),
                ReadInt32(value, "NumberOfCores"),
                ReadInt32(value, "NumberOfLogicalProcessors"),
                ReadDouble(value, "MaxClockSpeed"),
                null,
                CapabilitySupport.Unknown,
                virtualizationEnabled ? CapabilitySupport.Supported : CapabilitySupport.Unknown,
                CapabilitySupport.Unknown)
            {
                ProcessorId = ReadReliableIdentifier(value, "ProcessorId")
            }));
        }
        catch (Exception ex)
        {
            return Task.FromResult(Failure<CpuCapabilityInfo>(ex));
        }
    }

    public Task<HardwareSourceResult<IReadOnlyList<GpuCapabilityInfo>>> ReadGpusAsync(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT AdapterCompatibility, Name, PNPDeviceID, AdapterRAM, DriverVersion FROM Win32_VideoController");

            using var values = searcher.Get();
            // One entry per video controller; ToArray materializes the list while the collection
            // is still undisposed.
            var gpus = values.Cast<ManagementObject>()
                .Select(gpu => new GpuCapabilityInfo(
                    ReadString(gpu, "AdapterCompatibility"),
                    ReadString(gpu, "Name"),
                    ReadString(gpu, "PNPDeviceID"),
                    ReadUInt64(gpu, "AdapterRAM"),
                    ReadString(gpu, "DriverVersion"),
                    null,
                    null,
                    null,
                    null,
                    CapabilitySupport.Unknown,
                    CapabilitySupport.Unknown,
                    CapabilitySupport.Unknown,
                    CapabilitySupport.Unknown,
                    CapabilitySupport.Unknown,
                    CapabilitySupport.Unknown,
                    CapabilitySupport.Unknown,
                    CapabilitySupport.Unknown,
                    CapabilitySupport.Unknown,
                    CapabilitySupport.Unknown))
                .ToArray();

            // An empty GPU list is still returned as a value, with a message in the second list.
            return Task.FromResult(new HardwareSourceResult<IReadOnlyList<GpuCapabilityInfo>>(
                gpus,
                gpus.Length == 0 ? ["Aucun GPU n'a été retourné par Windows."] : Array.Empty<string>(),
                Array.Empty<string>()));
        }
        catch (Exception ex)
        {
            return Task.FromResult(Failure<IReadOnlyList<GpuCapabilityInfo>>(ex));
        }
    }

    public Task<HardwareSourceResult<MemoryCapabilityInfo>> ReadMemoryAsync(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Stays null when Win32_ComputerSystem returns no row, while the module query still
            // runs.
            ulong? total = null;

            // Block-scoped usings release the first query's objects before the module query
            // starts.
            using (var computer = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
            using (var computerValues = computer.Get())
            using (var value = computerValues.Cast<ManagementObject>().FirstOrDefault())
            {
                if (value is not null)
                    total = ReadUInt64(value, "TotalPhysicalMemory");
            }

            using var modules = new ManagementObjectSearcher(
                "SELECT DeviceLocator, Manufacturer, Capacity, ConfiguredClockSpeed, PartNumber, SerialNumber FROM Win32_PhysicalMemory");

            using var values = modules.Get();
            // Module serial numbers pass through the placeholder filter; other text fields are
            // only trimmed.
            var moduleInfos = values.Cast<ManagementObject>()
                .Select(module => new MemoryModuleCapabilityInfo(
                    ReadString(module, "DeviceLocator"),
                    ReadString(module, "Manufacturer"),
                    ReadUInt64(module, "Capacity"),
                    ReadInt32(module, "ConfiguredClockSpeed"),
                    ReadString(module, "PartNumber"))
                {
                    SerialNumber = ReadReliableIdentifier(module, "SerialNumber")
                })
                .ToArray();

            // The value is returned even with zero modules, and a message is added in that case.
            return Task.FromResult(new HardwareSourceResult<MemoryCapabilityInfo>(
                new MemoryCapabilityInfo(total, moduleInfos),
                moduleInfos.Length == 0 ? ["Les modules mémoire SMBIOS ne sont pas accessibles."] : Array.Empty<string>(),
                Array.Empty<string>()));
        }
        catch (Exception ex)
        {
            return Task.FromResult(Failure<MemoryCapabilityInfo>(ex));
        }
    }

    public Task<HardwareSourceResult<MotherboardCapabilityInfo>> ReadMotherboardAsync(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            string? manufacturer = null;
            string? product = null;
            string? serialNumber = null;
            // Board fields stay null when Win32_BaseBoard returns no row; the BIOS query still
            // runs.
            using (var board = new ManagementObjectSearcher("SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard"))
            using (var values = board.Get())
            using (var value = values.Cast<ManagementObject>().FirstOrDefault())
            {
                if (value is not null)
                {
                    manufacturer = ReadString(value, "Manufacturer");
                    product = ReadString(value, "Product");
                    serialNumber = ReadReliableIdentifier(value, "SerialNumber");
                }
            }

            string? biosVersion = null;
            DateTime? releaseDate = null;

            using var bios = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
            using var biosValues = bios.Get();
            using var biosValue = biosValues.Cast<ManagementObject>().FirstOrDefault();

            if (biosValue is not null)
            {
                biosVersion = ReadString(biosValue, "SMBIOSBIOSVersion");
                string? rawDate = ReadString(biosValue, "ReleaseDate");

                // A blank date is skipped, and a date that fails DMTF conversion leaves
                // releaseDate null without failing the whole read.
                if (!string.IsNullOrWhiteSpace(rawDate))
                {
                    try
                    {
                        releaseDate = ManagementDateTimeConverter.ToDateTime(rawDate);
                    }
                    catch
                    {
                        // Date BIOS illisible: ignorée, ce n'est pas bloquant.
                    }
                }
            }

            return Task.FromResult(Success(new MotherboardCapabilityInfo(
                manufacturer,
                product,
                biosVersion,
                releaseDate,
                null,
                CapabilitySupport.Unknown,
                CapabilitySupport.Unknown)
            {
                SerialNumber = serialNumber
            }));
        }
        catch (Exception ex)
        {
            return Task.FromResult(Failure<MotherboardCapabilityInfo>(ex));
        }
    }

    /// <summary>
    /// A success carries the value and two empty lists.
    /// </summary>
    private static HardwareSourceResult<T> Success<T>(T value)
    {
        return new HardwareSourceResult<T>(value, Array.Empty<string>(), Array.Empty<string>());
    }

    /// <summary>
    /// A failure carries the default value (null for these reference types) and the message of the
    /// innermost exception.
    /// </summary>
    private static HardwareSourceResult<T> Failure<T>(Exception exception)
    {
        return new HardwareSourceResult<T>(
            default,
            Array.Empty<string>(),
            [exception.GetBaseException().Message]);
    }

    private static string? ReadRegistryString(string name)
    {
        // Opened read-only; a missing key gives null through the conditional chain instead of
        // throwing.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
        return key?.GetValue(name)?.ToString()?.Trim();
    }

    private static string? ReadString(ManagementBaseObject value, string name)
    {
        // A missing property or a whitespace-only value both give null.
        string? raw = value[name]?.ToString()?.Trim();
        return string.IsNullOrWhiteSpace(raw) ? null : raw;
    }

    private static int? ReadInt32(ManagementBaseObject value, string name)
    {
        // Convert throws on a value it can't convert or that is out of range; the caller's try
        // turns that into a Failure for the whole source.
        return value[name] is null ? null : Convert.ToInt32(value[name]);
    }

    private static ushort? ReadUInt16(ManagementBaseObject value, string name)
    {
        return value[name] is null ? null : Convert.ToUInt16(value[name]);
    }

    private static ulong? ReadUInt64(ManagementBaseObject value, string name)
    {
        return value[name] is null ? null : Convert.ToUInt64(value[name]);
    }

    private static double? ReadDouble(ManagementBaseObject value, string name)
    {
        return value[name] is null ? null : Convert.ToDouble(value[name]);
    }

    private static bool? ReadBool(ManagementBaseObject value, string name)
    {
        return value[name] is null ? null : Convert.ToBoolean(value[name]);
    }

    /// <summary>
    /// e.g. "To be filled by O.E.M." normalizes to "TobefilledbyOEM", which matches TOBEFILLEDBYOEM
    /// ignoring case, so the result is null; "ABC-123" normalizes to "ABC123", matches nothing, and
    /// is returned as "ABC-123".
    /// </summary>
    private static string? ReadReliableIdentifier(ManagementBaseObject value, string name)
    {
        string? raw = ReadString(value, name);

        if (raw is null)
            return null;

        // Only letters and digits are kept, for the comparison only; the returned value keeps its
        // punctuation and spacing.
        string normalized = new string(raw.Where(char.IsLetterOrDigit).ToArray());

        // Matches are whole-string, so "0000-0000" normalizes to "00000000" and is dropped, while
        // "000" is kept.
        string[] placeholders =
        [
            "0",
            "00000000",
            "DEFAULTSTRING",
            "TOBEFILLEDBYOEM",
            "SYSTEMSERIALNUMBER",
            "NONE",
            "UNKNOWN",
            "NOTSPECIFIED"
        ];

        return placeholders.Contains(normalized, StringComparer.OrdinalIgnoreCase) ? null : raw;
    }

    /// <summary>
    /// A listed code maps to its name, null stays null, and any other code becomes "WMI:" followed
    /// by the number, e.g. 6 gives "WMI:6".
    /// </summary>
    private static string? DescribeCpuArchitecture(ushort? architecture)
    {
        return architecture switch
        {
            0 => "x86",
            5 => "ARM",
            9 => "x64",
            12 => "ARM64",
            null => null,
            _ => $"WMI:{architecture}"
        };
    }
}
