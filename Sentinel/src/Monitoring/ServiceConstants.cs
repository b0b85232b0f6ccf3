namespace Monitoring
{
    /// <summary>
    /// Fixed identifiers and texts of the service as plain constants.
    /// </summary>
    public static class ServiceConstants
    {
        public const string ServiceId = "BelnevexSentinel";

        public const string DisplayName = "Belnevex Sentinel";

        public const string Description = "Belnevex Sentinel (remote agent)";
    }
}
