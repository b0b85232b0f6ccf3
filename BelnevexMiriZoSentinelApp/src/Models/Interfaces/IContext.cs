/*
 * Contract for application-wide state: the core engine reference and the current keepalive status
 * with its derived icon and texts. It also carries the event aggregator members inherited from
 * IEventAggregator.
 */
using Belnevex.MiriZo.Sentinel.App.DataTypes.Enums;
using Belnevex.MiriZo.Sentinel.Core;

namespace Belnevex.MiriZo.Sentinel.App.Models.Interfaces
{
    interface IContext : IEventAggregator
    {
        Sentinel.Core.Sentinel SentinelCoreEngine { get; set; }

        KeepaliveSenderStatuses Status { get; set; }

        IconStatuses Icon { get; }

        string WarningMessage { get; set; }

        string StatusPrimaryMessage { get; }

        string StatusSecondaryMessage { get; }
    }

}
