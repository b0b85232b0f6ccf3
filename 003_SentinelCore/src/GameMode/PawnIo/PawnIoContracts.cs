namespace Sentinel.Core.GameMode.PawnIo;

/// <summary>
/// Whether the PawnIO driver can be used; Unknown means the check was inconclusive.
/// </summary>
public enum PawnIoAvailabilityStatus
{
    Unknown,
    Available,
    NotInstalled
}

public sealed record PawnIoAvailabilityInfo(PawnIoAvailabilityStatus Status);

public sealed record PawnIoInstallResult(bool Success, string? Reason);

public interface IPawnIoAvailabilitySource
{
    PawnIoAvailabilityInfo CheckAvailability();
}
