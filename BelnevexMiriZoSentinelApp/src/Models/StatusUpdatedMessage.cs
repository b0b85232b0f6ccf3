/*
 * Empty marker messages. Their type alone selects the subscribers in AppContext.Publish, which
 * keys on the type argument.
 */
using Belnevex.MiriZo.Sentinel.App.Models.Interfaces;
using Belnevex.MiriZo.Sentinel.Core;

namespace Belnevex.MiriZo.Sentinel.App.Models
{
    internal class StatusUpdatedMessage : IMessage
    {
    }

    internal class MediatorContentUpdatedMessage : IMessage
    {
    }
}
