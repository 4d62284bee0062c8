using System;
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Describes generalized functionality for activity button content items.
    /// </summary>
    public interface IActivityButton : IContentItem, IContentSearch
    {
        // Properties

        /// <summary>
        /// Gets a value indicating whether the activity button can be activated at present.
        /// </summary>
        bool CanActivate { get; }

        /// <summary>
        /// Gets a value indicating whether the activity button can be updated at present.
        /// </summary>
        bool CanUpdate { get; }

        /// <summary>
        /// Gets a value indicating whether the activity button can be deleted at present.
        /// </summary>
        bool CanDelete { get; }

        /// <summary>
        /// Toggles the button to activated or de-activated depending on the state.
        /// </summary>
        void Activate();

        /// <summary>
        /// Deletes the activity button from the system.
        /// </summary>
        void Delete();

        /// <summary>
        /// gets the id of the acitvity template on which the button is based
        /// </summary>
        string ActivityTemplateId { get ; }

        /// <summary>
        /// Gets whether a return phone Number is provided.
        /// </summary>
        bool HasRedirectNumber { get; }

        /// <summary>
        /// Gets/Sets the return phone number for the Activity Button
        /// </summary>
        Uri RedirectNumber { get; set; }

        /// <summary>
        /// Gets/Sets the ReturnTime type for the Activity Button.
        /// </summary>
        ReturnTimeType ReturnTimeType { get; set; }

        /// <summary>
        /// Gets/Sets whether on return type Time, the Button should open the system again
        /// </summary>
        bool OpenPhone { get; set; }

        /// <summary>
        /// Gets/Sets the return Time when the ReturnType is time.
        /// </summary>
        TimeSpan TimeOfDay { get; set; }

        /// <summary>
        /// Gets/Sets the AddMinutes if the ReturnType is TimeAfter.
        /// </summary>
        int AddMinutes { get; set; }

        /// <summary>
        /// Gets an alternative subject for this button, directing the destination
        /// </summary>
        string Subject { get; }

        /// <summary>
        /// Indicates whether the activity button is allowed to set the subject property
        /// </summary>
        bool SubjectAllowsWrite { get; }

        /// <summary>
        /// Indicates whether the activity button is allowed to read the subject property
        /// </summary>
        bool SubjectAllowsRead { get; }

        /// <summary>
        /// Indicates whether the subject property is writeable or readable
        /// </summary>
        PropertyPermission SubjectPermissions { get;  }

        /// <summary>
        /// Profile of calling operations based on calling through a provider
        /// </summary>
        ICallProfile CallProfile { get; }

        /// <summary>
        /// Gets a set defintion initially used to create this button, if available
        /// </summary>
        string Explanation { get; }

        /// <summary>
        /// Gets whether the button is specialized to be used from fixed devices
        /// </summary>
        bool ForFixedDevices { get; }

        /// <summary>
        /// Gets whether the button is specialized to be used from mobile devices
        /// </summary>
        bool ForMobileDevices { get; }

        // Methods

        /// <summary>
        /// Updates the activity 
        /// </summary>
        Task<ILanbeNoAsyncResult> UpdateAsync(IActivityTemplate activityTemplate, string title, bool openPhone, bool untilFurtherNotice, bool nextWorkDay, DateTime? to, int addMinutes, string destination, string subject, bool forFixedDevices, bool forMobileDevices, ICallProfile callProfile);
    }
}
