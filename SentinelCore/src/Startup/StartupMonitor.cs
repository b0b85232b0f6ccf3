/*
 * Gathers a read-only list of programs that start with Windows: the Run and RunOnce registry
 * values in both hives and both registry views, the per-user and all-users Startup folders, and
 * optionally logon or boot scheduled tasks and automatic services. ReadSnapshot calls each reader
 * in turn. Each reader appends to a shared item list and a shared error list, and catches its own
 * failures so one source cannot end the scan. Every entry goes through AddItem, which expands the
 * command, finds the executable, reads its publisher and builds a SHA-256 id. ReadSnapshot then
 * drops entries with duplicate ids and sorts the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Sentinel.Core.Startup;

/// <summary>
/// Lit uniquement les sources de démarrage de Windows. Il n'enregistre rien
/// dans le Registre et ne demande aucun privilège administrateur. Une erreur
/// d'accès ne bloque pas le reste du scan.
/// </summary>
public sealed class StartupMonitor
{
    /// <summary>
    /// Paths are relative to the hive root, so the same constant serves both HKCU and HKLM.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    /// <summary>
    /// Holds the disabled/enabled markers, with one subkey per category: Run, Run32 or
    /// StartupFolder, as chosen in ReadApprovedState.
    /// </summary>
    private const string StartupApprovedRoot =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    /// <summary>
    /// Fixed at construction, so one instance either always or never scans tasks and services.
    /// </summary>
    private readonly bool _includeSystemSources;
    private readonly IScheduledTaskSource _tasks;
    private readonly IAutoServiceSource _services;

    /// <summary>
    /// Prefixes the Location of task and service items, which lets callers tell these items apart
    /// from registry paths and folder paths.
    /// </summary>
    public const string TaskLocationPrefix = "Task Scheduler: ";
    public const string ServiceLocationPrefix = "Service: ";

    /// <summary>
    /// Construit un témoin des démarrages. <paramref name="includeTasksAndServices"/>
    /// ajoute les tâches planifiées et les services au démarrage automatique à
    /// la liste, en plus des sources classiques (Registre, dossier Startup).
    /// <paramref name="tasks"/> et <paramref name="services"/> permettent de
    /// fournir des sources fictives en test, sans jamais toucher au système
    /// réel ; par défaut elles sont lues en direct.
    /// </summary>
    public StartupMonitor(
        bool includeTasksAndServices = false,
        IScheduledTaskSource? tasks = null,
        IAutoServiceSource? services = null)
    {
        _includeSystemSources = includeTasksAndServices;
        // The default task source is a shared instance, while each monitor gets its own
        // registry-backed service source.
        _tasks = tasks ?? TaskSchedulerSource.Shared;
        _services = services ?? new RegistryAutoServiceSource();
    }

    /// <summary>
    /// Lit les programmes qui démarrent avec Windows : les entrées Run et
    /// RunOnce, l'état désactivé/activé lu dans <c>StartupApproved</c>, et les
    /// programmes du dossier Démarrage de l'utilisateur et de tous les
    /// utilisateurs. Si <c>includeTasksAndServices</c> est actif à la
    /// construction, les tâches planifiées et les services s'ajoutent aussi.
    /// Ne renvoie qu'un instantané immuable.
    /// </summary>
    public StartupScanResult ReadSnapshot()
    {
        // Both lists are filled in place by every reader below, in call order.
        var items = new List<StartupItem>();
        var errors = new List<StartupScanError>();

        // HKCU is read in both views, and the 64-bit view is read first. Entries that come out
        // identical in both views (same scope, source, name and command) get the same id, so the
        // 64-bit copy is the one kept after grouping.
        ReadRegistryView(RegistryHive.CurrentUser, RegistryView.Registry64,
            StartupItemScope.CurrentUser, items, errors);
        ReadRegistryView(RegistryHive.CurrentUser, RegistryView.Registry32,
            StartupItemScope.CurrentUser, items, errors);
        ReadRegistryView(RegistryHive.LocalMachine, RegistryView.Registry64,
            StartupItemScope.AllUsers, items, errors);
        ReadRegistryView(RegistryHive.LocalMachine, RegistryView.Registry32,
            StartupItemScope.AllUsers, items, errors);
        ReadStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            StartupItemScope.CurrentUser, items, errors);
        ReadStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            StartupItemScope.AllUsers, items, errors);
        if (_includeSystemSources)
        {
            ReadScheduledTasks(items, errors);
            ReadAutoServices(items, errors);
        }

        // Grouping by id keeps the first occurrence in reading order. Sorting is by name ignoring
        // case, then by the enum order of scope and then of source.
        var orderedItems = items.GroupBy(item => item.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Scope)
            .ThenBy(item => item.Source)
            .ToArray();

        // DateTime.Now records local time, not UTC.
        return new StartupScanResult(DateTime.Now, orderedItems, errors.ToArray());
    }

    private static void ReadRegistryView(
        RegistryHive hive,
        RegistryView view,
        StartupItemScope scope,
        ICollection<StartupItem> items,
        ICollection<StartupScanError> errors)
    {
        // This outer catch covers OpenBaseKey. Run and RunOnce each catch their own errors, so a
        // failure on Run still lets RunOnce be read.
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            ReadRegistryKey(baseKey, hive, view, scope, RunKey,
                StartupItemSource.RegistryRun, items, errors);
            ReadRegistryKey(baseKey, hive, view, scope, RunOnceKey,
                StartupItemSource.RegistryRunOnce, items, errors);
        }
        catch (Exception exception)
        {
            // N'importe quelle valeur / sous-clé peut être refusée sans
            // privilège : on consigne l'erreur, le reste du scan continue.
            errors.Add(new StartupScanError($"{hive}/{view}", Describe(exception)));
        }
    }

    private static void ReadRegistryKey(
        RegistryKey baseKey,
        RegistryHive hive,
        RegistryView view,
        StartupItemScope scope,
        string keyPath,
        StartupItemSource source,
        ICollection<StartupItem> items,
        ICollection<StartupScanError> errors)
    {
        // Used both as the item's Location and as the prefix of any error reported for this key.
        string location = $"{hive}/{view}/{keyPath}";
        try
        {
            using var runKey = baseKey.OpenSubKey(keyPath, writable: false);
            // A key that does not exist is normal and is not reported as an error.
            if (runKey is null)
            {
                return;
            }

            // The approval markers are always read from the 64-bit view of the same hive. For the
            // 32-bit view, ReadApprovedState switches to the Run32 subkey instead of switching
            // views.
            using var approvedBase = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            foreach (string valueName in runKey.GetValueNames())
            {
                // DoNotExpandEnvironmentNames returns REG_EXPAND_SZ text as stored, so expansion
                // happens once, in AddItem. Non-string values such as REG_MULTI_SZ or binary data
                // fail the pattern and are reported.
                if (runKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string command
                    || string.IsNullOrWhiteSpace(command))
                {
                    errors.Add(new StartupScanError(
                        location + "/" + valueName, "Valeur de démarrage absente ou non textuelle."));
                    continue;
                }

                // A failure to read the marker is recorded, but the item is still added with an
                // unknown enabled state.
                ApprovedState approved = ReadApprovedState(approvedBase, source, view, valueName);
                if (approved.Error is not null)
                {
                    errors.Add(new StartupScanError(
                        location + "/" + valueName + "/StartupApproved", approved.Error));
                }

                // An empty value name is the key's default value, so it gets a readable label
                // instead of an empty name.
                AddItem(items, string.IsNullOrWhiteSpace(valueName) ? "(valeur par défaut)" : valueName,
                    command, scope, source, location, ResolveEnabled(approved));
            }
        }
        catch (Exception exception)
        {
            errors.Add(new StartupScanError(location, Describe(exception)));
        }
    }

    private static ApprovedState ReadApprovedState(
        RegistryKey baseKey,
        StartupItemSource source,
        RegistryView view,
        string valueName)
    {
        // RunOnce entries share the Run or Run32 category with Run entries, because only
        // StartupFolder is told apart by source.
        string category = source == StartupItemSource.StartupFolder
            ? "StartupFolder"
            : view == RegistryView.Registry32 ? "Run32" : "Run";
        try
        {
            using RegistryKey? approvedKey = baseKey.OpenSubKey(
                StartupApprovedRoot + @"\" + category, writable: false);
            // A missing key, a missing value, a non-binary value or an empty byte array all count
            // as having no marker.
            if (approvedKey?.GetValue(valueName) is not byte[] payload || payload.Length == 0)
            {
                return new ApprovedState(HasMarker: false, IsEnabled: null, Error: null);
            }

            // Only the first byte is checked: 2 means enabled, 3 means disabled, and any other
            // value leaves a marker with an unknown state.
            bool? enabled = payload[0] switch
            {
                2 => true,
                3 => false,
                _ => null,
            };
            return new ApprovedState(HasMarker: true, IsEnabled: enabled, Error: null);
        }
        catch (Exception exception)
        {
            // Unlike the reader methods, this one returns the error to its caller instead of
            // adding it to a list, so the caller can attach the value name to it.
            return new ApprovedState(HasMarker: false, IsEnabled: null, Error: Describe(exception));
        }
    }

    private static void ReadStartupFolder(
        string? folderPath,
        StartupItemScope scope,
        ICollection<StartupItem> items,
        ICollection<StartupScanError> errors)
    {
        // GetFolderPath can return an empty string when the folder is not defined, and that case
        // is skipped silently.
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return;
        }

        try
        {
            if (!Directory.Exists(folderPath))
            {
                return;
            }

            // Per-user folder markers live under HKCU and all-users folder markers under HKLM,
            // always in the 64-bit view.
            RegistryHive approvedHive = scope == StartupItemScope.CurrentUser
                ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
            using var approvedBase = RegistryKey.OpenBaseKey(approvedHive, RegistryView.Registry64);
            // Only files are listed, not subfolders. If enumeration throws partway, the items
            // already added stay and the catch below records the folder.
            foreach (string filePath in Directory.EnumerateFiles(folderPath))
            {
                string fileName = Path.GetFileName(filePath);
                // This is the folder's shell settings file, not a program.
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Folder markers are keyed by the full file name with its extension, while the
                // displayed name drops the extension.
                ApprovedState approved = ReadApprovedState(
                    approvedBase, StartupItemSource.StartupFolder,
                    RegistryView.Registry64, fileName);
                if (approved.Error is not null)
                {
                    errors.Add(new StartupScanError(
                        folderPath + "/" + fileName + "/StartupApproved", approved.Error));
                }

                // The file path itself is the command, so for a .lnk shortcut the executable path
                // is the shortcut and not its target.
                AddItem(items, Path.GetFileNameWithoutExtension(filePath), filePath, scope,
                    StartupItemSource.StartupFolder, folderPath, ResolveEnabled(approved));
            }
        }
        catch (Exception exception)
        {
            errors.Add(new StartupScanError(folderPath, Describe(exception)));
        }
    }

    /// <summary>
    /// Ajoute les tâches planifiées qui se déclenchent à l'ouverture de
    /// session ou au démarrage de Windows, hors tâches internes à Windows.
    /// Une tâche dont l'exécutable manque reste listée avec son chemin.
    /// </summary>
    private void ReadScheduledTasks(
        ICollection<StartupItem> items,
        ICollection<StartupScanError> errors)
    {
        try
        {
            string systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            foreach (ScheduledTaskInfo task in _tasks.ReadAll())
            {
                // A task is kept only if it has a logon or boot trigger and names an executable.
                // Tasks with other triggers are skipped without an error.
                if (!(task.OnLogon || task.OnBoot) || string.IsNullOrWhiteSpace(task.Executable))
                {
                    continue;
                }

                // The path is expanded here so that the Windows-folder check compares real paths.
                string expanded = Environment.ExpandEnvironmentVariables(task.Executable.Trim());
                if (RegistryAutoServiceSource.IsInsideWindows(expanded, systemRoot))
                {
                    // Une tâche Windows interne ne se désactive pas au même
                    // titre qu'un logiciel lancé au démarrage.
                    continue;
                }
                // Quotes are added only when the path has a space and is not already quoted, so
                // that ExtractExecutablePath takes the whole path. For example, C:\Program
                // Files\App\a.exe becomes "C:\Program Files\App\a.exe".
                string quoted = expanded.StartsWith('"') || !expanded.Contains(' ')
                    ? expanded : "\"" + expanded + "\"";
                string command = string.IsNullOrWhiteSpace(task.Arguments)
                    ? quoted
                    : quoted + " " + task.Arguments.Trim();

                // Tasks with no user id, or with another user's id, are counted as AllUsers.
                StartupItemScope scope = IsCurrentUser(task.UserId)
                    ? StartupItemScope.CurrentUser : StartupItemScope.AllUsers;
                // Changing such a task is flagged as needing elevation when it runs with highest
                // privileges or belongs to all users.
                AddItem(items, task.Name, command, scope, StartupItemSource.ScheduledTask,
                    TaskLocationPrefix + task.Path, enabled: task.Enabled,
                    requiresAdministrator: task.HighestPrivileges || scope == StartupItemScope.AllUsers);
            }
        }
        catch (Exception exception)
        {
            errors.Add(new StartupScanError("Task Scheduler", Describe(exception)));
        }
    }

    /// <summary>
    /// Ajoute les services dont le démarrage est automatique.
    /// </summary>
    private void ReadAutoServices(
        ICollection<StartupItem> items,
        ICollection<StartupScanError> errors)
    {
        try
        {
            foreach (AutoServiceInfo service in _services.ReadAll())
            {
                // Services are always all-users, always reported as enabled and always flagged as
                // needing administrator rights. A delayed start is shown only as a suffix on the
                // location.
                AddItem(items, service.DisplayName, service.ImagePath, StartupItemScope.AllUsers,
                    StartupItemSource.Service,
                    ServiceLocationPrefix + service.Key + (service.DelayedStart ? " (delayed)" : string.Empty),
                    enabled: true,
                    requiresAdministrator: true);
            }
        }
        catch (Exception exception)
        {
            errors.Add(new StartupScanError("Services", Describe(exception)));
        }
    }

    /// <summary>
    /// Matches a bare account name, or a qualified DOMAIN\name form, against Environment.UserName,
    /// ignoring case.
    /// </summary>
    private static bool IsCurrentUser(string? userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }

        string current = Environment.UserName;
        string normalized = userId.Trim();
        return normalized.Equals(current, StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("\\" + current, StringComparison.OrdinalIgnoreCase);
    }

    private static void AddItem(
        ICollection<StartupItem> items,
        string name,
        string command,
        StartupItemScope scope,
        StartupItemSource source,
        string location,
        bool? enabled,
        bool requiresAdministrator = false)
    {
        // Développer les variables d'environnement (ex. %AppData%) avant de
        // récupérer l'exécutable ou d'afficher le chemin.
        string resolvedCommand = Environment.ExpandEnvironmentVariables(command.Trim());
        // The existence check runs only for fully qualified paths. A bare name such as rundll32
        // gives null, not false, because it depends on the search path.
        string? executablePath = ExtractExecutablePath(resolvedCommand);
        bool? executableExists = executablePath is not null && Path.IsPathFullyQualified(executablePath)
            ? File.Exists(executablePath)
            : null;
        string? publisher = ReadPublisher(executablePath, executableExists);

        // The location is left out of the id, so the same command in both registry views gets one
        // id. Changing the name, command, scope or source changes the id.
        string stableKey = string.Join("\n", scope, source, name.Trim(), resolvedCommand);
        // This gives 64 lowercase hex characters.
        string id = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(stableKey)))
            .ToLowerInvariant();

        // Seules les entrées Run / RunOnce du Registre comptent comme
        // démarrage installé pour la mesure d'impact.
        bool installedAutostart =
            source is StartupItemSource.RegistryRun or StartupItemSource.RegistryRunOnce;
        // A null result leaves the level Unknown and the CPU, disk and time fields null.
        StartupImpactMeasurement? impact = StartupImpactReader.Resolve(
            executablePath, resolvedCommand, installedAutostart);

        items.Add(new StartupItem(
            id,
            name.Trim(),
            resolvedCommand,
            executablePath,
            executableExists,
            publisher,
            scope,
            source,
            location,
            enabled,
            impact?.Level ?? StartupImpactLevel.Unknown,
            impact?.CpuMilliseconds,
            impact?.DiskBytes,
            impact?.MeasuredAt)
        {
            RequiresAdministrator = requiresAdministrator,
        });
    }

    private static string? ReadPublisher(string? executablePath, bool? executableExists)
    {
        // Only existing .exe files are read. Scripts, shortcuts and unresolved paths return no
        // publisher.
        if (executableExists != true || string.IsNullOrWhiteSpace(executablePath)
            || !executablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            string? publisher = FileVersionInfo.GetVersionInfo(executablePath).CompanyName;
            return string.IsNullOrWhiteSpace(publisher) ? null : publisher.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static string? ExtractExecutablePath(string command)
    {
        string trimmed = command.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // A quoted command returns the text between the first two quotes. An unclosed quote, or
        // "", gives null.
        if (trimmed[0] == '"')
        {
            int end = trimmed.IndexOf('"', startIndex: 1);
            return end > 1 ? trimmed.Substring(1, end - 1) : null;
        }

        // The extensions are tried in list order, and each is searched for at its first
        // occurrence. For example, C:\Program Files\App\app.exe --min gives C:\Program
        // Files\App\app.exe, so spaces in unquoted paths are kept.
        foreach (string extension in new[] { ".exe", ".com", ".bat", ".cmd", ".lnk" })
        {
            int extensionIndex = trimmed.IndexOf(extension, StringComparison.OrdinalIgnoreCase);
            if (extensionIndex >= 0)
            {
                return trimmed.Substring(0, extensionIndex + extension.Length);
            }
        }

        // With no known extension, the path ends at the first space. For example, rundll32
        // shell32.dll gives rundll32.
        int space = trimmed.IndexOf(' ');
        return space > 0 ? trimmed.Substring(0, space) : trimmed;
    }

    /// <summary>
    /// Un marqueur StartupApproved pour cette entrée l'emporte ; en l'absence de
    /// marqueur, Windows lance l'entrée. Sans lecture fiable du marqueur,
    /// l'état reste inconnu.
    /// </summary>
    private static bool? ResolveEnabled(ApprovedState state)
    {
        // A read error overrides everything, so the state is unknown (null).
        if (state.Error is not null)
        {
            return null;
        }

        // A marker whose first byte is neither 2 nor 3 also yields null here.
        return state.HasMarker ? state.IsEnabled : true;
    }

    private static string Describe(Exception exception)
    {
        // GetBaseException unwraps to the innermost exception, so the message names the real cause
        // rather than a wrapper.
        Exception root = exception.GetBaseException();
        return root.GetType().Name + ": " + root.Message;
    }

    /// <summary>
    /// Carries the result of a marker lookup. HasMarker is false both when there is no marker and
    /// when reading failed, so check Error first.
    /// </summary>
    private readonly record struct ApprovedState(
        bool HasMarker,
        bool? IsEnabled,
        string? Error);
}

/// <summary>Instantané d'un scan ; immuable et partageable sans lock.</summary>
public sealed record StartupScanResult(
    DateTime Timestamp,
    IReadOnlyList<StartupItem> Items,
    IReadOnlyList<StartupScanError> Errors);
