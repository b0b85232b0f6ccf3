/*
 * Holds the application's shared state and also works as an in-process event aggregator. Status is
 * a plain settable value, and setting it raises no message by itself. Icon, StatusPrimaryMessage
 * and StatusSecondaryMessage are recomputed from Status on every read, mostly from
 * Properties.Resources strings. Handlers are kept per message type in one dictionary. Subscribe
 * appends to the list for typeof(TMessage), Publish calls that list's handlers in subscription
 * order, and UnSubscribe or ClearAllSubscriptions remove them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Belnevex.MiriZo.Sentinel.App.Models.Interfaces;
using Belnevex.MiriZo.Sentinel.App.DataTypes.Enums;
using Belnevex.MiriZo.Sentinel.Core;
using Belnevex.MiriZo.Sentinel.App.Helpers;
using Properties = Belnevex.MiriZo.Sentinel.App.Properties;

namespace Belnevex.MiriZo.Sentinel.App.Models
{
    internal class AppContext : IContext
    {
        /// <summary>
        /// The key is the generic argument given to Subscribe. The value is a
        /// List&lt;ISubscription&lt;T&gt;&gt; for that same T, stored as a non-generic IList so
        /// that one dictionary can hold every message type.
        /// </summary>
        private readonly IDictionary<Type, IList> _subscriptions = new Dictionary<Type, IList>();

        public AppContext()
        {
        }

        #region Properties

        public Sentinel.Core.Sentinel SentinelCoreEngine { get; set; }
        public KeepaliveSenderStatuses Status { get; set; }

        /// <summary>
        /// For example, Warning gives Yellow, while CredentialsMissing, AuthenticationFailure and
        /// Rejected give Red. Connecting, or any value without a case, gives Gray.
        /// </summary>
        public IconStatuses Icon
        {
            get
            {
                switch (Status)
                {
                    case KeepaliveSenderStatuses.DataReceived:
                        return IconStatuses.Green;
                    case KeepaliveSenderStatuses.Success:
                        return IconStatuses.Green;
                    case KeepaliveSenderStatuses.Warning:
                        return IconStatuses.Yellow;
                    case KeepaliveSenderStatuses.CredentialsMissing:
                        return IconStatuses.Red;
                    case KeepaliveSenderStatuses.AuthenticationFailure:
                        return IconStatuses.Red;
                    case KeepaliveSenderStatuses.Rejected:
                        return IconStatuses.Red;
                    case KeepaliveSenderStatuses.Connecting:
                    default:
                        return IconStatuses.Gray;
                }
            }
        }

        public string WarningMessage { get; set; }

        public string StatusPrimaryMessage
        {
            get
            {
                switch (Status)
                {
                    case KeepaliveSenderStatuses.DataReceived:
                        return Properties.Resources.DataReceivedPrimaryText;
                    case KeepaliveSenderStatuses.Success:
                        return Properties.Resources.SuccessPrimaryText;
                    case KeepaliveSenderStatuses.Warning:
                        return Properties.Resources.WarningPrimaryText;
                    case KeepaliveSenderStatuses.CredentialsMissing:
                        return Properties.Resources.CredentialsMissingPrimaryText;
                    case KeepaliveSenderStatuses.AuthenticationFailure:
                        return Properties.Resources.AuthenticationFailurePrimaryText;
                    case KeepaliveSenderStatuses.Rejected:
                        return Properties.Resources.RejectedPrimaryText;
                    case KeepaliveSenderStatuses.Connecting:
                    default:
                        return Properties.Resources.ConnectingPrimaryText;
                }
            }
        }

        public string StatusSecondaryMessage
        {
            get
            {
                switch (Status)
                {
                    case KeepaliveSenderStatuses.DataReceived:
                        return Properties.Resources.DataReceivedSecondaryText;
                    case KeepaliveSenderStatuses.Success:
                        return Properties.Resources.SuccessSecondaryText;
                    case KeepaliveSenderStatuses.Warning:
                        // Warning and Rejected show WarningMessage as it reads at this moment,
                        // which is null if it was never set.
                        return WarningMessage;
                    case KeepaliveSenderStatuses.CredentialsMissing:
                        return Properties.Resources.CredentialsMissingSecondaryText;
                    case KeepaliveSenderStatuses.AuthenticationFailure:
                        return Properties.Resources.AuthenticationFailureSecondaryText;
                    case KeepaliveSenderStatuses.Rejected:
                        return WarningMessage;
                    case KeepaliveSenderStatuses.Connecting:
                    default:
                        return Properties.Resources.ConnectingSecondaryText;
                }
            }
        }

        #endregion

        #region Functions
        /// <summary>
        /// The lookup uses the compile-time TMessage, not the message's runtime type. A
        /// StatusUpdatedMessage published through a variable typed IMessage reaches only the
        /// IMessage subscribers.
        /// </summary>
        public void Publish<TMessage>(TMessage message) where TMessage : IMessage
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            var messageType = typeof(TMessage);

            if (_subscriptions.ContainsKey(messageType))
            {
                var subscriptions = _subscriptions[messageType];
                // Handlers run over a copy of the list, so a handler that subscribes or
                // unsubscribes during dispatch does not change the list being enumerated, which
                // would throw. An exception from a handler stops the handlers after it.
                foreach (var subscription in new List<ISubscription<TMessage>>(subscriptions.Cast<ISubscription<TMessage>>()))
                {
                    subscription.Action(message);
                }
            }
        }

        /// <summary>
        /// Each call creates a new subscription, so registering the same action twice makes it run
        /// twice on each Publish.
        /// </summary>
        public ISubscription<TMessage> Subscribe<TMessage>(Action<TMessage> action) where TMessage : IMessage
        {
            var messageType = typeof(TMessage);
            var subscription = new Subscription<TMessage>(this, action);

            if (_subscriptions.ContainsKey(messageType))
            {
                _subscriptions[messageType].Add(subscription);
            }
            else
            {
                // The first subscriber for a type creates that type's list.
                _subscriptions.Add(messageType, new List<ISubscription<TMessage>>
                {
                    subscription
                });
            }

            return subscription;
        }

        public void UnSubscribe<TMessage>(ISubscription<TMessage> subscription) where TMessage : IMessage
        {
            var messageType = typeof(TMessage);
            if (_subscriptions.ContainsKey(messageType))
            {
                // Removes the first equal entry. An unknown subscription is ignored, and an
                // emptied list stays in the dictionary.
                _subscriptions[messageType].Remove(subscription);
            }
        }

        /// <summary>
        /// Passes null, which removes the handlers of every message type.
        /// </summary>
        public void ClearAllSubscriptions()
        {
            ClearAllSubscriptions(null);
        }

        public void ClearAllSubscriptions(Type[] exceptMessages)
        {
            // Iterates over a copy because removing from a Dictionary while enumerating it throws
            // InvalidOperationException.
            foreach (var kvp in new Dictionary<Type, IList>(_subscriptions))
            {
                var clearMessageSubscriptions = true;
                if (exceptMessages != null)
                {
                    // For example, passing new[] { typeof(StatusUpdatedMessage) } keeps that
                    // type's handlers and drops all others.
                    clearMessageSubscriptions = !exceptMessages.Contains(kvp.Key);
                }

                if (clearMessageSubscriptions)
                {
                    // Removes through ICollection<KeyValuePair>, which matches both the key and
                    // the list. The pair comes from the copy and holds the same list reference, so
                    // it matches.
                    _subscriptions.Remove(kvp);
                }
            }
        }
        #endregion
    }
}
