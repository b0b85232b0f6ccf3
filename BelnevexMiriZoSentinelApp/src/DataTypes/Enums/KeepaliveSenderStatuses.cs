/*
 * States of the keepalive sender held in IContext.Status; AppContext maps each one to an icon and
 * message texts.
 */
namespace Belnevex.MiriZo.Sentinel.App.DataTypes.Enums
{
    enum KeepaliveSenderStatuses
    {
        Connecting,
        Success,
        Warning,
        CredentialsMissing,
        AuthenticationFailure,
        Rejected,
        DataReceived
    }
}
