using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Softphone;
using Welnolin.LanbeNo.Monitoring;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// A directory user with presence, Teams status, devices, call state and per-user services.
    /// </summary>
    public interface IUser : IContentItem, IContentSearch, IEqualityComparer<IUser>
    {
        /// <summary>
        /// The monitor exists only while monitoring runs, so StartMonitoring must come first,
        /// called from the UI dispatcher thread as noted below.
        /// </summary>
        IDeviceMonitor Monitor { get; }

        MTelephonyDataStore Statistics { get; }

        bool IsIdentityUser { get; }

        /// <summary>
        /// Diversion code and message for the user.
        /// </summary>
        string DiversionCode { get; }

        string DiversionMessage { get; }

        /// <summary>
        /// Gets the first name of the user
        /// </summary>
        string FirstName { get; }

        /// <summary>
        /// Gets the last name of the user
        /// </summary>
        string LastName { get; }

        /// <summary>
        /// Gets the email of the user
        /// </summary>
        string Email { get; }

        /// <summary>
        /// Gets the exteion of the user
        /// </summary>
        string Extension { get; }

        /// <summary>
        /// Gets wether the user has a mobile devices configured.
        /// </summary>
        bool HaveMobile { get; }

        /// <summary>
        /// Gets the extension of the user
        /// </summary>
        IExtension ExtensionObj { get; }

        /// <summary>
        /// Gets the user defined fields
        /// </summary>
        IEnumerable<IDynamicfield> Dynamicfields { get; }

        /// <summary>
        /// Gets whether the user has a primary extension configured (not all users have an extension)
        /// </summary>
        bool HavePrimaryExtension { get; }

        string OrganizationName { get; }

        string OrganizationalTitle { get; }

        string OrganizationalUnit { get; }

        string Location { get; }

        /// <summary>
        /// Describes the user's current line state.
        /// </summary>
        string LineStateInformation { get; }

        bool AllowCreateActivities { get; }

        bool AllowReadActivities { get; }

        bool AllowSetDeviceForwarding { get; }


        /// <summary>
        /// The Teams values are meaningful only when HasTeamsStatus is true.
        /// </summary>
        string TeamsActivity { get; }

        PresenceStatus TeamsAvailability { get; }

        string TeamsNote { get; }

        string TeamsLocation { get; }

        bool HasTeamsStatus { get; }

        IDeviceClass FixedDevices { get; }

        IDeviceClass MobileDevices { get; }

        bool HaveMobileDevices { get; }

        bool HasPresenceMonitor { get; }

        /// <summary>
        ///  Gets the presence status
        /// </summary>
        PresenceStatus PresenceStatus { get; }

        /// <summary>
        /// Gets the presence description
        /// </summary>
        string PresenceDescription { get; }

        /// <summary>
        /// Gets the aggregated line state of all device classes, where the aggregated line state is
        /// defined as the following: <br />
        /// <inheritdoc cref="DeviceMonitor.GetAggregatedLineState" />
        /// </summary>
        SPLineState AggregatedLineState { get; }

        Uri UnconditionalForwardDestination { get; }

        /// <summary>
        /// Settable, so callers can opt in to more detailed activity status.
        /// </summary>
        bool DetailedActivityStatusEnabled { get; set; }

        bool IsBusy { get; }

        bool IsFree { get; }

        /// <summary>
        /// Gets a flag indicating whether this user is an InterTel user.
        /// </summary>
        bool IsGWUser { get; }

        UserPrimaryFunction PrimaryFunction { get; }

        bool HasVoicemail { get; }

        /// <summary>
        /// Starts user monitoring.
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// Should be called from a UIdispatcher thread.
        /// </remarks>
        bool StartMonitoring();

        /// <summary>
        /// Ends the monitoring started by StartMonitoring.
        /// </summary>
        bool StopMonitoring();

        /// <summary>
        /// Check before calling BlindTransfer.
        /// </summary>
        bool CanBlindTransfer { get; }

        void BlindTransfer();

        PropertyPermission ActivityButtonSubjectPersmissions { get; }

        PropertyPermission ActivitySubjectPermission { get; }

        bool SupportsDeviceClassForwarding { get; }

        bool IsDiverted { get; }

        /// <summary>
        /// Gets the Availability of the user based on Teams- and Presence data
        /// </summary>
        AggregatedAvailability Availability { get; }

        /// <summary>
        /// Sets the prefix used for monitoring.
        /// </summary>
        void SetMonitorPrefix(string prefix);

        bool HaveCall { get; }

        /// <summary>
        /// Returns whether the phone was opened.
        /// </summary>
        Task<bool> OpenPhoneAsync();

        /// <summary>
        /// Services scoped to this user.
        /// </summary>
        IActivityService ActivityService { get; }

        IActivityButtonService ActivityButtonService { get; }

        ICallProfileService CallProfileService { get; }

        ICallService CallService { get; }

        ICallHistoryService CallHistoryService { get; }

        IRouteService RouteService { get; }

        IGroupService GroupService { get; }

        IVoicemailService VoicemailService { get; }

        ICallRecordingService CallRecordingService { get; }
    }
}
