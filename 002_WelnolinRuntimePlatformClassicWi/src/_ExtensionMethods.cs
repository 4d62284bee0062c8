/*
 * Queues event-handler calls onto a SynchronizationContext and converts an IPEndPoint to a
 * TransportAddress. Each Post overload requires a sender, does nothing for a null handler, and
 * returns at once; the handler runs later on whatever thread the context uses.
 */
using System;
using System.ComponentModel;
using System.Threading;

using Welnolin.Net;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop {

    internal static class _ExtensionMethods {

        /// <summary>
        /// The handler delegate is captured when Post is called, so unsubscribing afterwards does
        /// not cancel a call already queued.
        /// </summary>
        public static void Post(this SynchronizationContext @this, PropertyChangedEventHandler handler, object sender, string propertyName) {

            Constraints.NotNull(sender, "sender");
            Constraints.NotNullOrEmpty(propertyName, "propertyName");

            if (handler == null) {
                return;
            }

            @this.Post(delegate {
                handler(sender, new PropertyChangedEventArgs(propertyName));
            }, sender);
        }

        /// <summary>
        /// The event argument travels as the post state and is cast back to T inside the callback.
        /// </summary>
        public static void Post<T>(this SynchronizationContext @this, Action<T> handler, object sender, T e) {
            Constraints.NotNull(sender, "sender");
            if (handler == null) {
                return;
            }
            @this.Post(delegate(object o) {
                handler((T)o);
            }, e);
        }

        public static void Post<T>(this SynchronizationContext @this, EventHandler<T> handler, object sender, T e) {
            Constraints.NotNull(sender, "sender");
            if (handler == null) {
                return;
            }
            @this.Post(delegate(object o) {
                handler(sender, (T)o);
            }, e);
        }

        /// <summary>
        /// Keeps the address in its string form with the same port number.
        /// </summary>
        public static TransportAddress ToTransportAddress(this System.Net.IPEndPoint @this) {
            return new TransportAddress(@this.Address.ToString(), @this.Port);
        }

    }
}
