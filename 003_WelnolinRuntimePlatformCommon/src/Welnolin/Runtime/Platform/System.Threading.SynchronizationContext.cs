/*
 * Extension methods that raise event handlers on a SynchronizationContext through Post, so they
 * run asynchronously on that context, plus a conversion from IPEndPoint to the library's transport
 * address.
 */
using System.Net;
using System.ComponentModel;
using System.Threading;

namespace Welnolin.Runtime.Platform
{
    internal static class _ExtensionMethods
    {
        /// <summary>
        /// A null handler posts nothing; sender travels as the post state and the event args are
        /// built on the target context.
        /// </summary>
        public static void Post(this SynchronizationContext @this, PropertyChangedEventHandler handler, object sender, string propertyName)
        {
            if (handler == null)
            {
                return;
            }

            @this.Post((o) =>
            {
                handler.Invoke(o, new PropertyChangedEventArgs(propertyName));
            }, sender);
        }

        public static void Post<T>(this SynchronizationContext @this, System.Action<T> handler, object sender, T e)
        {
            if (handler == null)
            {
                return;
            }

            @this.Post((o) =>
            {
                handler.Invoke((T)o);
            }, e);
        }

        /// <summary>
        /// Here sender is captured in the closure and e travels as the state, whereas the Action
        /// overload drops sender altogether.
        /// </summary>
        public static void Post<T>(this SynchronizationContext @this, System.EventHandler<T> handler, object sender, T e)
        {
            if (handler == null)
            {
                return;
            }

            @this.Post((o) =>
            {
                handler.Invoke(sender, (T)o);
            }, e);
        }

        public static Net.TransportAddress ToTransportAddress(this IPEndPoint @this)
        {
            return new Net.TransportAddress(@this.Address.ToString(), @this.Port);
        }
    }
}
