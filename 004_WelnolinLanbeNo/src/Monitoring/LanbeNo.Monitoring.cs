/*
 * Holds today's call counters and dial-time figures for a telephony monitor, and loads its call
 * history. The figures are nullable and can be written only from within the same assembly, each
 * through a base-class helper. TargetDataObject works out which data object the store describes
 * from its parent chain. GetHistoryAsync uses that target to query call-history records, so a
 * store without a suitable parent yields an error result instead of a query.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Telephony;

namespace Welnolin.LanbeNo.Monitoring
{
    public sealed class MTelephonyDataStore : WPObject
    {
        public const string NAME = "MTelephonyDataStore";

        /// <summary>
        /// These fields start as null. Null means no figure has been assigned, which is not the
        /// same as a count of zero.
        /// </summary>
        private int? m_callsTodayConnected;
        private int? m_callsTodayInbound;
        private int? m_callsTodayLost;
        private int? m_callsTodayOutbound;
        private int? m_callsTodayOverflow;
        private TimeSpan? m_longestDialTime;
        private TimeSpan? m_averageDialTime;

        public TimeSpan? AverageDialTime
        {
            get { return this.m_averageDialTime; }
            // Each internal setter passes the backing field by ref, along with the property name,
            // to the shared base helper rather than assigning the field directly.
            internal set { this.SetPropertyNullableEquatableStruct<TimeSpan>(ref this.m_averageDialTime, value, nameof (AverageDialTime)); }
        }

        public int? CallsTodayConnected
        {
            get { return this.m_callsTodayConnected; }
            internal set { this.SetPropertyNullableEquatableStruct<int>(ref this.m_callsTodayConnected, value, nameof (CallsTodayConnected)); }
        }

        public int? CallsTodayInbound
        {
            get { return this.m_callsTodayInbound; }
            internal set { this.SetPropertyNullableEquatableStruct<int>(ref this.m_callsTodayInbound, value, nameof (CallsTodayInbound)); }
        }

        public int? CallsTodayLost
        {
            get { return this.m_callsTodayLost; }
            internal set { this.SetPropertyNullableEquatableStruct<int>(ref this.m_callsTodayLost, value, nameof (CallsTodayLost)); }
        }

        public int? CallsTodayOutbound
        {
            get { return this.m_callsTodayOutbound; }
            internal set { this.SetPropertyNullableEquatableStruct<int>(ref this.m_callsTodayOutbound, value, nameof (CallsTodayOutbound)); }
        }

        public int? CallsTodayOverflow
        {
            get { return this.m_callsTodayOverflow; }
            internal set { this.SetPropertyNullableEquatableStruct<int>(ref this.m_callsTodayOverflow, value, nameof (CallsTodayOverflow)); }
        }

        public TimeSpan? LongestDialTime
        {
            get { return this.m_longestDialTime; }
            internal set { this.SetPropertyNullableEquatableStruct<TimeSpan>(ref this.m_longestDialTime, value, nameof (LongestDialTime)); }
        }

        public override string ObjectType
        {
            get { return NAME; }
        }

        public DataObjectReference TargetDataObject
        {
            // A master-monitor parent takes precedence. If one exists but its target is null, the
            // result is null, and any group membership is not consulted.
            get
            {
                var masterMonitor = GetParent<MMasterMonitor>();
                if (masterMonitor == null)
                {
                    var teleGroupMembership = GetParent<TGroupMembership>();
                    if (teleGroupMembership != null)
                        return new DataObjectReference(Context, "telephony-group", teleGroupMembership.GroupId, teleGroupMembership.DisplayName, default(DataObjectContext));
                }
                else
                {
                    var objectReference = masterMonitor.TargetDataObject;
                    if (objectReference != null)
                        return objectReference;
                }
                // Reached when neither parent applies, or when the master monitor has no target.
                return null;
            }
        }

        internal MTelephonyDataStore(LogWriter log, WPContext cx) : base(log, cx) { }

        public Task<WPOutput<IReadOnlyList<CallHistoryDataObject>>> GetHistoryAsync()
        {
            var dorSource = TargetDataObject;
            // A missing target is reported as an already-completed task carrying
            // InvalidConfiguration, not as an exception.
            if (dorSource == null)
                return Task.FromResult(new WPOutput<IReadOnlyList<CallHistoryDataObject>>(new WPResult(ErrorCode.InvalidConfiguration, "Unable to detect target data object")));
            // The query is scoped to the target's class and id, so the returned history belongs to
            // that object.
            var doc = DataObjectContext.WithPointOfView(Context, dorSource.ObjectClass, dorSource.ObjectId);
            return Context.Core.QueryDataObjectsAsync<CallHistoryDataObject>(doc);
        }
    }
}
