/*
 * Subscription handle holding the handler and its aggregator, contravariant in TMessage.
 */
using System;

namespace Belnevex.MiriZo.Sentinel.App.Models.Interfaces
{
    interface ISubscription<in TMessage> : IDisposable where TMessage : IMessage
    {
        Action<TMessage> Action { get; }
        IEventAggregator EventAggregator { get; }
    }
}
