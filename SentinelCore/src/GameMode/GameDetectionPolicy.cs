namespace Sentinel.Core.GameMode;

/// <summary>
/// Politique pure de détection de l'application au premier plan.
/// </summary>
public static class GameDetectionPolicy
{
    /// <summary>
    /// Thresholds used by callers: 3 stable observations, with up to 2 transient misses tolerated.
    /// </summary>
    public const int RequiredStableObservations = 3;
    public const int AllowedTransientMisses = 2;
    /// <summary>
    /// Fraction of the monitor area, so 0.90 means the window covers at least 90%.
    /// </summary>
    public const double MinimumMonitorCoverage = 0.90;
    public const int MinimumWidth = 800;
    public const int MinimumHeight = 600;

    private static readonly HashSet<string> BlockedExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "dwm", "sihost", "taskmgr", "cmd", "powershell", "pwsh", "conhost",
        "notepad", "regedit", "chrome", "msedge", "firefox", "opera", "brave", "discord",
        "slack", "teams", "ms-teams", "vlc", "spotify", "obs64", "obs32", "powerpnt",
        "steam", "steamwebhelper", "epicgameslauncher", "riotclientservices", "riotclientux",
        "battle.net", "eadesktop", "ealauncher", "ubisoftconnect", "upc", "goggalaxy",
        "rockstarlauncher", "launcherpatcher", "socialclubhelper",
        "applicationframehost", "searchhost", "startmenuexperiencehost", "shellexperiencehost",
        "textinputhost", "lockapp", "winlogon", "logonui", "eldevo sentinel",
        "eldevo.sentinel.service", "sentinel.tray", "eldevo.sentinel.tray",
        "dotnet", "msbuild", "vbcscompiler", "vstest.console", "testhost", "devenv", "nuget"
    };

    /// <summary>
    /// A null, blank or listed name counts as blocked, so an unknown process is never treated as a
    /// game.
    /// </summary>
    public static bool IsBlockedExecutable(string? executableName)
    {
        // Trimmed and stripped of its extension, so "Steam.exe" matches "steam" without regard to
        // case.
        var name = Path.GetFileNameWithoutExtension(executableName?.Trim() ?? string.Empty);
        if (string.IsNullOrWhiteSpace(name) || BlockedExecutables.Contains(name))
        {
            return true;
        }

        // Le jeu lui-même n'est jamais un launcher ; cette règle couvre les
        // variantes officielles récentes déjà connues et les futurs launchers.
        return new[] { "launcher", "updater", "installer", "setup", "crashpad", "webhelper" }
            .Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Évalue la seule géométrie/window styles de la fenêtre active.</summary>
    public static GameDetectionDecision EvaluateWindow(
        int width,
        int height,
        double monitorCoverage,
        bool isToolWindow,
        bool hasCaption,
        bool hasThickFrame)
    {
        if (width < MinimumWidth || height < MinimumHeight)
        {
            return GameDetectionDecision.Reject("fenetre_trop_petite");
        }

        // NaN or infinity is rejected explicitly, since NaN would fail the less-than test and slip
        // through.
        if (!double.IsFinite(monitorCoverage) || monitorCoverage < MinimumMonitorCoverage)
        {
            return GameDetectionDecision.Reject(
                $"couverture_moniteur_{monitorCoverage:P0}");
        }

        if (isToolWindow)
        {
            return GameDetectionDecision.Reject("fenetre_outil");
        }

        // Une grande fenêtre standard avec titre/cadre est une application,
        // même si elle vient d'être maximisée. Les jeux modernes pleine page
        // utilisent de préférence WS_POPUP + ressurfaçage borderless.
        if (hasCaption || hasThickFrame)
        {
            return GameDetectionDecision.Reject("grande_fenetre_standard");
        }

        // Coverage of 0.98 or more reads as true full screen; 0.90 up to 0.98 reads as near-full
        // borderless.
        return GameDetectionDecision.Accept(
            monitorCoverage >= 0.98
                ? "plein_ecran_ou_borderless"
                : "borderless_quasi_plein_ecran");
    }
}
