/*
 * A group mode as a content item, with availability, optional ring mode, queue size, queue time
 * and overflow destination. It can take over another mode's settings and tells whether it relates
 * to a given group.
 */
using System;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Telephony;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IGroupMode : IContentItem, IEquatable<IGroupMode>
    {

        PresenceStatus Availability { get; }
        GroupRingMode? RingMode { get; }
        int? MaxQueueSize { get; }
        TimeSpan? QueueTimeSeconds { get; }
        Uri OverflowDestination { get; }

        void UpdateToGroupMode(IGroupMode mode);

        bool IsRelated(IGroup group);
    }
}
