/*
 * Lists scheduled tasks through the late-bound Task Scheduler COM service and can enable or
 * disable one by its path. ReadAll opens a connection and walks the folder tree from the root,
 * skipping the Microsoft subtree, and turns each task into a ScheduledTaskInfo. It keeps the list
 * for 60 seconds under a lock. Invalidate and a successful TrySetEnabled clear that cache so the
 * next read rebuilds it. Every public call opens its own connection through Connect. Exists and
 * TrySetEnabled return false on the failures they catch, while ReadAll lets errors propagate.
 */
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

namespace Sentinel.Core.Startup;

/// <summary>
/// Source des tâches planifiées via l’automation Planificateur de tâches
/// (<c>Schedule.Service</c>). La liaison est tardive pour ne pas introduire de
/// référence d’assemblage d’interop : les appels se lient au runtime.
/// </summary>
public sealed class TaskSchedulerSource : IScheduledTaskSource
{
    /// <summary>Source processus par défaut, vue de l’UI et des actions.</summary>
    public static TaskSchedulerSource Shared { get; } = new();

    // L’inventaire se reconstitue sur une connexion COM réelle : il est gardé
    // en cache pour ne pas refaire le parcours à chaque lecture.
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Flag passed to GetTasks so hidden tasks are included in the inventory.
    /// </summary>
    private const int TaskEnumHidden = 1;
    private const int TriggerBoot = 8;
    private const int TriggerLogon = 9;
    private const int ActionExec = 0;
    private const int RunLevelHighest = 1;
    /// <summary>
    /// Compared with a COMException's HResult to replace the generic message with an explicit
    /// access-denied text.
    /// </summary>
    private const int AccessDenied = unchecked((int)0x80070005);

    /// <summary>
    /// Guards _cache and _cachedAtUtc together; a null _cache means the next ReadAll must rebuild.
    /// </summary>
    private readonly object _sync = new();

    private IReadOnlyList<ScheduledTaskInfo>? _cache;
    private DateTime _cachedAtUtc;

    public IReadOnlyList<ScheduledTaskInfo> ReadAll()
    {
        lock (_sync)
        {
            // Example: a list built at 10 s is returned from the cache at 69 s (59 < 60) and
            // rebuilt at 70 s.
            if (_cache is not null && DateTime.UtcNow - _cachedAtUtc < CacheLifetime)
                return _cache;

            var service = Connect();
            var tasks = new List<ScheduledTaskInfo>();
            Walk(service.GetFolder("\\"), tasks);
            // The timestamp is taken after the walk, so the lifetime counts from the end of the
            // rebuild; every caller shares this same list instance.
            _cache = tasks;
            _cachedAtUtc = DateTime.UtcNow;
            return tasks;
        }
    }

    public void Invalidate()
    {
        lock (_sync) _cache = null;
    }

    public bool Exists(string taskPath)
    {
        try
        {
            dynamic service = Connect();
            // A COMException from the lookup or the connection gives false; an
            // InvalidOperationException from Connect is not caught here.
            return service.GetFolder("\\").GetTask(taskPath) is not null;
        }
        catch (COMException)
        {
            // Service indisponible / chemin invalide : pas d’entrée nette.
            return false;
        }
    }

    public bool TrySetEnabled(string taskPath, bool enabled, out string? error)
    {
        error = null;
        try
        {
            dynamic service = Connect();
            dynamic task = service.GetFolder("\\").GetTask(taskPath);
            task.Enabled = enabled;
            // The cached list still holds the old Enabled value, so it is dropped.
            lock (_sync) _cache = null;
            return true;
        }
        catch (COMException exception)
        {
            error = exception.HResult == AccessDenied
                ? "accès refusé : seule une session administrateur peut modifier cette tâche"
                : exception.Message.Trim();
            return false;
        }
        catch (Exception exception) when (exception is RuntimeBinderException or InvalidOperationException)
        {
            error = exception.Message.Trim();
            return false;
        }
    }

    private static dynamic Connect()
    {
        // GetTypeFromProgID returns null when the ProgID is unknown, which becomes the exception
        // below.
        var type = Type.GetTypeFromProgID("Schedule.Service")
                   ?? throw new InvalidOperationException("Planificateur de tâches indisponible.");
        dynamic service = Activator.CreateInstance(type)!;
        service.Connect();
        return service;
    }

    // Le dossier « Microsoft » et ses enfants sont des tâches système : les lire
    // coûte sans jamais produire de ligne exploitable.
    private static void Walk(dynamic folder, List<ScheduledTaskInfo> tasks)
    {
        string folderPath = folder.Path;
        // Returning before enumeration skips the folder's tasks and all of its subfolders.
        if (IsMicrosoftFolder(folderPath))
            return;

        // Each task is read in its own try block, so one failing task does not abort the whole
        // walk.
        foreach (object item in (System.Collections.IEnumerable)folder.GetTasks(TaskEnumHidden))
        {
            try
            {
                tasks.Add(ReadTask(item));
            }
            catch (Exception exception) when (exception is COMException or RuntimeBinderException)
            {
                // Tâche disparue entre l’énumération et sa lecture : elle n’existe plus.
            }
        }

        // Depth-first recursion, so a folder's tasks come before those of its subfolders.
        foreach (object child in (System.Collections.IEnumerable)folder.GetFolders(0))
            Walk(child, tasks);
    }


    /// <summary>
    /// Example: "\Microsoft" and "\microsoft\Windows" match, but "\MicrosoftEdge" does not, because
    /// the separator is required.
    /// </summary>
    internal static bool IsMicrosoftFolder(string folderPath)
        => folderPath.Equals(@"\Microsoft", StringComparison.OrdinalIgnoreCase)
           || folderPath.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase);

    private static ScheduledTaskInfo ReadTask(dynamic task)
    {
        dynamic definition = task.Definition;

        bool logon = false;
        bool boot = false;
        // Flags are OR'd across all triggers, so one matching trigger is enough.
        foreach (dynamic trigger in (System.Collections.IEnumerable)definition.Triggers)
        {
            int type = (int)trigger.Type;
            logon |= type == TriggerLogon;
            boot |= type == TriggerBoot;
        }

        string? launched = null;
        string? arguments = null;
        foreach (dynamic action in (System.Collections.IEnumerable)definition.Actions)
        {
            // Only the first exec action is kept; if there is none, launched and arguments stay
            // null.
            if ((int)action.Type == ActionExec)
            {
                launched = (string?)action.Path;
                arguments = (string?)action.Arguments;
                break;
            }
        }

        dynamic principal = definition.Principal;
        string? userId = principal.UserId;
        int runLevel = (int)principal.RunLevel;
        string taskPath = task.Path;
        string name = task.Name;
        bool enabled = task.Enabled;

        return new ScheduledTaskInfo(taskPath, name, enabled, launched, arguments,
            userId, runLevel == RunLevelHighest, logon, boot);
    }
}
