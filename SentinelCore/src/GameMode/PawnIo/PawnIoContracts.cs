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

/// <summary>
/// Reads the PawnIO kernel driver's service: present means Available, absent NotInstalled; a
/// service manager that cannot be asked (off Windows) gives Unknown.
/// </summary>
public sealed class PawnIoAvailabilitySource : IPawnIoAvailabilitySource
{
    public PawnIoAvailabilityInfo CheckAvailability()
    {
        try
        {
            using var service = new System.ServiceProcess.ServiceController("PawnIO");
            _ = service.Status;
            return new(PawnIoAvailabilityStatus.Available);
        }
        catch (InvalidOperationException)
        {
            return new(PawnIoAvailabilityStatus.NotInstalled);
        }
        catch (Exception exception) when (exception is PlatformNotSupportedException or System.ComponentModel.Win32Exception or DllNotFoundException)
        {
            return new(PawnIoAvailabilityStatus.Unknown);
        }
    }
}
