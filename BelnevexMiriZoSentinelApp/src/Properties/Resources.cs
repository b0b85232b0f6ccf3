namespace Belnevex.MiriZo.Sentinel.App.Properties
{
    /// <summary>
    /// The tray's status texts: the status names of the configurator and the portal messages of
    /// the service.
    /// </summary>
    internal static class Resources
    {
        internal const string ConnectingPrimaryText = "Trying to connect to the portal...";
        internal const string ConnectingSecondaryText = PortalConstants.ConnectingMessage;
        internal const string SuccessPrimaryText = "Connected";
        internal const string SuccessSecondaryText = PortalConstants.ConnectedMessage;
        internal const string DataReceivedPrimaryText = "Connected";
        internal const string DataReceivedSecondaryText = PortalConstants.ConnectedMessage;
        internal const string WarningPrimaryText = "Warning";
        internal const string CredentialsMissingPrimaryText = "Missing login credentials";
        internal const string CredentialsMissingSecondaryText = PortalConstants.MissingCredentialsMessage;
        internal const string AuthenticationFailurePrimaryText = "Authentication failure";
        internal const string AuthenticationFailureSecondaryText = PortalConstants.AuthenticationFailureMessage;
        internal const string RejectedPrimaryText = "Rejected by the portal";
    }
}
