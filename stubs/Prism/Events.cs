// Stands in for Prism's event aggregator (Prism.Events): IEventAggregator, PubSubEvent<T>, SubscriptionToken, ThreadOption.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    public sealed class SubscriptionToken : IDisposable
    {
        private Action<SubscriptionToken> _unsubscribeAction;

        public SubscriptionToken(Action<SubscriptionToken> unsubscribeAction)
        {
            _unsubscribeAction = unsubscribeAction;
        }

        public void Dispose()
        {
            var unsubscribe = _unsubscribeAction;
            _unsubscribeAction = null;
            unsubscribe?.Invoke(this);
        }
    }

    public abstract class EventBase
    {
        private readonly List<EventSubscription> _subscriptions = new List<EventSubscription>();

        /// <summary>The context UIThread subscribers run on; the aggregator hands it the context of the thread that made it.</summary>
        public SynchronizationContext SynchronizationContext { get; set; }

        internal SubscriptionToken InternalSubscribe(EventSubscription subscription)
        {
            subscription.Token = new SubscriptionToken(Unsubscribe);
            lock (_subscriptions) _subscriptions.Add(subscription);
            return subscription.Token;
        }

        internal void InternalPublish(object payload)
        {
            EventSubscription[] subscriptions;
            lock (_subscriptions) subscriptions = _subscriptions.ToArray();
            foreach (var subscription in subscriptions)
            {
                // A subscriber that was not kept alive and has been collected drops out here.
                if (!subscription.TryInvoke(payload)) Unsubscribe(subscription.Token);
            }
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions) _subscriptions.RemoveAll(s => s.Token == token);
        }
    }

    internal abstract class EventSubscription
    {
        public SubscriptionToken Token;

        public abstract bool TryInvoke(object payload);
    }

    internal sealed class EventSubscription<TPayload> : EventSubscription
    {
        private readonly Action<TPayload> _action;
        private readonly WeakReference _target;
        private readonly MethodInfo _method;
        private readonly ThreadOption _threadOption;
        private readonly SynchronizationContext _context;

        public EventSubscription(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, SynchronizationContext context)
        {
            // Without the event's context UIThread handlers run on the context of the thread that subscribed, else on the publisher's thread.
            _context = context ?? SynchronizationContext.Current;
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (keepSubscriberReferenceAlive || action.Target == null)
                _action = action;
            else
            {
                _target = new WeakReference(action.Target);
                _method = action.Method;
            }
            _threadOption = threadOption;
        }

        public override bool TryInvoke(object payload)
        {
            var action = _action;
            if (action == null)
            {
                var target = _target.Target;
                if (target == null) return false;
                action = (Action<TPayload>)Delegate.CreateDelegate(typeof(Action<TPayload>), target, _method);
            }
            var argument = (TPayload)payload;
            if (_threadOption == ThreadOption.UIThread && _context != null)
                _context.Post(_ => action(argument), null);
            else if (_threadOption == ThreadOption.BackgroundThread)
                ThreadPool.QueueUserWorkItem(_ => action(argument));
            else
                action(argument);
            return true;
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action) => Subscribe(action, ThreadOption.PublisherThread);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption) => Subscribe(action, threadOption, false);

        /// <summary>
        /// With UIThread and no context on the event, Prism throws InvalidOperationException here,
        /// while this stub falls back as the subscription's comment says.
        /// </summary>
        public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
            => InternalSubscribe(new EventSubscription<TPayload>(action, threadOption, keepSubscriberReferenceAlive, SynchronizationContext));

        public virtual void Publish(TPayload payload) => InternalPublish(payload);
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                    _events[typeof(TEventType)] = existing = new TEventType { SynchronizationContext = _synchronizationContext };
                return (TEventType)existing;
            }
        }
    }
}
