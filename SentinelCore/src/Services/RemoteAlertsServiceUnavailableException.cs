namespace Sentinel.Core.Services;

/// <summary>Le Service Sentinel ne peut pas diffuser d'alerte distante.</summary>
public sealed class RemoteAlertsServiceUnavailableException : Exception
{
    /// <summary>
    /// Carries only a message and an optional inner exception, with no failure kind.
    /// </summary>
    public RemoteAlertsServiceUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
