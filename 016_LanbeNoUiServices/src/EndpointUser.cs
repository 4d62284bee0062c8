using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Softphone;

// ReSharper disable LocalizableElement

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Read-only user made from a directory endpoint or a bare address. Most members return fixed
    /// empty or false values, and the service members throw NotSupportedException.
    /// </summary>
    public class EndpointUser : ContentItemBase, IUser
    {
        private readonly EndpointDataObject dataObject;

        public EndpointUser(EndpointDataObject dataObject)
            : base(Welnolin.Platform.Current.GetLogWriter("User"))
        {
            this.dataObject = dataObject ?? throw new ArgumentNullException(nameof(dataObject));

            // Copy Cds fields that are relevant
            Title = dataObject.CommonName;
            // Extension keeps the raw text, and ExtensionObj parses it. When the text doesn't
            // parse, ExtensionObj allows no call or transfer while HavePrimaryExtension can still
            // be true.
            Extension = dataObject.Extension;

            ExtensionObj = new Extension(dataObject.Extension);
            Dynamicfields = new List<IDynamicfield>();
        }

        /// <summary>
        /// This overload leaves the data object unset.
        /// </summary>
        public EndpointUser(string address)
            : base(Welnolin.Platform.Current.GetLogWriter("User"))
        {
            Title = address;
            Extension = address;
            ExtensionObj = new Extension(address);
            Dynamicfields = Enumerable.Empty<IDynamicfield>();
        }

        #region - Properties

        /// <summary>
        /// Implementation not supported
        /// </summary>
        public bool IsIdentityUser => false;

        public override ContentItemType ContentType => ContentItemType.User;

        /// <summary>
        /// Not implemented by this endpoint
        /// </summary>
        public IDeviceMonitor Monitor => null;

        /// <summary>
        /// Not implemented by this endpoint
        /// </summary>
        public MTelephonyDataStore Statistics => null;

        /// <summary>
        /// Retrieve the diverting code
        /// </summary>
        public string DiversionCode => string.Empty;

        /// <summary>
        /// Retrieve the diverting message
        /// </summary>
        public string DiversionMessage => string.Empty;

        /// <summary>
        /// Retrieve a flag about if there is an active call
        /// </summary>
        public bool HaveCall => false;

        /// <summary>
        /// Return the first name
        /// </summary>
        public string FirstName => string.Empty;

        /// <summary>
        /// Return the last name
        /// </summary>
        public string LastName => string.Empty;

        /// <summary>
        /// Returns the email
        /// </summary>
        public string Email => string.Empty;

        public bool HaveMobile => false;

        /// <summary>
        /// Get the extension if present
        /// </summary>
        public string Extension { get; }

        /// <summary>
        /// Check if the extension is present
        /// </summary>
        public bool HavePrimaryExtension => !string.IsNullOrWhiteSpace(Extension);

        /// <summary>
        /// Return a class representing the extension
        /// </summary>
        public IExtension ExtensionObj { get; }

        /// <summary>
        /// Array of data fields to display
        /// </summary>
        public IEnumerable<IDynamicfield> Dynamicfields { get; }

        /// <summary>
        /// Gets the primary work site of the user
        /// </summary>
        public string OrganizationName => string.Empty;

        /// <summary>
        /// Gets the user defined string
        /// </summary>
        public string OrganizationalTitle => string.Empty;

        /// <summary>
        /// Gets the user defined string
        /// </summary>
        public string OrganizationalUnit => string.Empty;

        /// <summary>
        /// Gets the user defined string
        /// </summary>
        public string Location => string.Empty;

        /// <summary>
        /// Retrieve the line state information
        /// </summary>
        public string LineStateInformation => string.Empty;

        /// <summary>
        /// Not supported by this endpoint, because of performance issues
        /// </summary>
        public bool AllowCreateActivities => false;

        /// <summary>
        /// Not supported by this endpoint, because of performance issues
        /// </summary>
        public bool AllowReadActivities => false;

        /// <summary>
        /// The activity text, set by the user self or something else
        /// </summary>
        public string TeamsActivity => string.Empty;

        /// <summary>
        /// The users chosen availability regardless of other states
        /// </summary>
        public PresenceStatus TeamsAvailability => PresenceStatus.Offline;

        /// <summary>
        /// The note associated with the availability of the user, set by the user self
        /// </summary>
        public string TeamsNote => string.Empty;

        /// <summary>
        /// The location asscociated with the availability of the user, set by the user self
        /// </summary>
        public string TeamsLocation => string.Empty;
        
        /// <summary>
        /// Always false for this endpoint
        /// </summary>
        public bool HasTeamsStatus => false;

        /// <summary>
        /// The fixed device summary
        /// </summary>
        public IDeviceClass FixedDevices => null;
        
        /// <summary>
        /// Depricated 11/2020, holder of mobile gateways
        /// </summary>
        public IDeviceClass MobileDevices => null;

        /// <summary>
        /// Depricated 11/2020
        /// </summary>
        public bool HaveMobileDevices => false;

        /// <summary>
        /// Always false for this endpoint
        /// </summary>
        public bool HasPresenceMonitor => false;

        /// <summary>
        /// Retrieves the current presence status
        /// </summary>
        public PresenceStatus PresenceStatus => PresenceStatus.Offline;

        /// <summary>
        /// Retrieves the presence description, note of user
        /// </summary>
        public string PresenceDescription => string.Empty;

        /// <summary>
        /// The aggregated line state from all summaries
        /// </summary>
        public SPLineState AggregatedLineState => SPLineState.Unknown;

        /// <summary>
        /// Returns true if there is no active call and idletime is high enough
        /// </summary>
        public bool IsFree => false;

        /// <summary>
        /// Returns true if there is an active call or active team status
        /// </summary>
        public bool IsBusy => false;

        /// <summary>
        /// Calculates the primary function of this instance
        /// </summary>
        public UserPrimaryFunction PrimaryFunction => UserPrimaryFunction.None;

        /// <summary>
        /// True when there is unread voicemail
        /// Not supported by this endpoint
        /// </summary>
        public bool HasVoicemail => false;

        /// <summary>
        /// Returns false when the endpoint does not support it
        /// </summary>
        public bool CanBlindTransfer => false;

        /// <summary>
        /// Not enabled because of performance issues
        /// </summary>
        public PropertyPermission ActivityButtonSubjectPersmissions => PropertyPermission.ReadOnly;

        /// <summary>
        /// Not enabled because of performance issues
        /// </summary>
        public PropertyPermission ActivitySubjectPermission => PropertyPermission.ReadOnly;

        /// <summary>
        /// Returns false because this instance does not have device classes monitoring
        /// </summary>
        public bool SupportsDeviceClassForwarding => false;

        /// <summary>
        /// Gets the users availability status
        /// </summary>
        public AggregatedAvailability Availability => AggregatedAvailability.Grey;

        /// <summary>
        /// Returns the current unconditional forwarding
        /// </summary>
        public Uri UnconditionalForwardDestination => null;

        #endregion

        /// <summary>
        /// Unused BLTR implementation
        /// </summary>
        public void BlindTransfer()
        {
            // ignored for now
        }

        #region - Methods


        /// <summary>
        /// Sets the prefix to use for key mapping for statistic field values
        /// </summary>
        /// <param name="prefix"></param>
        public void SetMonitorPrefix(string prefix)
        {
            // ignored for now, was a bad idea
        }

        /// <summary>
        /// Begin the monitoring of this user
        /// </summary>
        /// <returns></returns>
        public virtual bool StartMonitoring()
        {
            // This user never starts monitoring, so callers always get false.
            return false;
        }

        /// <summary>
        /// Stops monitoring while re-enabling content aggregation
        /// </summary>
        /// <returns></returns>
        public bool StopMonitoring()
        {
            return false;
        }

        /// <summary>
        /// UNSUPPORTED this time
        /// </summary>
        /// <returns></returns>
        public Task<bool> OpenPhoneAsync()
        {
            // Returns a task that has already completed with false.
            var tcs = new TaskCompletionSource<bool>();
            tcs.SetResult(false);
            return tcs.Task;
        }
        #endregion

        /// <summary>
        /// Always false for this endpoint
        /// </summary>
        public bool IsDiverted => false;

        #region - Nonsense comparer

        /// <summary>
        /// Two users are equal when they are the same reference or share a non-empty ObjectId,
        /// compared case-sensitively.
        /// </summary>
        public bool Equals(IUser x, IUser y)
        {
            if (ReferenceEquals(x, y))
                return true;

            if (x != null && y != null &&
               !string.IsNullOrEmpty(x.ObjectId) && string.Equals(x.ObjectId, y.ObjectId, StringComparison.InvariantCulture))
                return true;

            return false;
        }

        /// <summary>
        /// The hash comes from ObjectId, as Equals does, or from the object itself when it has no
        /// id; obj must not be null.
        /// </summary>
        public int GetHashCode(IUser obj)
        {
            return unchecked(13 * 7 + (string.IsNullOrEmpty(obj.ObjectId) ? obj.GetHashCode() : StringComparer.InvariantCulture.GetHashCode(obj.ObjectId)));
        }
        #endregion

        #region - Stats? blank

        /// <summary>
        /// Gets or sets the flag needed to handle detailed statistics display
        /// </summary>
        public bool DetailedActivityStatusEnabled { get => false; set { } }

        /// <summary>
        /// These service members throw on access, so callers must not read them from this user
        /// type.
        /// </summary>
        public ICallProfileService CallProfileService => throw new NotSupportedException();

        public IActivityService ActivityService => throw new NotSupportedException();

        public ICallService CallService => throw new NotSupportedException();

        public ICallHistoryService CallHistoryService => throw new NotSupportedException();

        public IRouteService RouteService => throw new NotSupportedException();

        public IGroupService GroupService => throw new NotSupportedException();

        public IVoicemailService VoicemailService => throw new NotSupportedException();

        public ICallRecordingService CallRecordingService => throw new NotSupportedException();

        public IActivityButtonService ActivityButtonService => throw new NotSupportedException();

        /// <summary>
        /// Reading this property throws, unlike the other flags here, which return false.
        /// </summary>
        public bool AllowSetDeviceForwarding => throw new NotSupportedException();

        public bool IsGWUser => false;

        #endregion
    }
}
