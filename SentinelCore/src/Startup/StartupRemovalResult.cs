namespace Sentinel.Core.Startup;

/// <summary>Résultat brut renvoyé par le Service Sentinel pour un opt-out demandé.</summary>
public sealed record StartupRemovalResult(
    string ItemName,
    StartupRemovalStatus Status,
    string Message)
{
    /// <summary>
    /// True only for the Removed status; every other status counts as not removed.
    /// </summary>
    public bool Removed => Status == StartupRemovalStatus.Removed;
}
