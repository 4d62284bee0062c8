/** @module Telephony */
namespace Welnolin.LanbeNo.Telephony
{
    using System.ComponentModel;

    /** Telephony group type. */
    [DefaultValue(TGroupType.Unknown)]
    public enum TGroupType
    {
        /// <summary>
        /// Unknown is listed first so it takes the value zero, which is also the value an
        /// unassigned TGroupType field holds.
        /// </summary>
        Unknown                                             // The group type is unknown.
        , HuntGroup                                         // A standard Hunt Group. A list of extensions looking for incoming calls.
        , GroupPick                                         // A group pickup group.
        , PersonalQueue                                     // A personalised queue.
        , ACD                                               // An ACD Hunt Group used for ACD call distribution. 
    }

    /** Telephony group source. */
    [DefaultValue(GroupModeSource.Unknown)]
    public enum GroupModeSource
    {
        /// <summary>
        /// Unknown is the zero value and the declared default; Unavailable is a separate member for
        /// when the host cannot supply the source.
        /// </summary>
        Unknown,                                            // Invalid/unset enum member.
        Unavailable,                                        // warning: The requested information is not available from the host.
        Schema,                                             // Mode from a schema selection
        Custom,                                             // Mode from a custom rule
        User,                                               // Mode from a user set value
        Default                                             // Mode from the group's default
    }

    /** Telephony group ring mode. */
    [DefaultValue(GroupRingMode.Unknown)]
    public enum GroupRingMode
    {
        /// <summary>
        /// Unknown is the zero value; Unavailable and None are separate members, so an unset mode,
        /// a mode the host cannot report and an empty list stay distinct.
        /// </summary>
        Unknown,                                            // Invalid/unset enum member.
        Explicit,                                           // The call will be offered to list of hunt members. This is the behaviour of the original hunt group.
        Parallel,                                           // All members will receive the call simultaneously. This is the behaviour of a pickup group.
        Sequential,                                         // The list will be traversed linearly for idle members.
        RoundRobin,                                         // The list will be traversed starting from the first idle hunt member after the last hunt member to be offered a group call.
        None,                                               // A placeholder mode used for when the list is empty.
        /// <summary>
        /// These two members apply to Overflow hunt groups only.
        /// </summary>
        OverflowAfterProgram,                               // Applies to Overflow hunt groups only. All members receive the call after overflow delay.
        ImmediateOverflow,                                  // Applies to Overflow hunt groups only. Prepends the head disposition of the overflow group to the recipient list. 
        Unavailable,                                        // warning: The requested information is not available from the host.
        MemberPriority                                      // Members are offered the call in order of their priority.
    }

    /** Permission to Telephony operation. */
    public enum TGroupPermission
    {
        /// <summary>
        /// The numeric values are set explicitly rather than by declaration order, so reordering
        /// these members does not change them.
        /// </summary>
        Logoff = 501,                                       // Permission to Log Off/Depart a telephony group
        Logon = 500,                                        // Permission to Log On to a telephony group
        SetMode = 560,                                      // Permission to Set Mode of a telephony group.
        EditGroup = 561,                                    // Permission to edit a telephony group.
        Administrator = 562                                 // Administrator of a telephony group.
    }
}
