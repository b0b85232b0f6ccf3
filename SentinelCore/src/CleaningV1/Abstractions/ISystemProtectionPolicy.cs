namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>Protection policy — the single safety authority for the cleanup product.</summary>
public interface ISystemProtectionPolicy
{
    /// <summary>True => path may never be cleaned regardless of category.</summary>
    bool IsHardProtected(string fullPath);

    /// <summary>True => candidate inside an app-private data area.</summary>
    bool IsSensitiveUserArea(string fullPath);

    /// <summary>Entries skipped during enumeration, exposed for diagnostics/tests.</summary>
    IReadOnlyList<string> GetSkippedDuringEnumeration();
}
