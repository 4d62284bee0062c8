using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Describes the required functionality of the buddy service.
    /// </summary>
    public interface IBuddyService : ILanbeNoService
    {
        // Events

        /// <summary>
        /// Raised when a buddy has been added.
        /// </summary>
        event EventHandler<BuddyAddedEventArgs> BuddyAdded;

        /// <summary>
        /// Raised when a buddy has been removed.
        /// </summary>
        event EventHandler<BuddyRemovedEventArgs> BuddyRemoved;

        /// <summary>
        /// Raised when the buddies are loaded.
        /// </summary>
        event EventHandler<BuddiesLoadedEventArgs> BuddiesLoaded;

        // Properties

        /// <summary>
        /// Enumerates the buddies of the user.
        /// </summary>
        IEnumerable<IBuddy> Buddies { get; }

        // Methods

        /// <summary>
        /// Indicates whether there is a buddy for the given user identifier.
        /// </summary>
        bool HasBuddyForUserId(string objectId);

        /// <summary>
        /// Finds the buddy for the given user identifier.
        /// </summary>
        IBuddy FindBuddyForUserId(string objectId);

        /// <summary>
        /// Removes the buddy belonging to the given user identifier.
        /// </summary>
        Task<bool> RemoveBuddyWithUserIdAsync(string objectId);

        /// <summary>
        /// Removes the buddy with the given identifier.
        /// </summary>
        Task<bool> RemoveBuddyAsync(string objectId);

        /// <summary>
        /// Creates a buddy for the given user identifier.
        /// </summary>
        Task<bool> CreateBuddyAsync(string objectId, IUser userToAdd = null);
    }
}
