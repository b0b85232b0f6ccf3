namespace Sentinel.Core.Startup;

/// <summary>
/// Politique de décision centralisée pour Administrateur et le Service Sentinel.
/// </summary>
public static class StartupAdminPolicy
{
    /// <summary>
    /// Reason keys returned by ServiceRefusal; null means no refusal.
    /// </summary>
    public const string RefusalService = "service";
    public const string RefusalRunOnce = "runonce";
    public const string RefusalProtected = "protected";
    public const string RefusalNotMachine = "not-machine";

    /// <summary>
    /// True si la désactivation passe obligatoirement par le Service Sentinel :
    /// élément de tous les utilisateurs, ou tâche qui s’exécute avec privilèges
    /// élevés dans le contexte utilisateur.
    /// </summary>
    public static bool NeedsService(StartupItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Services are excluded first, so a service never needs the helper whatever its scope or
        // elevation.
        return item.Source != StartupItemSource.Service
            && (item.Scope == StartupItemScope.AllUsers || item.RequiresAdministrator);
    }

    /// <summary>
    /// Constatation indépendante des réglages : null si la désactivation via le
    /// Service est probablement autorisée, sinon une clé de raison.
    /// </summary>
    public static string? ServiceRefusal(StartupItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Checks run in this order, so a RunOnce entry is refused as "runonce" before its scope is
        // checked.
        if (item.Source == StartupItemSource.Service)
        {
            return RefusalService;
        }

        if (item.Source == StartupItemSource.RegistryRunOnce)
        {
            return RefusalRunOnce;
        }

        // Scheduled tasks pass whatever their scope; other sources must be all-users entries to go
        // through the service.
        if (item.Source != StartupItemSource.ScheduledTask && item.Scope != StartupItemScope.AllUsers)
        {
            return RefusalNotMachine;
        }

        // Protection is checked last, so the "protected" key appears only for items that passed
        // the source and scope checks.
        return StartupOptimizationService.IsProtected(item) ? RefusalProtected : null;
    }
}

/// <summary>
/// Clés de raison stables portées par les évaluations.
/// </summary>
public static class StartupOptimizationReasons
{
    public const string AllUsers = "UI.Startup.Reason.AllUsers";
    public const string MissingPath = "UI.Startup.Reason.MissingPath";
    public const string MissingTaskPath = "UI.Startup.Reason.MissingTaskPath";
    public const string Sentinel = "UI.Startup.Reason.Sentinel";
    public const string Security = "UI.Startup.Reason.Security";
    public const string Hardware = "UI.Startup.Reason.Hardware";
    public const string Vpn = "UI.Startup.Reason.Vpn";
    public const string FileSync = "UI.Startup.Reason.FileSync";
    public const string Protected = "UI.Startup.Reason.Protected";
    public const string InsideWindows = "UI.Startup.Reason.InsideWindows";
    public const string OptionalImpact = "UI.Startup.Reason.OptionalImpact";
    public const string OptionalMedium = "UI.Startup.Reason.OptionalMedium";
    public const string ImpactUnknown = "UI.Startup.Reason.ImpactUnknown";
    public const string ImpactUnrecognized = "UI.Startup.Reason.ImpactUnrecognized";
    public const string ImpactMedium = "UI.Startup.Reason.ImpactMedium";
    public const string ImpactLow = "UI.Startup.Reason.ImpactLow";
    public const string Service = "UI.Startup.Reason.Service";
    public const string TaskAdministrator = "UI.Startup.Reason.TaskAdministrator";

    /// <summary>
    /// Lists every reason key declared above; a new key must be added here too.
    /// </summary>
    public static readonly string[] All =
    [
        AllUsers, MissingPath, MissingTaskPath, Sentinel, Security, Hardware, Vpn, FileSync,
        Protected, InsideWindows, OptionalImpact, OptionalMedium, ImpactUnknown,
        ImpactUnrecognized, ImpactMedium, ImpactLow, Service, TaskAdministrator
    ];
}
