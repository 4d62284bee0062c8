/*
 * Holds a read-only summary of one telephony group for display: title, extension, queue state,
 * queued call count, member counts and how long the oldest queued call has waited. Reload queries
 * the group through the client context from the current user's point of view. When the query
 * succeeds and yields a telephony group, LoadDataObject copies its fields into the properties.
 * Each setter raises a notification only on a real change, and also notifies TotalMemberCount and
 * WarnNoUserLoggedIn where they depend on it. Nothing is loaded at construction, so the properties
 * hold defaults until a Reload completes.
 */
using Welnolin;
using Newtonsoft.Json.Linq;
using Welnolin.Net;
using Unity;
using System;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Interop;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using LanbeNo.Ui.Infrastructure;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Presence;

namespace LanbeNo.Ui.Services
{
    public sealed class TelephonyGroupSnapshot : ContentItemBase, ITelephonyGroupSnapshot
    {
        private bool _disposed;
        
        /// <summary>
        /// Reference to the group to query; set once at construction and reused by every Reload.
        /// </summary>
        private readonly DataObjectReference _dataObjectReference;

        /// <summary>
        /// Last loaded group object; null until the first successful Reload.
        /// </summary>
        private TelephonyGroupDataObject _dataObject;


        private IExtension _extensionObj;
        private string _extension;
        private TimeSpan? _longestQueueingCallTime;
        private bool _isLoggedOn;
        private bool _isQueueOpen;
        private int _numQueueingCalls;
        private int _freeMembersCount;
        private int _loggedOnMemberCount;
        private int _loggedOffMemberCount;

        public TelephonyGroupSnapshot(DataObjectReference dataObjectReference)
            : base(Platform.Current.GetLogWriter("Groups"))
        {
            _dataObjectReference = dataObjectReference;
        }

        /// <summary>
        /// Replaces every property from the given group object; a null argument throws
        /// ArgumentNullException before anything changes.
        /// </summary>
        private void LoadDataObject(TelephonyGroupDataObject dataObject)
        {
            _dataObject = dataObject ?? throw new ArgumentNullException(nameof(dataObject));

            ObjectId = dataObject.ObjectId;

            var commonName = dataObject.CommonName;
            // A blank common name falls back to a fixed placeholder title.
            Title = string.IsNullOrWhiteSpace(commonName) ? "Okänd" : commonName;

            var extTitle = dataObject.Extension;
            Extension = string.IsNullOrWhiteSpace(extTitle) ? "" : extTitle;
            // A new Extension object is built on every load, with a null extension becoming an
            // empty string, so ExtensionObj's reference check raises a notification each time.
            ExtensionObj = new Extension(extTitle ?? "", isPrimary: true);
            
            IsLoggedOn = dataObject.Active;

            // The queue counts as open only when the group's status availability is Online.
            IsQueueOpen = (dataObject.Status.Availability == PresenceStatus.Online);
            NumQueueingCalls = dataObject.QueueCallsCount;


            // Enabled members count as logged on, and those that are also available count as free;
            // disabled members count as logged off. For example, members (enabled, available),
            // (enabled, not available) and (disabled) give 2 logged on, 1 free and 1 logged off.
            int loggedOffMemberCount = 0;
            int loggedOnMemberCount = 0;
            int freeMembersCount = 0;

            foreach (var memberDataObject in dataObject.Members) {
                if (memberDataObject.IsEnabled) {
                    loggedOnMemberCount++;
                    if (memberDataObject.IsAvailable) {
                        freeMembersCount++;
                    }
                }
                else {
                    loggedOffMemberCount++;
                }
            }

            // Counts are assigned only after the loop, so each property changes at most once per
            // load.
            LoggedOnMemberCount = loggedOnMemberCount;
            LoggedOffMemberCount = loggedOffMemberCount;
            FreeMembersCount = freeMembersCount;

            var queueCallsLongestWaitingSinceUtc = dataObject.QueueCallsLongestWaitingSinceUtc;
            if (queueCallsLongestWaitingSinceUtc != null) {
                // Local now minus the UTC start converted to local time; a call that started three
                // minutes ago gives three minutes. The value is fixed at load and does not grow
                // until the next Reload.
                LongestQueuedCallTime = DateTime.Now - ((DateTime)queueCallsLongestWaitingSinceUtc).ToLocalTime();
            }
            else {
                LongestQueuedCallTime = null;
            }

            // Raised again at the end so bindings re-read the warning once all counts are final.
            OnPropertyChanged(nameof(WarnNoUserLoggedIn));
        }

        

        internal TelephonyGroupDataObject DataObject => _dataObject;

        public override ContentItemType ContentType => ContentItemType.TelephonyGroupSnapshot;

        public string DisplayName => Title;

        /// <summary>
        /// Never returns null: an unset extension reads as an empty string.
        /// </summary>
        public string Extension 
        {
            get => _extension ?? "";
            set => SetValue(ref _extension, value, nameof(Extension));
        }

        public IExtension ExtensionObj 
        {
            get => _extensionObj;
            private set 
            {
                if (! ReferenceEquals(_extensionObj, value)) 
                {
                    _extensionObj = value;
                    OnPropertyChanged();
                }
            }
        }


        

        

        public bool IsLoggedOn
        {
            get => _isLoggedOn;
            private set 
            {
                if (_isLoggedOn != value) 
                {
                    _isLoggedOn = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsQueueOpen
        {
            get => _isQueueOpen;
            private set 
            {
                if (_isQueueOpen != value) 
                {
                    _isQueueOpen = value;
                    OnPropertyChanged();
                }
            }
        }

        public int NumQueueingCalls
        {
            get => _numQueueingCalls;
            private set 
            {
                if (_numQueueingCalls != value) 
                {
                    _numQueueingCalls = value;
                    OnPropertyChanged();
                    // The warning depends on the queued call count, so it is notified here too.
                    OnPropertyChanged(nameof(WarnNoUserLoggedIn));
                }
            }
        }
        
        public int FreeMembersCount
        {
            get => _freeMembersCount;
            private set 
            {
                if (_freeMembersCount != value) 
                {
                    _freeMembersCount = value;
                    OnPropertyChanged();
                }
            }
        }

        public int LoggedOnMemberCount
        {
            get => _loggedOnMemberCount;
            private set 
            {
                if (_loggedOnMemberCount != value) 
                {
                    _loggedOnMemberCount = value;
                    OnPropertyChanged();
                    // Both the total and the warning depend on this count.
                    OnPropertyChanged(nameof(TotalMemberCount));
                    OnPropertyChanged(nameof(WarnNoUserLoggedIn));
                }
            }
        }

        public int LoggedOffMemberCount
        {
            get => _loggedOffMemberCount;
            private set 
            {
                if (_loggedOffMemberCount != value) 
                {
                    _loggedOffMemberCount = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(TotalMemberCount));
                }
            }
        }

        public int TotalMemberCount => LoggedOnMemberCount + LoggedOffMemberCount;


        public TimeSpan? LongestQueuedCallTime 
        {
            get => _longestQueueingCallTime;
            private set 
            {
                if (_longestQueueingCallTime != value) 
                {
                    _longestQueueingCallTime = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// True when calls are queueing but no member is logged on; for example, 2 queued calls and
        /// 0 enabled members gives true. It reads the fields, so it reflects the last load.
        /// </summary>
        public bool WarnNoUserLoggedIn => (_numQueueingCalls > 0 && _loggedOnMemberCount == 0);

        public async Task Reload() 
        {
            // Builds a user reference from the signed-in user's ObjectId so the group is queried
            // from that user's point of view.
            var userRef = ClientService.ClientContext.Context.Core.CreateDataObjectReference("user", ClientService.ClientContext.CurrentUser.ObjectId);
            var output = await ClientService.ClientContext.Context.Core.QueryDataObjectAsync(_dataObjectReference, DataObjectContext.WithPointOfView(userRef));

            // A failed query, or a result that is not a telephony group, leaves the previous
            // values untouched and raises no error.
            if (output.Result) 
            {
                var teleGroup = output.Value.AsTelephonyGroup();
                if (teleGroup != null) 
                {
                    LoadDataObject(teleGroup);
                }
            }
        }

        /// <summary>
        /// Ordering is not supported, and every call throws.
        /// </summary>
        public int CompareTo(object obj) => throw new NotSupportedException();

        /// <summary>
        /// Only records disposal; the snapshot holds no event subscriptions of its own to release.
        /// </summary>
        protected override void Dispose(bool disposing) 
        {
            if (_disposed) { return; }
            _disposed = disposing;
        }
    }
}
