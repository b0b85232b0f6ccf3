/*
 * Holds records for a detected installed game, for one provider's scan outcome and for a combined
 * scan across providers, plus static helpers that put paths and executable names into a standard
 * form. A provider result counts as succeeded when its error list is empty. Normalize trims
 * whitespace and surrounding quotes, expands environment variables and resolves the result to a
 * full path, dropping trailing separators except on a bare root.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Sentinel.Core.GameLibrary;

public sealed record InstalledGame
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string[] ExecutableNames { get; init; } = [];
    public string? InstallDirectory { get; init; }
    public required string Provider { get; init; }
    public string? ProviderGameId { get; init; }
    public string? LauncherExecutable { get; init; }
    public bool IsInstalled { get; init; } = true;
    public DateTime LastDetectedUtc { get; init; }
    public GameLibraryConfidence Confidence { get; init; }
    public string? UserSid { get; init; }
    /// <summary>
    /// Keys compare case-insensitively, so "Source" and "source" address one entry.
    /// </summary>
    public Dictionary<string, string> Metadata { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record GameLibraryProviderResult(
    string Provider,
    DateTime StartedAtUtc,
    DateTime CompletedAtUtc,
    IReadOnlyList<InstalledGame> Games,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors)
{
    public bool Succeeded => Errors.Count == 0;
}

public sealed record GameLibraryScanResult(
    DateTime StartedAtUtc,
    DateTime CompletedAtUtc,
    IReadOnlyList<InstalledGame> Games,
    IReadOnlyList<GameLibraryProviderResult> ProviderResults,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors);

public static class GameLibraryPath
{
    public static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
            var root = Path.GetPathRoot(fullPath) ?? string.Empty;
            // A root such as "C:\" keeps its separator, because trimming it would leave "C:",
            // which Windows treats as drive-relative.
            return string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase)
                ? fullPath
                : fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // Any exception from expansion or resolution becomes null, the same result as blank
            // input.
            return null;
        }
    }

    public static string NormalizeExecutableName(string executableName)
    {
        // Only the final path segment is kept, so "C:\Games\app.exe" becomes "app.exe". An empty
        // name or one not ending in ".exe" throws instead.
        var fileName = Path.GetFileName(executableName.Trim());
        return string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? throw new ArgumentException("Un nom d'exécutable .exe valide est requis.", nameof(executableName))
            : fileName;
    }
}
