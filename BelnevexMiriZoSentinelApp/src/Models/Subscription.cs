using System;
using Belnevex.MiriZo.Sentinel.App.Models.Interfaces;

namespace Belnevex.MiriZo.Sentinel.App.Models
{
    /// <summary>
    /// One subscriber's action for messages of one type; disposing it unsubscribes it.
    /// </summary>
    internal class Subscription<TMessage> : ISubscription<TMessage> where TMessage : IMessage
    {
        public Subscription(IEventAggregator eventAggregator, Action<TMessage> action)
        {
            EventAggregator = eventAggregator;
            Action = action;
        }

        public Action<TMessage> Action { get; private set; }

        public IEventAggregator EventAggregator { get; private set; }

        public void Dispose()
        {
            EventAggregator.UnSubscribe(this);
        }
    }
}
