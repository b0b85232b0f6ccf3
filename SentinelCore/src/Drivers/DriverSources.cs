using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace Sentinel.Core.Drivers;

/// <summary>How one update source's search ended.</summary>
public enum SourceStatus { Succeeded, Failed, Cancelled, NotApplicable }

/// <summary>How a vendor lookup ended. Found is the same state as Succeeded.</summary>
public enum VendorLookupStatus { Succeeded, NotFound, NotApplicable, Unavailable, Failed, Cancelled, Found = Succeeded }

/// <summary>Reads the drivers installed on this machine, uninterpreted.</summary>
public interface IDriverSource
{
    IReadOnlyList<RawDriver> Read();
}

/// <summary>Lists the packages staged in the Windows driver store.</summary>
public interface IDriverStoreReader
{
    IReadOnlyList<DriverPackage> ReadPackages();
}

/// <summary>Reads an installed INF's text; null when it cannot be read.</summary>
public interface IInfReader
{
    string? ReadInf(string infName);
}

/// <summary>Searches the driver updates Windows Update offers.</summary>
public interface IDriverUpdateSource
{
    DriverUpdateSearchResult Search(CancellationToken cancellationToken);
}

/// <summary>A vendor's own driver catalogue.</summary>
public interface IVendorDriverSource
{
    string Vendor { get; }

    bool Handles(DriverEntry entry);

    Task<VendorLookupResult> LookupAsync(DriverEntry entry, string? version = null, CancellationToken cancellationToken = default);
}

/// <summary>Lists the installed programs.</summary>
public interface IInstalledSoftwareReader
{
    IReadOnlyList<InstalledSoftware> Read();
}

/// <summary>Runs a program to its end or its timeout and returns what it printed.</summary>
public interface IProcessRunner
{
    ProcessOutcome Run(string fileName, string arguments, TimeSpan timeout);
}

/// <summary>The installed drivers as WMI reports them (Win32_PnPSignedDriver).</summary>
public sealed class WindowsPnpDriverStore : IDriverSource
{
    public IReadOnlyList<RawDriver> Read()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT DeviceClass, DeviceName, Manufacturer, DriverProviderName, DriverVersion, DriverDate, InfName, IsSigned, Signer, HardWareID FROM Win32_PnPSignedDriver");
        var drivers = new List<RawDriver>();
        foreach (ManagementBaseObject driver in searcher.Get())
        {
            using (driver)
            {
                DateTime? date = null;
                try
                {
                    if (driver["DriverDate"] is string text) date = ManagementDateTimeConverter.ToDateTime(text);
                }
                catch (ArgumentOutOfRangeException)
                {
                }

                drivers.Add(new RawDriver(
                    driver["DeviceClass"] as string, driver["DeviceName"] as string, driver["Manufacturer"] as string,
                    driver["DriverProviderName"] as string, driver["DriverVersion"] as string, date,
                    driver["InfName"] as string, driver["IsSigned"] as bool?, driver["Signer"] as string,
                    driver["HardWareID"] as string));
            }
        }

        return drivers;
    }
}

/// <summary>Installed programs from the Uninstall keys of the machine (both views) and of the user.</summary>
public sealed class RegistryInstalledSoftwareReader : IInstalledSoftwareReader
{
    private static readonly (RegistryKey Hive, string Path)[] Keys =
    [
        (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
    ];

    public IReadOnlyList<InstalledSoftware> Read()
    {
        var software = new List<InstalledSoftware>();
        foreach (var (hive, path) in Keys)
        {
            using var root = hive.OpenSubKey(path, writable: false);
            foreach (var name in root?.GetSubKeyNames() ?? [])
            {
                using var key = root!.OpenSubKey(name, writable: false);
                if (key?.GetValue("DisplayName") is string displayName && !string.IsNullOrWhiteSpace(displayName))
                    software.Add(new InstalledSoftware(displayName.Trim(), (key.GetValue("DisplayVersion") as string)?.Trim(),
                        (key.GetValue("Publisher") as string)?.Trim()));
            }
        }

        return software;
    }
}

/// <summary>
/// Runs a program hidden, standard output and error read as UTF-8; past the timeout the process tree
/// is killed and the outcome says so. A program that cannot start throws.
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    public ProcessOutcome Run(string fileName, string arguments, TimeSpan timeout)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        process.Start();
        // Both streams are drained while waiting, so a full pipe cannot stall the program.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeout))
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
            {
            }

            return new ProcessOutcome(-1, string.Empty, true);
        }

        Task.WaitAll(output, error);
        return new ProcessOutcome(process.ExitCode, output.Result + error.Result, false);
    }
}
