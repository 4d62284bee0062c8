using System;
using System.Threading.Tasks;

using Welnolin.LanbeNo.DataObjects.Classes;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Describes actions available for an individual entry in the activity list.
    /// </summary>
    public interface IActivity : IContentItem, IContentSearch
    {
        // Properties

        /// <summary>
        /// Gets whether its allowed to set and read the openphone parameter
        /// </summary>
        bool OpenPhoneAllowed { get; }

        /// <summary>
        /// Indicates whether the phone system should be opened for a remote party
        /// </summary>
        bool OpenPhone { get; }

        /// <summary>
        /// Gets whether its allowed to set and read the untilfurthernotice parameter
        /// </summary>
        bool UntilFurtherNoticeAllowed { get; }

        /// <summary>
        /// Indicates whether a  remote party is diverted until further notice
        /// </summary>
        bool UntilFurtherNotice { get; }

        /// <summary>
        /// Gets whether its allowed to set and read the nextWorkDay parameter
        /// </summary>
        bool NextWorkDayAllowed { get; }

        /// <summary>
        /// Indicates whether a remote party's diversion is expried the next day
        /// </summary>
        bool NextWorkDay { get; }

        /// <summary>
        /// Gets whether setting the from date is allowed
        /// </summary>
        bool FromDateAllowed { get; }

        /// <summary>
        /// Gets whether setting the from time is allowed
        /// </summary>
        bool FromTimeAllowed { get; }

        /// <summary>
        /// Gets whether setting the to date is allowed
        /// </summary>
        bool ToDateAllowed { get; }

        /// <summary>
        /// Gets whether setting the to time is allowed
        /// </summary>
        bool ToTimeAllowed { get; }

        /// <summary>
        /// Gets whether setting device classes is allowed
        /// </summary>
        bool AllowSetDeviceClasses { get; }

        /// <summary>
        /// gets whether reading the devie classes are allowed
        /// </summary>
        bool AllowReadDeviceClasses { get; }

        /// <summary>
        /// Gets a bool, whether the forFixedDevices bool is set
        /// </summary>
        bool ForFixedDevices { get; }

        /// <summary>
        /// Gets a bool, whether the forMobileDevices bool is set
        /// </summary>
        bool ForMobileDevices { get; }

        /// <summary>
        /// The start date for which the remote party should be diverted
        /// </summary>
        DateTime From { get; }

        /// <summary>
        /// The endt date for which the remote party should be diverted
        /// </summary>
        DateTime? To { get; }

        /// <summary>
        /// Gets a string text for the To-Date
        /// </summary>
        string ToText { get; }

        /// <summary>
        /// Gets a string text for the From-Date
        /// </summary>
        string FromText { get; }

        /// <summary>
        /// Gets a boolean indicating whether the activity is currently active for the phonesystem
        /// </summary>
        bool IsActive { get; }

        /// <summary>
        /// Allow the destination override
        /// </summary>
        bool DestinationOverrideAllowed { get; }

        /// <summary>
        /// The destination to which remote parties should divert
        /// </summary>
        string DestinationOverride { get; }
        
        /// <summary>
        /// Determining wether the activity has an overrided destination
        /// </summary>
        bool HaveOverrideDestination { get; }

        /// <summary>
        /// Indicates whether the activity can be edit by the user
        /// </summary>
        bool IsEditable { get; }

        /// <summary>
        /// Indicates whether the activity can be removed by the user
        /// </summary>
        bool IsRemovable { get; }

        /// <summary>
        /// Indicates whether the subject property is writeable or readable
        /// </summary>
        PropertyPermission SubjectPermissions { get; }

        /// <summary>
        /// Custom subject for the worklog entry if the activity send it to the external systems
        /// </summary>
        string Subject { get; }

        /// <summary>
        /// Indicating whether the activity have a disabled subject
        /// </summary>
        bool HaveSubject { get; }
        
        /// <summary>
        /// Descibes the activity's origin entity
        /// </summary>
        ActivityOrigin Origin { get; }

        /// <summary>
        /// Provides a description of the chronology of from and to dates
        /// </summary>
        string TimeperiodDescription { get; }

        /// <summary>
        /// Provides one of the possible chronology states for the activity
        /// </summary>
        ActivityStatus ActivityStatus { get; }

        /// <summary>
        /// Profile of calling operations based on calling through a provider
        /// </summary>
        ICallProfile CallProfile { get; }

        /// <summary>
        /// The activity template that was used to create this activity entry in the first place
        /// </summary>
        /// <remarks>can be null and is only available since 4.5</remarks>
        IActivityTemplate ActivityTemplate { get; }

        // Methods

        /// <summary>
        /// Delete the activity
        /// </summary>
        /// <returns>True if the activity was successfully deleted, otherwise false</returns>
        Task<bool> DeleteAsync();

        /// <summary>
        /// Update all writable attributes of the existing activiy
        /// </summary>
        Task<bool> UpdateAsync(IActivityTemplate template, bool openPhone, bool untilFurtherNotice, bool nextWorkDay, DateTime from, DateTime? to, string destinationOverride, string message, bool forFixedDevices, bool forMobileDevices, ICallProfile callProfile);

        /// <summary>
        /// Reset the activity lists, it is additionally casched by the MyActivity queries
        /// </summary>
        void ForceRefresh();
    }
}
