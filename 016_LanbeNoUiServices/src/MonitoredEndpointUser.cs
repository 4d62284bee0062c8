using System;
using System.Collections.Generic;
using System.Linq;
using LanbeNo.Ui.Infrastructure;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Softphone;
using System.Threading.Tasks;

// ReSharper disable LocalizableElement

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// A user for a monitored address whose line, forwarding and presence values are filled in from
    /// monitor updates.
    /// </summary>
    public sealed class MonitoredEndpointUser : MonitoredUserBase, IUser
    {

        bool _disposed;

        #region - Constructor / Destructor

        public MonitoredEndpointUser(string address)
        {
            Title = address;
            Extension = address;
            ExtensionObj = new Extension(address);
            Dynamicfields = Enumerable.Empty<IDynamicfield>();

            // Availability is unknown until we get some updated availability
            Availability = AggregatedAvailability.Grey;
        }

        #endregion

        #region - Properties

        /// <summary>
        /// Implementation not supported
        /// </summary>
        public bool IsIdentityUser => false;

        public override ContentItemType ContentType => ContentItemType.User;

        /// <summary>
        /// Not implemented by this endpoint
        /// </summary>
        public MTelephonyDataStore Statistics => null;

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

        #endregion

        /// <summary>
        /// Unused BLTR implementation
        /// </summary>
        public void BlindTransfer()
        {
            // ignored for now
        }

        /// <summary>
        /// UNSUPPORTED this time
        /// </summary>
        /// <returns></returns>
        public Task<bool> OpenPhoneAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            tcs.SetResult(false);
            return tcs.Task;
        }

        #region - Nonsense comparer

        public bool Equals(IUser x, IUser y)
        {
            if (ReferenceEquals(x, y))
                return true;

            if (x != null && y != null &&
               !string.IsNullOrEmpty(x.ObjectId) && string.Equals(x.ObjectId, y.ObjectId, StringComparison.InvariantCulture))
                return true;

            return false;
        }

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

        public ICallProfileService CallProfileService => throw new NotSupportedException();

        /// <summary>
        /// ActivityService returns null here while the other services throw, so callers must check
        /// for null.
        /// </summary>
        public IActivityService ActivityService => null;

        public ICallService CallService => throw new NotSupportedException();

        public ICallHistoryService CallHistoryService => throw new NotSupportedException();

        public IRouteService RouteService => throw new NotSupportedException();

        public IGroupService GroupService => throw new NotSupportedException();

        public IVoicemailService VoicemailService => throw new NotSupportedException();

        public ICallRecordingService CallRecordingService => throw new NotSupportedException();

        public IActivityButtonService ActivityButtonService => throw new NotSupportedException();

        public bool IsGWUser => false;

        #endregion

        #region - Methods called from internally

        protected override void OnAvailabilityStatusUpdated()
        {
            // Both monitors are read into locals once, so the whole update works on the same pair
            // of monitors.
            var presenceStatusObj = PresenceMonitor;
            var lineStatusObj = LineMonitor;

            // This is the fixed or fixed+mobile device counters from aggregation
            // Get DVF for fixed lines
            Uri dvf = null;

            // Retrieve main status line for the fixed devices only
            var lineStatus = SPLineState.UnReachable;
            if (lineStatusObj != null)
            {
                // retrieving the aggregated value that does not include mobiles (renamed)
                lineStatus = lineStatusObj.AggregateLineState; 
                dvf = lineStatusObj.ForwardUnconditional;
            }
            
            // Acquire a copy of the current presence status
            var presenceStatus = PresenceStatus.Online;
            if (presenceStatusObj != null)
            {
                if (presenceStatusObj.State == MonitorState.Active)
                {
                    // This is the user added presence status
                    presenceStatus = presenceStatusObj.Status;
                }

                // Calculate the description
                OnComposePresenceDescription(presenceStatusObj.ToTime.GetValueOrDefault());

                DiversionCode = presenceStatusObj.StatusTitle;
                DiversionMessage = presenceStatusObj.UserTitle;
            }

            // Only a ringing line counts as a call here; other line states leave HaveCall false.
            bool gotCall = lineStatus == SPLineState.Ringing;

            HaveCall = gotCall;
            AggregatedLineState = lineStatus;
            UnconditionalForwardDestination = dvf;
            PresenceStatus = presenceStatus;

            // Set final availability representation
            UpdateAggregatedAvailability();
        }

        #endregion

        private void UpdateAggregatedAvailability()
        {
            var presence = PresenceStatus;
            var callSummary = AggregatedLineState;
            var device = FixedDevices;
            // A missing fixed device summary counts as state 0, so the result is never free and is
            // only busy through presence or ringing.
            int balance = (int?)device?.State ?? 0;

            // true when the device state is 2 and status is NOT available, or status is BRB
            bool busy = (balance == 2 && presence != PresenceStatus.Online) ||
                presence == PresenceStatus.BeRightBack;

            // true when the device state is 2 and status is available
            bool free = (balance == 2 && presence == PresenceStatus.Online);

            // final
            bool finalBusy = busy || callSummary == SPLineState.Ringing;

            // Busy is checked before free, and anything that is neither shows as Online.
            Availability = (finalBusy ? AggregatedAvailability.Red :
                (free ? AggregatedAvailability.Green : AggregatedAvailability.Green) );
        }

        protected override void Dispose(bool disposing)
        {
            // Repeated calls are ignored, so the base class is disposed only once.
            if (_disposed)
                return;

            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
