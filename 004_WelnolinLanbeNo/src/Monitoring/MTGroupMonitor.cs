using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Telephony;
using Welnolin.LanbeNo.Telephony;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Welnolin.LanbeNo.Monitoring
{
    /// <summary>
    /// Represents all LanbeNo Telephony Groups.
    /// </summary>
    public sealed class MTGroupMonitor : MMonitorBase<MTGroupPermission>
    {
        /// <summary>
        /// <see cref="MTGroupMonitor"/> Monitor Name.
        /// </summary>
        public new const string NAME = "MTGroupMonitor";

        /// <summary>
        /// Occurs when a new <see cref="TGroupMembership"/> is added.
        /// Immediate calls back with existing if any.
        /// </summary>
        public event Action<MTGroupMonitor, TGroupMembership> GroupMembershipAdded
        {
            // The add accessor replays every existing membership to the new handler only, so a
            // late subscriber sees the same set as one attached from the start.
            add
            {
                // A null handler is rejected here, before it is stored or called.
                Constraints.NotNull(value);

                // The handler is attached before the replay, so a membership raised while the list
                // is read is not lost, though it may then arrive twice.
                e_GroupMembershipAdded += value;

                // This reads descendants at all depths, because memberships sit under
                // MTGroupSSMonitor children rather than directly under this monitor.
                var list = GetAllGroupMemberships();

                if (list.Count == 0)
                    return;

                for (int i = 0, size = list.Count; i < size; i++)
                {
                    // Only the handler being added is called, not every subscriber, so existing
                    // handlers get no duplicates.
                    value(this, list[i]);
                }
            }
            remove
            {
                e_GroupMembershipAdded -= value;
            }
        }
        private event Action<MTGroupMonitor, TGroupMembership> e_GroupMembershipAdded;

        /// <summary>
        /// Occurs when an existing <see cref="TGroupMembership"/> is removed.
        /// </summary>
        public event Action<MTGroupMonitor, TGroupMembership> GroupMembershipRemoved
        {
            add
            {
                e_GroupMembershipRemoved += value;
            }
            remove
            {
                e_GroupMembershipRemoved -= value;
            }
        }
        private event Action<MTGroupMonitor, TGroupMembership> e_GroupMembershipRemoved;

        /// <summary>
        /// [Overrides 'object.ObjectType']
        /// Gets the type of this instance in the form of a <see cref="string"/>.
        /// </summary>
        public override string ObjectType => NAME;

        /// <summary>
        /// <see cref="MTGroupMonitor"/> Constructor.
        /// </summary>
        internal MTGroupMonitor(LogWriter log, WPContext cx) : base(log, cx) { }

        /// <summary>
        /// Gets information on all group memberships that are available.
        /// </summary>
        public IReadOnlyList<TGroupMembership> GetAllGroupMemberships()
            => GetDescendents<TGroupMembership>(deep: true, predicate: null);
        
        /// <summary>
        /// Invokes a bulk <see cref="TGroupLogoffRequest"/> on all monitorable <see cref="TGroup"/> instances
        /// </summary>
        /// <returns>A result that indicates if the operation invocation was successful.</returns>
        public async Task<WPResult> LogoffAllGroups()
        {
            // The target is this monitor itself, so the request acts on every group it can see
            // rather than on one group.
            var req = new TGroupLogoffRequest() { Target = new WPTarget(this) };
            var res = await Context.Connection.SendAsync<TGroupLogoffResponse>(
                this,
                req,
                callerName: nameof(LogoffAllGroups))
                .SuppressContextFlow();

            // The result is returned as is whether or not it succeeded; a failure is not thrown.
            if (res.Result)
                _ = res.Result;

            return res.Result;
        }

        /// <summary>
        /// Invokes a bulk <see cref="TGroupLogonRequest"/> on all monitorable <see cref="TGroup"/> instances
        /// </summary>
        /// <returns>A result that indicates if the operation invocation was successful.</returns>
        public async Task<WPResult> LogonAllGroups()
        {
            var req = new TGroupLogonRequest() { Target = new WPTarget(this) };
            var res = await Context.Connection.SendAsync<TGroupLogonResponse>(
                this,
                req,
                callerName: nameof(LogonAllGroups))
                .SuppressContextFlow();

            if (res.Result)
                _ = res.Result;

            return res.Result;
        }

        // [Overrides MonitorBase]
        // Disposes this instance and the monitor objects within its boundary
        protected override void Dispose(bool disposing)
        {
            // The base is disposed first, then the handlers are cleared, so no outside subscriber
            // is kept alive by this instance.
            base.Dispose(disposing);

            if (disposing)
            {
                e_GroupMembershipAdded = null;
                e_GroupMembershipRemoved = null;
            }
        }

        // [Overrides MonitorBase]
        // Occurs when a new object is added
        protected override void OnChildAdded(WPObject obj)
        {
            // Only per-group monitors are hooked; their child events are forwarded as membership
            // events.
            if (obj is MTGroupSSMonitor monitor)
            {
                monitor.ChildAddedEvent += Ss_ChildAddedEvent;
                monitor.ChildRemovedEvent += Ss_ChildRemovedEvent;
            }
        }

        // [Overrides MonitorBase]
        // Occurs when an object is removed
        protected override void OnChildRemoved(WPObject obj)
        {
            if (obj is MTGroupSSMonitor monitor)
            {
                // Unhooking here keeps a removed group monitor from raising events through this
                // one.
                monitor.ChildAddedEvent -= Ss_ChildAddedEvent;
                monitor.ChildRemovedEvent -= Ss_ChildRemovedEvent;
            }
        }

        // [Event Handler]
        // Occurs when a child object is added
        private void Ss_ChildAddedEvent(WPObject parent, WPObject child)
        {
            // Children of other types are ignored; only memberships reach the public events.
            if (!(child is TGroupMembership groupMembership))
                return;

            e_GroupMembershipAdded?.Invoke(this, groupMembership);
        }

        // [Event Handler]
        // Occurs when a child object is removed
        private void Ss_ChildRemovedEvent(WPObject parent, WPObject child)
        {
            if (!(child is TGroupMembership groupMembership))
                return;

            e_GroupMembershipRemoved?.Invoke(this, groupMembership);
        }
    }
}
