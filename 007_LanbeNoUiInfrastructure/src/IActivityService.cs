using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
	/// <summary>
	/// Describes the required functionality of the activity service.
	/// </summary>
	public interface IActivityService : ILanbeNoService
	{
        // Events

        /// <summary>
        /// Raised when activities are loaded.
        /// </summary>
        event EventHandler<ActivitiesLoadedEventArgs> ActivitiesLoaded;

        /// <summary>
        /// Raised when activity templates are loaded.
        /// </summary>
        event EventHandler<ActivityTemplatesLoadedEventArgs> ActivityTemplatesLoaded;

        // Properties

        /// <summary>
        /// Enumerates the list of activities currently on file for the user.
        /// </summary>
        IEnumerable<IActivity> Activities { get; }
		
        /// <summary>
        /// Enumerates the list of activity templates currently on file for the user.
        /// </summary>
        IEnumerable<IActivityTemplate> ActivityTemplates { get; }

        // Methods
		
        /// <summary>
        /// Creates a new activity based on the given activity template, specifying a time-limit.
        /// </summary>
        /// <param name="activityTemplateObjectId">The identifier of the activity template to use automatically create the activity.</param>
        /// <param name="openPhone">True or false indicating whether the phone should automatically be opened.</param>
        /// <param name="untilFurtherNotice">True if the phone activity should continue until further notice (indefinitely), otherwise false.</param>
        /// <param name="nextWorkDay">True if the activities should delete themselves in the next morning.</param>
        /// <param name="from">The lifetime from when the activity is active.</param>
        /// <param name="to">The lifetime to when the activity automatically deactivates.</param>
        /// <param name="callProfile">The optional call profile for the activity</param>
        /// <param name="targetUser">The optional user for whom the activity is created</param>
        /// <returns>True indicating the creation was a success, otherwise false.</returns>
        Task<bool> CreateActivityAsync(string activityTemplateObjectId, bool openPhone, bool untilFurtherNotice, bool nextWorkDay, DateTime from, DateTime? to, string destinationOverride, string message, bool forFixedDevices, bool forMobileDevices, ICallProfile callProfile = null, IUser targetUser = null);

        /// <summary>
        /// Loads the currently associated list of activities.
        /// </summary>
        /// <returns>True of false indicating success of the operation.</returns>
        Task<bool> LoadActivitiesAsync();

        /// <summary>
        /// Loads the currently associated list of activity templates.
        /// </summary>
        /// <returns>True of false indicating success of the operation.</returns>
        Task<bool> LoadActivityTemplatesAsync();

        /// <summary>
        /// Gets a template for exact the requested as far as existing.
        /// </summary>
        /// <returns>null or the templates matching the input.</returns>
        Task<IActivityTemplate> LoadActivityTemplateAsync(int pabxCode);

        /// <summary>
        /// Indicates whether or not a diversion to the system is in the Pachesis subsystem of
        /// the <see cref="CallForwardingService"/> <see cref="ICallForwardingService.SubSystemName"/>
        /// </summary>
        /// <returns>TRUE if an activity destination Pachesis is active, otherwise FALSE</returns>
        bool IsActiveActivityOpen();

        /// <summary>
        /// Gets an indication of whether call profiles are supported
        /// </summary>
        bool SupportsCallProfiles { get; }
    }
}
