namespace Monitoring
{
    /// <summary>
    /// Lifecycle states in order, with None as the default value.
    /// </summary>
    internal enum ServiceState
    {
        None,
        Pending,
        Active,
        Suspended,
        Resuming,
        Stopping,
        Terminated
    }
}
