using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Telephony;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Raised with the member added to a group.
    /// </summary>
    public class GroupMemberAddedEventArgs : EventArgs
    {
        public GroupMemberAddedEventArgs(IGroupMember groupMember)
        {
            GroupMember = groupMember;
        }

        public IGroupMember GroupMember { get; }
    }

    /// <summary>
    /// Only the address of a removed member is carried, since the member object may already be
    /// gone.
    /// </summary>
    public class GroupMemberRemovedEventArgs : EventArgs
    {
        public GroupMemberRemovedEventArgs(string memberAddress)
        {
            MemberAddress = memberAddress;
        }

        public GroupMemberRemovedEventArgs(IGroupMember groupMember) : this(groupMember?.Address)
        {
            GroupMember = groupMember;
        }

        public string MemberAddress { get; }

        public IGroupMember GroupMember { get; }
    }


    /// <summary>
    /// A queue group with its members, queued calls, modes, history and agent logon.
    /// </summary>
    public interface IGroup : ILanbeNoObject, IEntity, System.ComponentModel.INotifyPropertyChanged, IContentSearch, IComparable, IDisposable
    {
        /// <summary>
        ///     This event is raised when a call history is completely loaded from the service
        /// </summary>
        event EventHandler HistoryLoaded;

        /// <summary>
        /// Queued call events track the QueuedCalls dictionary.
        /// </summary>
        event EventHandler<GroupQueueCallAddedEventArgs> CallAdded;
        event EventHandler<GroupQueueCallRemovedEventArgs> CallRemoved;
        event EventHandler<GroupMemberAddedEventArgs> MemberAdded;
        event EventHandler<GroupMemberRemovedEventArgs> MemberRemoved;

        IVoicemailService VoicemailService { get; }

        /// <summary>
        ///     If querying for history is not permitted i.e., permissions are not set,
        ///     or the resource is not implemented on the server or device
        ///     this property should be false
        /// </summary>
        bool SupportsVoicemail { get; }

        bool SupportsHistory { get; }

        /// <summary>
        ///     Upstream VIF id that identifies this group, group name or contact or group level user id
        /// </summary>
        string MembershipObjectId { get; }

        /// <summary>
        ///     A tranlated name for the group, i.e. in group queue this is the group
        ///     name or XSI the service profile name
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        ///     group extension if applicable
        /// </summary>
        string Extension { get; }

        /// <summary>
        ///     Returns a class respresentation of the group extension along with callability and originating name
        /// </summary>
        IExtension ExtensionObj { get; }

        /// <summary>
        ///     Flag that indicates group member has logged on
        /// </summary>
        bool LoggedOn { get; set; }

        /// <summary>
        ///     LoggedOnMemberCount + LoggedOffMemberCount = TotalMemberCount
        /// </summary>
        int LoggedOnMemberCount { get; }

        /// <summary>
        ///     LoggedOnMemberCount + LoggedOffMemberCount = TotalMemberCount
        /// </summary>
        int LoggedOffMemberCount { get; }

        /// <summary>
        ///     Logged in but not handling call
        /// </summary>
        int FreeMembersCount { get; }

        /// <summary>
        /// Count of calls waiting in the queue; LongestQueuedCallTime is null when none are queued.
        /// </summary>
        int NumQueuedCalls { get; }

        /// <summary>
        ///     The amount of time the (front) call has been waiting in the queue before being connected, returns
        ///     null if no calls in queue
        /// </summary>
        TimeSpan? LongestQueuedCallTime { get; }

        /// <summary>
        ///     Added as a service of convenience, only valid after load of queue statistics
        /// </summary>
        MTelephonyDataStore Statistics { get; }

        /// <summary>
        /// The overall group status.
        /// </summary>
        TGroupStatus GroupStatus { get; }

        #region Actions performed by agent

        /// <summary>
        ///     Perform group logon of agent/user.
        ///     Can asynchronously return either true (logon successful) false(logon failed) or an exception
        /// </summary>
        Task<bool> LogOnAsync();

        /// <summary>
        /// Asynchronous group log-off that returns whether it succeeded.
        /// </summary>
        Task<bool> LogOffAsync();

        #endregion

        /// <summary>
        /// AllowModes and HasModes are separate flags; check them before using Modes.
        /// </summary>
        bool AllowModes { get; }

        bool HasModes { get; }

        IEnumerable<IGroupMode> Modes { get; }

        /// <summary>
        ///     Add a mode to the collection of modes supported by this contact/groups.
        /// </summary>
        /// <param name="mode"></param>
        bool AddModeIfNotExists(IGroupMode mode);

        /// <summary>
        /// Unlike AddModeIfNotExists, this returns nothing, so it gives no duplicate signal.
        /// </summary>
        void AddMode(IGroupMode mode);

        /// <summary>
        ///     Remove a mode to the collection of modes supported by this contact/groups.
        /// </summary>
        /// <param name="mode"></param>
        bool RemoveMode(IGroupMode mode);

        /// <summary>
        /// Checks whether a mode is already present, using IGroupMode equality.
        /// </summary>
        bool HasMode(IGroupMode mode);

        /// <summary>
        /// The mode that is active now.
        /// </summary>
        IActiveGroupMode ActiveMode { get; }

        /// <summary>
        /// Queued calls keyed by string.
        /// </summary>
        IDictionary<string, IGroupCall> QueuedCalls { get; }

        /// <summary>
        /// Toggle checking busy members in group when determining if the group
        /// is available.
        /// </summary>
        bool EnableCheckMembersBusy { get; set; }

        /// <summary>
        /// Toggle checking whether a member is already in a call when determining
        /// if the group is available.
        /// </summary>
        bool EnableCheckMembersAvailable { get; set; }

        /// <summary>
        /// Toggle warning if no user is logged in  when determining if the group
        /// is available.
        /// </summary>
        bool WarnNoUserLoggedIn { get; set; }

        /// <summary>
        /// List of members in group if group supports listing
        /// </summary>
        List<IGroupMember> Members { get; }

        /// <summary>
        /// Should equal LoggedOnMemberCount plus LoggedOffMemberCount.
        /// </summary>
        int TotalMemberCount { get; }

        /// <summary>
        ///     Loads the history messages of this group, that is calls that have passed
        ///     through the queue and disconnected (hung up).
        /// </summary>
        Task<bool> LoadHistoryAsync();

        /// <summary>
        /// Filled by LoadHistoryAsync; HistoryLoaded is raised when the load completes.
        /// </summary>
        IList<ICallHistory> History { get; }

        #region LanbeNo Voicemail

        /// <summary>
        /// Count of new voicemail for this group.
        /// </summary>
        int NewVoicemailCount { get; }

        #endregion

    }
}
