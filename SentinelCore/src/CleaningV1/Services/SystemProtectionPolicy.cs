/*
 * Decides whether a path lies inside system locations that must not be touched, or inside personal
 * user folders that need extra care. Both root lists are built once in the constructor from the
 * machine's special folders and the current user's special folders. Each check normalizes the
 * candidate and every root to a full path without a trailing separator. It then tests for equality
 * or a separator-bounded prefix, ignoring case.
 */
namespace Sentinel.Core.CleaningV1.Services;

using System;
using System.Collections.Generic;
using System.IO;
using Sentinel.Core.CleaningV1.Abstractions;

public sealed class SystemProtectionPolicy : ISystemProtectionPolicy
{
    /// <summary>
    /// Windows, program, boot and recovery locations; this is also the list that
    /// GetSkippedDuringEnumeration hands out.
    /// </summary>
    private readonly List<string> _hardProtectedRoots;
    /// <summary>
    /// The current user's Documents, Desktop, Pictures, Videos, Music and Downloads folders.
    /// </summary>
    private readonly List<string> _sensitiveUserRoots;

    public SystemProtectionPolicy()
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // Root of the drive that holds Windows, falling back to C:\ if GetPathRoot returns null.
        string systemDrive = Path.GetPathRoot(windows) ?? "C:\\";

        _hardProtectedRoots = new List<string>
        {
            windows,
            Path.Combine(windows, "System32"),
            Path.Combine(windows, "SysWOW64"),
            Path.Combine(windows, "WinSxS"),
            Path.Combine(commonAppData, "Package Cache"),
            Path.Combine(systemDrive, "Windows", "System32", "DriverStore"),
            Path.Combine(commonAppData, "Microsoft", "Windows", "Start Menu"),
            Path.Combine(windows, "Installer"),
            programFiles,
            programFilesX86,
            Path.Combine(systemDrive, "System Volume Information"),
            Path.Combine(systemDrive, "Recovery"),
            Path.Combine(systemDrive, "EFI"),
            Path.Combine(systemDrive, "Boot"),
            Path.Combine(systemDrive, "bootmgr"),
        };

        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _sensitiveUserRoots = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            Path.Combine(userProfile, "Downloads"),
        };
    }

    public bool IsHardProtected(string fullPath)
    {
        string normalized = NormalizeForComparison(fullPath);
        foreach (string protectedRoot in _hardProtectedRoots)
        {
            string normalizedRoot = NormalizeForComparison(protectedRoot);
            // An unresolved special folder normalizes to an empty root, and without this skip it
            // would become a bare separator prefix matching unrelated paths.
            if (normalizedRoot.Length == 0)
                continue;

            if (IsUnderOrEqual(normalized, normalizedRoot))
                return true;
        }

        return false;
    }

    public bool IsSensitiveUserArea(string fullPath)
    {
        string normalized = NormalizeForComparison(fullPath);
        foreach (string sensitiveRoot in _sensitiveUserRoots)
        {
            string normalizedRoot = NormalizeForComparison(sensitiveRoot);
            if (normalizedRoot.Length == 0)
                continue;

            if (IsUnderOrEqual(normalized, normalizedRoot))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns a new copy, so callers cannot change the policy's own list.
    /// </summary>
    public IReadOnlyList<string> GetSkippedDuringEnumeration() => new List<string>(_hardProtectedRoots);

    /// <summary>
    /// The match is bounded by a separator: with root C:\Windows, the path C:\Windows\System32
    /// matches but C:\WindowsApps does not.
    /// </summary>
    private static bool IsUnderOrEqual(string candidate, string root)
    {
        if (candidate.Equals(root, StringComparison.OrdinalIgnoreCase))
            return true;

        // A separator is added only when it is missing, so the prefix never ends in a doubled one.
        string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;

        return candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty string for null or blank input, and callers skip such roots.
    /// </summary>
    private static string NormalizeForComparison(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        try
        {
            string full = Path.GetFullPath(path);
            // Trailing separators are trimmed, so C:\Temp\ and C:\Temp compare equal and the drive
            // root C:\ becomes C:.
            return full.TrimEnd(Path.DirectorySeparatorChar);
        }
        catch
        {
            // If GetFullPath throws on an invalid path, the raw text is compared, trimmed but
            // otherwise as given.
            return path.TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
