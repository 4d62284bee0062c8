/*
 * Presents one call history record as a UI content item over a CallHistoryDataObject.
 * InitDataObject copies and derives the displayed values from the data object: durations, date
 * text, cause, callable number and the missed-call flag. It also starts name-resolution
 * subscriptions whose callbacks later fill RemoteName, Title and CompletaryName, and hooks the
 * data object's PropertyChanged to relay message, tag and reservation changes. ForceRefresh
 * repeats that initialisation and then raises notifications on the UI thread. Call, delete and
 * reserve actions go through the current user's call service or the data object, and Dispose
 * detaches the handler and cancels both subscriptions.
 */
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using System;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Helpers;
using CallHistoryCause = LanbeNo.Ui.Infrastructure.CallHistoryCause;
using CallHistoryCauseDataObject = Welnolin.LanbeNo.DataObjects.Classes.CallHistoryCause;

namespace LanbeNo.Ui.Services
{
    public class CallHistory : ContentItemBase, ICallHistory
    {
        /// <summary>
        /// Subscriptions that resolve the names of the remote party and the completary party. Each
        /// is replaced by the instance its callback receives, and is cancelled on re-initialisation
        /// or dispose.
        /// </summary>
        private INameResolutionSubscription _aniNameSubscription;

        private INameResolutionSubscription _cmpNameSubscription;

        private readonly CallHistoryDataObject _dataObject;

        private DateTime _dateCreatedUtc;

        private TimeSpan _duration;

        private CallHistoryCause _cause;

        private CallHistoryType _type;

        private string _dateCreatedString = string.Empty;

         string _formattedDuration = string.Empty;

         string _formattedDurationShort = string.Empty;

     string _remoteAddress = string.Empty;

         string _remoteName = string.Empty;

         string _completaryAddress = string.Empty;

        string _completaryName = string.Empty;

       string _answeredByName = string.Empty;

       string _answeredByAddress = string.Empty;

        bool _disposed;

         string _callableRemoteAddress = String.Empty;

         string _reservedByName = String.Empty;

        bool _isMissedCall;

         TimeSpan _waitTime;

        /// <summary>
        /// Stays null unless the data object's point of view is a telephony-group;
        /// IsGroupHistoryItem reads null as false.
        /// </summary>
        private bool? _isGroupHistoryItem;

        public CallHistory(CallHistoryDataObject historyObject, Welnolin.LogWriter log) : base(log)
        {
            if (historyObject == null)
            {
                throw new ArgumentNullException(nameof(historyObject));
            }

            _dataObject = historyObject;

            InitDataObject(historyObject);
        }

        public override ContentItemType ContentType => ContentItemType.History;

        public bool IsGroupHistoryItem
        {
            get { return _isGroupHistoryItem == true; }
        }

        /// <summary>
        /// Forwarded means a completary party exists and differs from the remote party, ignoring
        /// case. Remote "100" with completary "200" is forwarded, while "100" with "100", or an
        /// empty completary, is not.
        /// </summary>
        public bool IsCallForwarded => !string.IsNullOrEmpty(_completaryAddress) &&
                                       !string.Equals(_remoteAddress, _completaryAddress,
                                           StringComparison.InvariantCultureIgnoreCase);

        public string ReservedByName
        {
            get { return _reservedByName; }
            set { Set(ref _reservedByName, value); }
        }

        /// <summary>
        /// Only a tag held by an object of class "user" counts, and its id is compared
        /// case-insensitively with the signed-in user's id.
        /// </summary>
        public bool IsReservedByMe
        {
            get
            {
                var objRef = _dataObject.TaggedBy;
                if (objRef == null)
                {
                    return false;
                }

                if (objRef.ObjectClass != "user")
                {
                    return false;
                }

                var objId = objRef.ObjectId;
                var myId = ClientService.ClientContext.CurrentUser.ObjectId;
                return string.Equals(objId, myId, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// A tag held by anything other than a "user" object is treated as not reserved.
        /// </summary>
        public bool IsReserved
        {
            get
            {
                var objRef = _dataObject.TaggedBy;
                if (objRef == null)
                {
                    return false;
                }

                if (objRef.ObjectClass != "user")
                {
                    return false;
                }

                return true;
            }
        }

        public bool IsMissedCall
        {
            get
            {
                return _isMissedCall;
            }

            set
            {
                SetValue(ref _isMissedCall, value);
            }
        }
       public string ActivityTitle => _dataObject.ActivityTitle;

        public string AnsweredByName
        {
            get
            {
                return _answeredByName;
            }

            set
            {
                SetValue(ref _answeredByName, value);
            }
        }

        public string AnsweredByAddress
        {
            get
            {
                return _answeredByAddress;
            }

            set
            {
                SetValue(ref _answeredByAddress, value);
            }
        }

        public string CompletaryAddress
        {
            get
            {
                return _completaryAddress;
            }

            set
            {
                SetValue(ref _completaryAddress, value);
            }
        }

        public string CompletaryName
        {
            get
            {
                return _completaryName;
            }

            set
            {
                SetValue(ref _completaryName, value);
            }
        }

        public CallHistoryCause Cause
        {
            get { return _cause; }
            set { Set(ref _cause, value); }
        }

        public CallHistoryType Type
        {
            get
            {
                return _type;
            }

            set
            {
                Set(ref _type, value);
            }
        }

        public CallHistoryDataObject DataObject
        {
            get { return _dataObject; }
        }

        public string DateCreatedString
        {
            get { return _dateCreatedString; }
            set { SetValue(ref _dateCreatedString, value); }
        }

        public DateTime DateCreatedUtc
        {
            get { return _dateCreatedUtc; }
            set { Set(ref _dateCreatedUtc, value); }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            set { Set(ref _duration, value); }
        }

        public string FormattedDuration
        {
            get { return _formattedDuration; }
            set { SetValue(ref _formattedDuration, value); }
        }

        public string FormattedDurationShort
        {
            get { return _formattedDurationShort; }
            set { SetValue(ref _formattedDurationShort, value); }
        }

        public string RemoteAddress
        {
            get { return _remoteAddress; }
            set { SetValue(ref _remoteAddress, value); }
        }

        public string RemoteAddressToCall => _callableRemoteAddress;

        public string RemoteName
        {
            get { return _remoteName; }
            set { SetValue(ref _remoteName, value); }
        }

        public bool HaveVerifiedIdentity => _dataObject.EIDIdentity.IsValid;

        /// <summary>
        /// A message reference counts only when its object class is "message".
        /// </summary>
        public bool HaveMessage
        {
            get
            {
                var objRef = _dataObject.Message;
                return objRef != null && "message" == objRef.ObjectClass;
            }
        }

        /// <summary>
        /// Dereferences the Message reference directly, so it relies on HaveMessage being true. A
        /// reference that resolves to null yields null instead of a Voicemail.
        /// </summary>
        public async Task<IVoicemail> ResolveMessageAsync()
        {
            var dataObj = await _dataObject.Message.ResolveAsync();
            if (dataObj == null)
            {
                return null;
            }

            return new Voicemail(dataObj.AsMessage());
        }

        /// <summary>
        /// InitDataObject writes _waitTime directly. Only this setter raises the change
        /// notification, and only when the value differs.
        /// </summary>
        public TimeSpan WaitTime
        {
            get
            {
                return _waitTime;
            }

            private set
            {
                if (!_waitTime.Equals(value))
                {
                    _waitTime = value;
                    OnPropertyChanged(nameof(WaitTime));
                }
            }
        }

        public bool CanMakeCall()
        {
            return (!string.IsNullOrEmpty(_callableRemoteAddress));
        }

        /// <summary>
        /// The synchronous MakeCall is moved to the thread pool, and ConfigureAwait(false) means
        /// the result is not marshalled back to the caller's context. False is returned when there
        /// is no callable address or when the call throws; in the second case the error is logged.
        /// </summary>
        public async Task<bool> MakeCallAsync()
        {
            var historyObject = _dataObject;
            if (historyObject == null)
            {
                return false;
            }

            try
            {
                if (CanMakeCall())
                {
                    var retVal = await Task.Run(() =>
                        ClientService.ClientContext.CurrentUser.CallService.MakeCall(_callableRemoteAddress, Title))
                        .ConfigureAwait(false);
                    return retVal;
                }
            }
            catch (Exception ex)
            {
                p_log.Error(
                    $"Failed to make call to '{_callableRemoteAddress}' for dataObject: {historyObject}",
                    ex);
                return false;
            }

            return false;
        }

        public bool CanDelete()
        {
            var historyObject = _dataObject;
            if (historyObject == null)
            {
                return false;
            }

            // Deletion permission comes from the record's access control list.
            return historyObject.ACL.CanDelete();
        }

        /// <summary>
        /// Failures are logged and reported as false rather than thrown to the caller.
        /// </summary>
        public async Task<bool> DeleteAsync()
        {
            var historyObject = _dataObject;
            if (historyObject == null)
            {
                return false;
            }

            try
            {
                return await historyObject.DeleteAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                p_log.Error(
                    $"Failed to remove CallHistoryDataObject: {_dataObject}",
                    ex);
                return false;
            }
        }

        public bool CanReserveItem => _dataObject.CanSetTag;

        /// <summary>
        /// Reserving sets the tag on the data object and UnreserveAsync clears it. Both return
        /// false without calling SetTagAsync when CanSetTag is false.
        /// </summary>
        public async Task<bool> ReserveAsync()
        {
            if (!_dataObject.CanSetTag)
            {
                return false;
            }

            return await _dataObject.SetTagAsync(true);
        }

        public async Task<bool> UnreserveAsync()
        {
            if (!_dataObject.CanSetTag)
            {
                return false;
            }

            return await _dataObject.SetTagAsync(false);
        }

        /// <summary>
        /// Maps the three matching data-object causes and treats every other value as Normal.
        /// </summary>
        private static CallHistoryCause HistoryCauseFromDataObjectCause(CallHistoryCauseDataObject cause)
        {
            switch (cause)
            {
                case CallHistoryCauseDataObject.Cancel:
                    return CallHistoryCause.Cancel;

                case CallHistoryCauseDataObject.NoAnswer:
                    return CallHistoryCause.NoAnswer;

                case CallHistoryCauseDataObject.Unavailable:
                    return CallHistoryCause.Unavailable;

                default:
                    return CallHistoryCause.Normal;
            }
        }

        /// <summary>
        /// Durations over an hour use hh:mm:ss and positive shorter ones use mm:ss, so 90 seconds
        /// gives "01:30" and 3725 seconds gives "01:02:05". Zero or negative gives an empty string.
        /// The interpolated string resolves to a literal format with escaped colons, as TimeSpan
        /// custom formats require.
        /// </summary>
        private static string FormatFriendlyShortTimeFromTimeSpan(TimeSpan timeSpan)
        {
            if (timeSpan.TotalSeconds > 3600)
            {
                return timeSpan.ToString($@"{@"hh\:mm\:ss"}");
            }

            if (timeSpan.TotalSeconds > 0)
            {
                return timeSpan.ToString($@"{@"mm\:ss"}");
            }

            return string.Empty;
        }

     
        /// <summary>
        /// A non-empty previous value is returned unchanged. So once InitDataObject has set
        /// FormattedDuration, a later ForceRefresh keeps that text even if the duration changed.
        /// </summary>
        private static string FormatFriendlyTimeFromTimespan(TimeSpan timespan, string oldFormattedDuration)
        {
            if (!string.IsNullOrEmpty(oldFormattedDuration))
            {
                return oldFormattedDuration;
            }

            return FriendlyTime.FriendlyTimeAsTextFromTimeSpan(timespan);
        }

        private void InitDataObject(CallHistoryDataObject historyObj)
        {
            ObjectId = historyObj.ObjectId;

            var objContext = historyObj.DataObjectContext;

            // Marks the item as a group item when the data object's point of view is a
            // telephony-group.
            if (historyObj.DataObjectContext.HasPointOfView)
            {
                var pov = historyObj.DataObjectContext.PointOfView;

                if (pov.ObjectClass == "telephony-group")
                {
                    _isGroupHistoryItem = true;
                }
            }

            // These fields are written directly rather than through their setters, so no change
            // notifications fire here. ForceRefresh raises some of them afterwards through
            // Refresh.
            _answeredByAddress = historyObj.AnsweredByAddress;
            _answeredByName = historyObj.AnsweredBy?.CommonName ?? string.Empty;
            _dateCreatedUtc = historyObj.DateCreatedUtc;
            _completaryAddress = historyObj.CompletaryParty;
            _type = historyObj.CallType;  
            _duration = historyObj.Duration;
            _waitTime = historyObj.WaitTime;
            _formattedDuration = FormatFriendlyTimeFromTimespan(_duration, _formattedDuration);
            _formattedDurationShort = FormatFriendlyShortTimeFromTimeSpan(_duration);
            _remoteAddress = historyObj.OtherParty;
            // The callable form is derived from the raw remote address. It is empty when the
            // address cannot be parsed, which makes CanMakeCall false.
            _callableRemoteAddress = FormatCallableNumber(_remoteAddress);

            _cause = HistoryCauseFromDataObjectCause(historyObj.Cause);

            _dateCreatedString = FriendlyTime.FriendlyDateTimeFromDate("", _dateCreatedUtc);

            // A Missed call that left a message is never counted as missed. Otherwise the call is
            // missed when it is typed Missed, when it is Redirected with cause Unavailable, or
            // when nobody answered and the duration is zero or less. For example, an Incoming
            // record with no answered-by address and 0 seconds counts as missed.
            _isMissedCall = !(historyObj.CallType == CallHistoryType.Missed && historyObj.HaveMessage) &&
                            ((historyObj.CallType == CallHistoryType.Missed && !historyObj.HaveMessage) ||
                            (historyObj.CallType == CallHistoryType.Redirected && historyObj.Cause == CallHistoryCauseDataObject.Unavailable) ||
                            (string.IsNullOrEmpty(_answeredByAddress) && historyObj.Duration.TotalSeconds <= 0));

            // A common name on the record is used directly. Only without one is the remote number
            // resolved through the service, with OnAniSearchResultChanged filling in RemoteName
            // and Title.
            var remoteName = historyObj.CommonName;
            if (!string.IsNullOrWhiteSpace(remoteName))
            {
                RemoteName = remoteName;
                Title = remoteName;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(_remoteAddress))
                {
                    // Each call to InitDataObject asks for a new subscription, so the previous one
                    // is cancelled first. The latest subscription delivered to the callback is kept
                    // for cancellation in Dispose.
                    _aniNameSubscription?.Cancel();
                    _aniNameSubscription = null;
                    ClientService.ClientContext.NameResolutionService.Subscribe(_remoteAddress,
                        historyObj.DataObjectReference, OnAniSearchResultChanged);
                }
            }

            // When a completary address exists, its previous subscription is cancelled and a new
            // one is requested. The name arrives through OnCmpSearchResultChanged.
            if (!string.IsNullOrWhiteSpace(_completaryAddress))
            {
                _cmpNameSubscription?.Cancel();
                _cmpNameSubscription = null;
                ClientService.ClientContext.NameResolutionService.Subscribe(_completaryAddress,
                    historyObj.CompletaryDataObjectReference,OnCmpSearchResultChanged);
            }

            SetReservedByName(historyObj);
            // Removing before adding keeps a single handler attached when ForceRefresh runs
            // InitDataObject again.
            _dataObject.PropertyChanged -= OnHistoryDataObject_PropertyChanged;
            _dataObject.PropertyChanged += OnHistoryDataObject_PropertyChanged;
        }

        /// <summary>
        /// Uses the tagging object's common name regardless of its object class, falling back to an
        /// empty string. The value is assigned through the ReservedByName setter rather than the
        /// field.
        /// </summary>
        private void SetReservedByName(CallHistoryDataObject historyObj)
        {
            var name = string.Empty;
            var objRef = historyObj?.TaggedBy;
            if (objRef != null)
            {
                var objRefName = objRef.CommonName;
                if (!string.IsNullOrEmpty(objRefName))
                {
                    name = objRefName;
                }
            }

            ReservedByName = name;
        }

        /// <summary>
        /// Relays data-object changes as changes of this item's own derived properties. A TaggedBy
        /// change recomputes ReservedByName, and other property names are ignored.
        /// </summary>
        private void OnHistoryDataObject_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e == null || sender == null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case (nameof(CallHistoryDataObject.Message)):
                    OnPropertyChanged(nameof(HaveMessage));
                    break;

                case (nameof(CallHistoryDataObject.CanSetTag)):
                    OnPropertyChanged(nameof(CanReserveItem));
                    break;

                case (nameof(CallHistoryDataObject.TaggedBy)):
                    SetReservedByName(_dataObject);
                    break;
            }
        }

        /// <summary>
        /// Dials RemoteAddress as stored, not the parsed callable form, and only when the helper
        /// deems it dialable. The call runs synchronously and its result is discarded.
        /// </summary>
        public override void OnDoubleClick()
        {
            base.OnDoubleClick();

            if (PhoneNumberHelper.IsDialable(RemoteAddress))
            {
                ClientService.ClientContext.CurrentUser?.CallService.MakeCall(RemoteAddress, Title);
            }
        }

        /// <summary>
        /// The address is cleaned up before parsing, and the parsed number's own string form
        /// becomes the callable address.
        /// </summary>
        private static string FormatCallableNumber(string remoteAddress)
        {
            if (PhoneNumber.TryParse(PhoneNumberHelper.Cleanup(remoteAddress), out var number))
            {
                return number?.ToString() ?? string.Empty;
            }

            return string.Empty;
        }

        private void OnAniSearchResultChanged(INameResolutionSubscription subscription,
            IResolveNameResultEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            // Keeps the latest subscription seen and cancels the one it replaces.
            if (_aniNameSubscription != subscription)
            {
                _aniNameSubscription?.Cancel();
                _aniNameSubscription = subscription;
            }

            // Only Completed results update the display. A completed search with no result sets
            // RemoteName and Title to an empty string.
            var name = e.Result?.Name ?? string.Empty;

            if (e.Status == SearchStatus.Completed)
            {
                if (p_log.IsVerboseEnabled)
                {
                    p_log.Verbose("OnAniSearchResultChanged() " + e.Term + " : " + name);
                }

                RemoteName = name;
                Title = name;
            }
        }

        /// <summary>
        /// Mirrors OnAniSearchResultChanged for the completary party, but updates only
        /// CompletaryName.
        /// </summary>
        private void OnCmpSearchResultChanged(INameResolutionSubscription subscription,
            IResolveNameResultEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (_cmpNameSubscription != subscription)
            {
                _cmpNameSubscription?.Cancel();
                _cmpNameSubscription = subscription;
            }

            var name = e.Result?.Name ?? string.Empty;

            if (e.Status == SearchStatus.Completed)
            {
                if (p_log.IsVerboseEnabled)
                {
                    p_log.Verbose("OnCmpSearchResultChanged() " + e.Term + " : " + name);
                }

                CompletaryName = name;
            }
        }

        /// <summary>
        /// InitDataObject runs on the caller's thread, and the notifications in Refresh are then
        /// queued to the UI thread. This lets bindings re-read the values recomputed by the new
        /// initialisation.
        /// </summary>
        public void ForceRefresh()
        {
            InitDataObject(_dataObject);
            LanbeNoObject.RunOnUiThread(Refresh, nameof(ForceRefresh));
        }

        /// <summary>
        /// Raises notifications for properties whose backing fields InitDataObject assigns
        /// directly, before whatever the base refresh raises.
        /// </summary>
        protected override void Refresh()
        {
            OnPropertyChanged(nameof(Cause));
            OnPropertyChanged(nameof(Type));
            OnPropertyChanged(nameof(DataObject));
            OnPropertyChanged(nameof(DateCreatedUtc));
            OnPropertyChanged(nameof(DateCreatedString));
            OnPropertyChanged(nameof(Duration));
            OnPropertyChanged(nameof(RemoteAddress));
            base.Refresh();
        }

        /// <summary>
        /// On an explicit dispose, the data-object handler is detached and both name subscriptions
        /// are cancelled and cleared. _disposed is set only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _dataObject.PropertyChanged -= OnHistoryDataObject_PropertyChanged;

                _aniNameSubscription?.Cancel();
                _aniNameSubscription = null;

                _cmpNameSubscription?.Cancel();
                _cmpNameSubscription = null;
            }
            _disposed = disposing;

            base.Dispose(disposing);
        }
    }
}
