using Microsoft.Win32;

namespace Sentinel.Core.Startup;

/// <summary>
/// Écrit StartupApproved dans HKLM depuis le contexte SYSTEM du Service Sentinel.
/// Miroir HKLM de <see cref="StartupActionService"/> : mêmes clés et même format d'état
/// (0x02/0x06 pour l'activation, 0x03 suivi d'un FILETIME pour la désactivation), avec la
/// vue registre native du processus 64 bits (aucune virtualisation WOW64 n'intervient).
/// </summary>
public sealed class RegistryMachineStartupApprovedStore : IMachineStartupApprovedStore
{
    private const string StartupApprovedRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    public bool TrySet(StartupItem item, bool enabled, out string? error)
    {
        ArgumentNullException.ThrowIfNull(item);
        error = null;

        try
        {
            // Category and value name follow the same rules as StartupActionService, so the same
            // item maps to the same value name in HKCU and HKLM.
            var folder = item.Source == StartupItemSource.StartupFolder;
            var category = folder
                ? "StartupFolder"
                : item.Location.Contains("Registry32", StringComparison.OrdinalIgnoreCase) ? "Run32" : "Run";
            var valueName = folder ? Path.GetFileName(item.Command) : item.Name;

            // A folder item whose Command ends in a separator has an empty file name; writing it
            // would set the key's default value.
            if (string.IsNullOrWhiteSpace(valueName))
            {
                error = "nom de l'entrée illisible";
                return false;
            }

            // Registry64 is requested explicitly so the key path is the same whatever the process
            // bitness; the 32-bit case is told apart only by the Run32 category.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var approved = hive.CreateSubKey($@"{StartupApprovedRoot}\{category}", true)!;
            approved.SetValue(valueName, StartupActionService.CreateApprovedState(enabled), RegistryValueKind.Binary);
            return true;
        }
        catch (Exception exception)
        {
            // Errors are returned as text rather than thrown, so a failed write does not bring
            // down the service caller.
            error = exception.GetBaseException().Message;
            return false;
        }
    }
}
