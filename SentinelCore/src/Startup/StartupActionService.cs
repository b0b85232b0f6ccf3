/*
 * Decides whether a startup entry may be switched on or off, then applies the change. SetEnabled
 * screens the item in a fixed order: services and Sentinel's own entry are refused, entries
 * needing privileges go to the admin executor, and scheduled tasks go through the task source.
 * Remaining registry or startup-folder entries are checked for existence before a binary state is
 * written under the current user's StartupApproved key. CreateApprovedState builds that state
 * buffer and is internal, so the machine-wide store reuses it. Outcomes come back as a
 * StartupActionResult rather than as exceptions, except for a null item.
 */
using Microsoft.Win32;

namespace Sentinel.Core.Startup;

public sealed record StartupActionResult(StartupActionStatus Status, string Message)
{
    /// <summary>
    /// Only Succeeded counts; Blocked, NotFound and Failed all read as false.
    /// </summary>
    public bool Succeeded => Status == StartupActionStatus.Succeeded;
}

public sealed class StartupActionService
{
    private const string StartupApprovedRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    private readonly IScheduledTaskSource _tasks;

    private readonly IStartupAdminExecutor? _admin;

    /// <summary>
    /// Without an executor, every item that StartupAdminPolicy.NeedsService flags is blocked
    /// instead of written.
    /// </summary>
    public StartupActionService(IScheduledTaskSource? tasks = null, IStartupAdminExecutor? admin = null)
    {
        _tasks = tasks ?? TaskSchedulerSource.Shared;
        _admin = admin;
    }

    public StartupActionResult SetEnabled(StartupItem item, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (item.Source == StartupItemSource.Service)
            return new StartupActionResult(StartupActionStatus.Blocked,
                "Sentinel ne modifie jamais un service Windows : la liste est informative.");

        // This check runs before the privileged branch, so Sentinel's own entry is refused even
        // when an admin executor is present.
        if (item.Name.StartsWith("EldeVo Sentinel", StringComparison.OrdinalIgnoreCase))
            return new StartupActionResult(StartupActionStatus.Blocked,
                "Sentinel protège sa propre entrée de démarrage.");

        // Entrée machine partagée ou tâche externe : exécution privilégiée via le Service Sentinel.
        if (StartupAdminPolicy.NeedsService(item))
        {
            if (_admin is not null)
                return _admin.SetEnabled(item, enabled);

            return new StartupActionResult(StartupActionStatus.Blocked,
                "Cet élément exige les droits administrateur : le Service Sentinel est nécessaire pour le modifier.");
        }

        if (item.Source == StartupItemSource.ScheduledTask)
            return SetTaskEnabled(item, enabled);

        // Enabling a RunOnce entry still goes ahead and is checked against the RunOnce key below.
        if (item.Source == StartupItemSource.RegistryRunOnce && !enabled)
            return new StartupActionResult(StartupActionStatus.Blocked,
                "Les entrées RunOnce ne peuvent pas être désactivées via StartupApproved.");

        // A lookup that throws also ends here as NotFound.
        if (!SourceStillExists(item))
            return new StartupActionResult(StartupActionStatus.NotFound,
                "L'entrée de démarrage n'existe plus. Actualise la liste.");

        try
        {
            // Category matches the view choice in SourceStillExists: a location containing
            // "Registry32" maps to Run32, any other registry entry maps to Run.
            var category = item.Source == StartupItemSource.StartupFolder
                ? "StartupFolder"
                : item.Location.Contains("Registry32", StringComparison.OrdinalIgnoreCase) ? "Run32" : "Run";
            // Folder entries are keyed by file name, so a Command of C:\Startup\App.lnk writes the
            // value App.lnk.
            var valueName = item.Source == StartupItemSource.StartupFolder
                ? Path.GetFileName(item.Command)
                : item.Name;

            // CreateSubKey creates the category key when it is absent, and an existing value of
            // the same name is overwritten.
            using var approved = Registry.CurrentUser.CreateSubKey($@"{StartupApprovedRoot}\{category}", true)!;
            approved.SetValue(valueName, CreateApprovedState(enabled), RegistryValueKind.Binary);
            return new StartupActionResult(StartupActionStatus.Succeeded,
                enabled ? $"Entrée activée au démarrage : {item.Name}." : $"Entrée désactivée au démarrage : {item.Name}.");
        }
        catch (Exception exception)
        {
            var root = exception.GetBaseException();
            return new StartupActionResult(StartupActionStatus.Failed,
                $"Impossible de modifier l'entrée : {root.Message}");
        }
    }

    private StartupActionResult SetTaskEnabled(StartupItem item, bool enabled)
    {
        const string prefix = "Task Scheduler: ";
        // The length test rejects a location that is exactly the prefix, which would leave an
        // empty task path.
        if (!item.Location.StartsWith(prefix, StringComparison.Ordinal) || item.Location.Length == prefix.Length)
            return new StartupActionResult(StartupActionStatus.NotFound,
                "Chemin de la tâche introuvable. Actualise la liste.");

        // For example, "Task Scheduler: \Vendor\Update" yields the path \Vendor\Update.
        var taskPath = item.Location[prefix.Length..];
        if (!_tasks.Exists(taskPath))
            return new StartupActionResult(StartupActionStatus.NotFound,
                "La tâche n'existe plus. Actualise la liste.");

        if (!_tasks.TrySetEnabled(taskPath, enabled, out var error))
            return new StartupActionResult(StartupActionStatus.Failed, $"Impossible de modifier la tâche : {error}");

        return new StartupActionResult(StartupActionStatus.Succeeded,
            enabled ? $"Tâche activée au démarrage : {item.Name}." : $"Tâche désactivée au démarrage : {item.Name}.");
    }

    /// <summary>
    /// Format StartupApproved : 0x02/0x06 pour l'activation, 0x03 pour la désactivation, suivi
    /// d'un horodatage FILETIME sur 8 octets pour une désactivation.
    /// </summary>
    internal static byte[] CreateApprovedState(bool enabled)
    {
        // Byte 0 holds the flag and bytes 1 to 3 stay zero; bytes 4 to 11 hold the timestamp for a
        // disabled entry and stay zero for an enabled one.
        var state = new byte[12];
        state[0] = enabled ? (byte)0x02 : (byte)0x03;
        if (!enabled)
        {
            // The 8-byte FILETIME fills offsets 4 to 11 exactly, so the copy never runs past the
            // 12-byte buffer.
            var timestamp = BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc());
            Buffer.BlockCopy(timestamp, 0, state, 4, timestamp.Length);
        }

        return state;
    }

    /// <summary>Vérifie que l'entrée existe encore avant d'écrire StartupApproved.</summary>
    private static bool SourceStillExists(StartupItem item)
    {
        if (item.Source == StartupItemSource.StartupFolder)
            return File.Exists(item.Command);

        try
        {
            var subKey = item.Source == StartupItemSource.RegistryRunOnce
                ? @"Software\Microsoft\Windows\CurrentVersion\RunOnce"
                : @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Only the current-user hive is probed, and the view follows the same "Registry32"
            // marker as the category choice.
            var view = item.Location.Contains("Registry32", StringComparison.OrdinalIgnoreCase)
                ? RegistryView.Registry32 : RegistryView.Registry64;

            using var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            using var key = hive.OpenSubKey(subKey);
            // The value only has to exist; its content is not inspected.
            return key?.GetValue(item.Name) is not null;
        }
        catch
        {
            return false;
        }
    }
}
