/*
 * Represents a telephony group whose children (members, calls and a status object) are kept in the
 * base object tree and read back on demand. OnChildAdded and OnChildRemoved sort each child by
 * type, raise change notifications for the count properties it affects and fire the matching typed
 * event. The status child is also cached in a field. Each member that is added is watched for
 * LoggedOn changes so the logged-on and logged-off counts are notified. Logon and logoff requests
 * target the group as a whole and return only the result of the send.
 */
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Softphone;
using Welnolin.LanbeNo.Schema.Telephony;
using Welnolin.LanbeNo.Softphone;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Welnolin.LanbeNo.Telephony
{
    public sealed class TGroupMembership : WPObject<TGroupPermission>
    {
        /// <summary>
        /// The object type constant.
        /// </summary>
        public const string NAME = "TGroupMembership";

        private string m_address;
        private string m_displayName;
        private string m_groupId;
        private bool m_loggedOn;
        /// <summary>
        /// Starts as HuntGroup, so GroupType reads HuntGroup until an internal setter assigns
        /// another value.
        /// </summary>
        private TGroupType m_type = TGroupType.HuntGroup;
        /// <summary>
        /// Set only in OnChildAdded when a TGroupStatus child arrives, so it stays null until then
        /// and OnChildRemoved does not clear it.
        /// </summary>
        private TGroupStatus m_Status;

        public event Action<TGroupMembership, SPCall> CallAdded;
        public event Action<TGroupMembership, SPCall> CallRemoved;
        public event Action<TGroupMembership, TGroupMember> MemberAdded;
        public event Action<TGroupMembership, TGroupMember> MemberRemoved;

        /// <summary>
        /// ActiveCalls and the count properties below are not stored: each read walks the children
        /// again through GetDescendents, so the values reflect the child list at the moment of the
        /// read.
        /// </summary>
        public IReadOnlyList<SPCall> ActiveCalls { get { return GetDescendents<SPCall>(false, null); } }

        /// <summary>
        /// Gets the address.
        /// </summary>
        /// <value>The address.</value>
        public string Address
        {
            get { return m_address; }
            internal set { SetPropertyEquatable(ref m_address, value); }
        }

        public int CallCount { get { return GetDescendents<SPCall>(false, null).Count; } }

        /// <summary>
        /// The display name.
        /// </summary>
        /// <value>The display name.</value>
        public string DisplayName
        {
            get { return m_displayName; }
            internal set { SetPropertyEquatable(ref m_displayName, value); }
        }

        /// <summary>
        /// Gets the group identifier.
        /// </summary>
        /// <value>The group identifier.</value>
        public string GroupId
        {
            // Falls back to Address when no group id was assigned or it is empty, for example with
            // m_groupId null and m_address "1000", GroupId returns "1000".
            get
            {
                string s = m_groupId;
                if (string.IsNullOrEmpty(s))
                    s = m_address;
                return s;
            }
            internal set { SetPropertyEquatable(ref m_groupId, value); }
        }

        /// <summary>
        /// Gets the type of the group.
        /// </summary>
        /// <value>The type of the group.</value>
        public TGroupType GroupType
        {
            get { return m_type; }
            internal set { SetPropertyComparableStruct(ref m_type, value); }
        }

        /// <summary>
        /// Gets a value indicating whether the current member is logged on.
        /// </summary>
        /// <value>
        /// <c>true</c> if logged on; otherwise, <c>false</c>.
        /// </value>
        public bool LoggedOn
        {
            get { return m_loggedOn; }
            internal set { SetPropertyEquatableStruct(ref m_loggedOn, value); }
        }

        public int MemberCount { get { return GetDescendents<TGroupMember>(false, null).Count; } }

        /// <summary>
        /// Filters on each member's LoggedOn, so MembersLoggedOn plus MembersLoggedOff equals
        /// MemberCount when read at the same moment.
        /// </summary>
        public int MembersLoggedOn { get { return GetDescendents<TGroupMember>(false, p => p.LoggedOn).Count; } }

        public int MembersLoggedOff { get { return GetDescendents<TGroupMember>(false, p => !p.LoggedOn).Count; } }

        public override string ObjectType { get { return NAME; } }

        public TGroupStatus Status { get { return m_Status; } }

        internal TGroupMembership(LogWriter log, WPContext cx) : base(log, cx)
        {
        }

        public IReadOnlyList<TGroupMember> GetMembers(Predicate<TGroupMember> predicate = null)
        {
            return GetDescendents(false, predicate);
        }

        public async System.Threading.Tasks.Task<WPResult> LogoffAsync()
        {
            var request = new TGroupLogoffRequest()
            {
                Target = new WPTarget(this),
            };

            Connections.SendResult<TGroupLogoffResponse> sr = await Context.Connection.SendAsync<TGroupLogoffResponse>(this, request).SuppressContextFlow();

            return sr.Result;
        }

        public async System.Threading.Tasks.Task<WPResult> LogonAsync()
        {
            var request = new TGroupLogonRequest()
            {
                Target = new WPTarget(this),
            };

            Connections.SendResult<TGroupLogonResponse> sr = await Context.Connection.SendAsync<TGroupLogonResponse>(this, request).SuppressContextFlow();

            return sr.Result;
        }

        protected override void Dispose(bool disposing)
        {
            // Clearing the events before base disposal drops every subscriber, so none of them
            // hears of calls or members added or removed after this point.
            CallAdded = null;
            CallRemoved = null;
            MemberAdded = null;
            MemberRemoved = null;

            base.Dispose(disposing);
        }

        protected override void OnChildAdded(WPObject obj)
        {
            TGroupMember m = obj as TGroupMember;
            if (m != null)
            {
                // Subscribing here lets Member_PropertyChanged refresh the logged-on counts
                // whenever this member's LoggedOn changes later.
                m.PropertyChanged += Member_PropertyChanged;
                InvokePropertyChangedImmediate(nameof(MemberCount));
                // Only the count matching the new member's current logon state is notified, since
                // this addition leaves the other count unchanged.
                InvokePropertyChangedImmediate(m.LoggedOn ? nameof(MembersLoggedOn) : nameof(MembersLoggedOff));
                MemberAdded?.Invoke(this, m);
                return;
            }

            SPCall call = obj as SPCall;
            if (call != null)
            {
                InvokePropertyChangedImmediate(nameof(CallCount));
                CallAdded?.Invoke(this, call);
                return;
            }

            TGroupStatus status = obj as TGroupStatus;
            if (status != null)
            {
                // A newer TGroupStatus child replaces any earlier one, so Status reflects the last
                // status added.
                m_Status = status;
                InvokePropertyChangedImmediate(nameof(Status));
                return;
            }
        }

        protected override void OnChildRemoved(WPObject obj)
        {
            TGroupMember m = obj as TGroupMember;
            if (m != null)
            {
                InvokePropertyChangedImmediate(nameof(MemberCount));
                // Reads the removed member's LoggedOn as it stands at removal to pick which count
                // changed.
                InvokePropertyChangedImmediate(m.LoggedOn ? nameof(MembersLoggedOn) : nameof(MembersLoggedOff));
                MemberRemoved?.Invoke(this, m);
                return;
            }

            SPCall call = obj as SPCall;
            if (call != null)
            {
                InvokePropertyChangedImmediate(nameof(CallCount));
                CallRemoved?.Invoke(this, call);
                return;
            }
        }

        private void Member_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A logon change moves one member from one count to the other, so both counts are
            // notified, and other member property changes are ignored.
            if (e.PropertyName == nameof(TGroupMember.LoggedOn))
            {
                InvokePropertyChangedImmediate(nameof(MembersLoggedOn));
                InvokePropertyChangedImmediate(nameof(MembersLoggedOff));
            }
        }
    }
}
