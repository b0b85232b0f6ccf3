namespace Sentinel.Core.Settings;

/// <summary>
/// Preferences of the interactive user. StartupPage is one of Accueil, Dashboard, Monitoring,
/// Diagnostic and GameMode; DisplayName is empty for an anonymous user.
/// </summary>
public sealed record SentinelUserSettings(string? StartupPage, string? DisplayName, bool StartTrayWithWindows)
{
    public static SentinelUserSettings Default { get; } = new("Accueil", string.Empty, false);
}

/// <summary>
/// The tray's entry under the user's Run key; ExecutablePath is read from Command.
/// </summary>
public sealed record TrayStartupRegistration(bool Enabled, string? ExecutablePath, string? Command);

/// <summary>
/// Error is a short code ("no-files", "io", "invalid-archive"…); Files lists the setting files
/// exported or staged.
/// </summary>
public sealed record SentinelSettingsArchiveResult(bool Success, string? Error, IReadOnlyList<string> Files)
{
    public static SentinelSettingsArchiveResult Fail(string code) => new(false, code, Array.Empty<string>());
}
