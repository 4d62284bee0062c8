using System;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// A group member; User is null when the member is not a user.
    /// </summary>
    public interface IGroupMember : IContentItem, IComparable
    {
        /// <summary>
        ///     If this is a user, the object is returned, otherwise this is null
        /// </summary>
        IUser User { get; }

        /// <summary>
        /// The address that other users can place calls to to reach this member.
        /// </summary>
        string Address { get; }

        /// <summary>
        /// Logon is applicable to this member
        /// </summary>
        bool CanLogOn { get; }

        /// <summary>
        /// Logoff is applicable to this member
        /// </summary>
        bool CanLogOff { get; }

        /// <summary>
        /// Flag to indicate that the member is not currently logged on or in a call
        /// </summary>
        bool IsFree { get; }

        /// <summary>
        /// Settable so the view can follow logon changes.
        /// </summary>
        bool IsLoggedOn { get; set; }

        /// <summary>
        /// Leave the queue. i.e., stops listening for inbound call from the central server
        /// </summary>
        void Logoff();

        /// <summary>
        /// Join the queue, start listening for inbound calls from the central server
        /// </summary>
        void Logon();
    }
}
