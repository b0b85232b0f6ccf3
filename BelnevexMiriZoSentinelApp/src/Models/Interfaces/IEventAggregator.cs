/*
 * Publish/subscribe contract keyed by message type. Subscribe returns a handle for unsubscribing,
 * and ClearAllSubscriptions can keep the chosen message types.
 */
using System;

namespace Belnevex.MiriZo.Sentinel.App.Models.Interfaces
{
    interface IEventAggregator
    {
        void Publish<TMessage>(TMessage message) where TMessage : IMessage;

        ISubscription<TMessage> Subscribe<TMessage>(Action<TMessage> action) where TMessage : IMessage;

        void UnSubscribe<TMessage>(ISubscription<TMessage> subscription) where TMessage : IMessage;
        void ClearAllSubscriptions();
        void ClearAllSubscriptions(Type[] exceptMessages);
    }
}
