using System;
using Welnolin.LanbeNo.Telephony;
using Welnolin.LanbeNo.Presence;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Describes a generalized interface for an active group mode entity instance
    /// </summary>
    public interface IActiveGroupMode : IContentItem, IContentSearch, IEquatable<IActiveGroupMode>, IEquatable<IGroupMode>
    {
        /// <summary>
        /// Gets the active mode's identifier
        /// </summary>
        string ActiveModeId { get; }

        /// <summary>
        /// Gets the description of the group mode
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Which mode source activated the current active group mode
        /// </summary>
        GroupModeSource Source { get; }

        /// <summary>
        /// Gets the abillity to activate a group mode
        /// </summary>
        bool CanActivateMode { get; }

        /// <summary>
        /// Gets the abillity to revert to the schedule
        /// </summary>
        bool CanRevertToSchema { get; }

        /// <summary>
        /// Switches to the schedule grouo mode
        /// </summary>
        void RevertToSchedule();

        /// <summary>
        /// activates the passed group mode
        /// </summary>
        /// <param name="mode">entity to de activated</param>
        void ActivateMode(IGroupMode mode);

        /// <summary>
        /// Availability trend provided by the entity
        /// </summary>
        PresenceStatus Availability { get; }
    }

}
