/*
 * Keeps one party of a call, local or remote, in sync with an SP call party and exposes its state
 * as bindable properties. The root member is the party given at construction. The active member
 * starts as the root and is replaced each time it reports an added child party, which is what
 * IsForwarded compares. Every state change of the active member runs through
 * ReevaluateActiveMemberCallState, which works out Capabilities, sets CallState and its
 * description, plays disconnect sounds, starts whisper playback on the first connect and raises
 * CallStateChanged. Names come from the party's display name, the property bag lookup keys and the
 * name resolution service, and _lastNameSource stops later party updates from overwriting a name
 * the service found. Command methods hand off to the active member's async calls without awaiting
 * them, and Dispose unhooks every subscription, stops playback and raises one last Disconnected
 * event.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Media.Imaging;

using Welnolin;
using Welnolin.Media;
using Welnolin.Security.Permissions;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Security;
using Welnolin.LanbeNo.Softphone;

using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;


using ApplicationSound = LanbeNo.Ui.Infrastructure.ApplicationSound;
using Call = LanbeNo.Ui.Services.Calls.Call;
using Timer = System.Timers.Timer;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// _log, SetLogger, OnPropertyChanged, Set and ClearEventHandlers are not declared in this
    /// class, so they come from LanbeNoDataObject.
    /// </summary>
    public sealed class CallPartyMember : LanbeNoDataObject, ICallPartyMember
    {
        /// <summary>
        /// A second logger under the same tag, taken from the platform's "Calls" writer. Whisper
        /// playback and the disposal of playbacks log through it, not through _log.
        /// </summary>
        private readonly LogWriter _logPlatform;
        /// <summary>
        /// Never null after construction, since both constructors throw on a null parent call.
        /// </summary>
        private readonly Call _parentCall;
        private readonly bool _isLocalPart;
        private bool _disposed;
        /// <summary>
        /// The party this object was built around. Its ObjectId is this object's ObjectId. It is
        /// null for members made by CreateFakePartyMember and after Dispose.
        /// </summary>
        private SPCallParty _rootMember;
        /// <summary>
        /// The party currently followed for state, address and capabilities. It starts as the root
        /// and is replaced by each child party the current one reports.
        /// </summary>
        private SPCallParty _activeMember;
        /// <summary>
        /// Set when the active member reaches Disconnected for any cause except Forwarded. While it
        /// is set, later Connected states from the same active member are ignored. SetActiveMember
        /// clears it, so a new child party can still connect.
        /// </summary>
        private bool _haveActiveMemberBeenDisconnectedEver;
        private BitmapImage _image;
        /// <summary>
        /// Set from the name resolution callback. It is cancelled when a new address is resolved
        /// and on Dispose.
        /// </summary>
        private INameResolutionSubscription _nameSubscription;
        /// <summary>
        /// Records where ActiveMemberName last came from. Once it is NameService, display name
        /// changes on the party no longer overwrite the resolved name.
        /// </summary>
        private NameLookupSource _lastNameSource = NameLookupSource.Unknown;

        private CallCapabilities _capabilities;
        /// <summary>
        /// Delay in milliseconds before the delayed close event fires. It is used when the setting
        /// is missing or not positive.
        /// </summary>
        private const int DefaultDisconnectTimerInterval = 2000;
        private SPCallDisconnectCause _disconnectCause;
        private CallMemberType _callMemberType;
        private EIDIdentity _eidIdentity;
        private bool _haveAudioCodec;
        /// <summary>
        /// Stored by Answer and used once, on the first Connected state, then cleared.
        /// </summary>
        private WhisperOptions _whisper;
        /// <summary>
        /// These hold the running whisper playbacks so Dispose can stop them. Each one's completion
        /// callback clears it only if it still holds that same playback.
        /// </summary>
        private MediaPlayback _mediaPlayback;
        private MediaPlayback _captureMediaPlayback;
        private SPCallRecordingState _recordingState;

        /// <summary>
        /// Shared by all instances and incremented atomically, so every instance gets its own
        /// number in its log tag.
        /// </summary>
        private static int _instanceCount;

        /// <summary>
        /// Keys read from a party's property bag. The provider value is only written to the log.
        /// </summary>
        private const string LookupCompany = "LookupCompany";
        private const string LookupDisplayName = "LookupDisplayName";
        private const string LookupProvider = "FlexiDB";
        private const string ExternalDisplayname = "ExternalDisplayName";


        /// <summary>
        /// Raised for state changes, for the disconnect of the local part, from the delayed close
        /// timer and once more during Dispose.
        /// </summary>
        public event EventHandler<CallStateChangedEventArgs> CallStateChanged;

        /// <summary>
        /// Builds a member with no SP call party. Any member that needs the active member returns
        /// early or returns null on such an instance.
        /// </summary>
        internal static ICallPartyMember CreateFakePartyMember(LogWriter logWriter, Call parentCall, bool isLocalPart)
        {
            return new CallPartyMember(logWriter, parentCall, isLocalPart);
        }

        /// <summary>
        /// Sets up only logging and empty names. It makes no subscriptions, so Dispose has nothing
        /// of its own to unhook.
        /// </summary>
        private CallPartyMember(LogWriter logWriter, Call parentCall, bool isLocalPart = false)
        {
            _parentCall = parentCall ?? throw new ArgumentNullException(nameof(parentCall));
            _isLocalPart = isLocalPart;

            // Increments the shared counter atomically; for example, the third instance created
            // gets the tag "RemoteMember#3" when it is a remote part.
            var tempInstanceCount = Interlocked.Increment(ref _instanceCount);
            var logTag = _isLocalPart
                                ? $"LocalMember#{tempInstanceCount}"
                                : $"RemoteMember#{tempInstanceCount}";

            SetLogger(logWriter[logTag]);
            _logPlatform = Platform.Current.GetLogWriter("Calls")[logTag];

            _log?.Verbose($"Initializing fake callpartymember, LocalPart: '{isLocalPart}', Context[CallId:{_parentCall?.CallId}]");
            _rootMemberName = "";
            _rootMemberAddress = "";
            HaveAudioCodec = false;
            _log?.Verbose("Initialized");
        }

        /// <summary>
        /// Main constructor. The order matters: the callback runs before any names or subscriptions
        /// are set, and SetActiveMember runs last, once the root fields are in place.
        /// </summary>
        internal CallPartyMember(LogWriter logWriter, Call parentCall, SPCallParty rootMember, bool isLocalPart = false,
                                 Action<CallPartyMember> initializingCallback = null)
        {
            _parentCall = parentCall ?? throw new ArgumentNullException(nameof(parentCall));
            _rootMember = rootMember ?? throw new ArgumentNullException(nameof(rootMember));
            _isLocalPart = isLocalPart;

            var tempInstanceCount = Interlocked.Increment(ref _instanceCount);
            var logTag            = _isLocalPart
                                        ? $"LocalMember#{tempInstanceCount}"
                                        : $"RemoteMember#{tempInstanceCount}";

            SetLogger(logWriter[logTag]);
            _logPlatform = Platform.Current.GetLogWriter("Calls")[logTag];
            _log?.Verbose($"Initializing, IsLocalPart: '{isLocalPart}', Context[CallId:{_parentCall?.CallId}], SPCallParty[PartyId:{rootMember?.ObjectId}]");

            // Dispose removes this subscription again. Without that, the device manager would keep
            // this instance alive.
            ClientService.ClientContext.MediaDeviceManager.SpeakerPhoneStateChanged += OnMediaDeviceManager_SpeakerPhoneStateChanged;

            // Call overridden properties/methods before setting the InitialCallParty object
            // since overrides may depend on this to complete their work
            initializingCallback?.Invoke(this);

            var displayName = CleanupDisplayName(rootMember.DisplayName);
            var address = CleanupAddress(rootMember.Address);

            _log?.Verbose($"Assigning OriginalCallParty(PartyId:'{rootMember.ObjectId ?? "null"}', OriginalAddress: '{address}', OriginalName: '{displayName}')");
            // Assigns the fields directly rather than through the properties, so no change notices
            // or setter logs fire during construction.
            _rootMemberName = displayName;
            _rootMemberAddress = address;

            // The root subscriptions stay in place when the active member changes, so
            // RootMemberName and RootMemberAddress keep following the root party after forwarding.
            rootMember.PropertyChanged += OnRootMember_PropertyChanged;
            rootMember.PropertyBag.PropertyChanged += OnRootMember_PropertyBagPropertyChanged;

            // The setter only acts on a change. If a codec is already present, it stops all
            // application sounds.
            HaveAudioCodec = rootMember.AudioCodec != null;

            // The root also becomes the first active member, so IsForwarded starts out false. This
            // call also computes the initial direction, member type, names, state and
            // capabilities.
            SetActiveMember(rootMember);
            _log?.Verbose("Initialized");
        }

        /// <summary>
        /// Reloads the whole root bag into RootMemberName whatever key changed. It reads
        /// _rootMember, not the sender.
        /// </summary>
        private void OnRootMember_PropertyBagPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null) return;
            _log?.Verbose("OnRootMember_PropertyBagPropertyChanged() : " + e.PropertyName);

            LoadInformationFromPropertyBag(_rootMember.PropertyBag, true);
        }

        /// <summary>
        /// Keeps the root name and address, cleaned up, in step with the root party.
        /// </summary>
        private void OnRootMember_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null) return;
            var rootMember = sender as SPCallParty;
            if (rootMember == null) return;

            switch (e.PropertyName)
            {
                case nameof(rootMember.DisplayName):
                    RootMemberName = CleanupDisplayName(rootMember.DisplayName);
                    break;
                case nameof(rootMember.Address):
                    RootMemberAddress = CleanupAddress(rootMember.Address);
                    break;
                case nameof(rootMember.PropertyBag):
                    LoadInformationFromPropertyBag(rootMember.PropertyBag, true);
                    break;
                default:
                    // Any other root property is ignored, because state and capabilities follow
                    // the active member only.
                    return;
            }
        }

        /// <summary>
        /// Turns each property change of the active member into an update of the matching property
        /// here.
        /// </summary>
        private void OnActiveMember_PropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            if (e == null) return;
            var activeCallParty = sender as SPCallParty;
            if (activeCallParty == null) return;

            switch (e.PropertyName)
            {
                case nameof(activeCallParty.State):
                    // A state change recomputes capabilities and may raise CallStateChanged.
                    ReevaluateActiveMemberCallState(activeCallParty);
                    break;

                case nameof(activeCallParty.Direction):
                    // Direction is derived from both the party's direction and its origin, not
                    // copied.
                    Direction = ReevaluateDirection(activeCallParty.Direction, activeCallParty.Origin);
                    break;

                case nameof(activeCallParty.Address):
                case nameof(activeCallParty.DisplayName):
                    // An address or name change may start a new name lookup. IsForwarded is
                    // announced so bindings read it again.
                    ResolveUserInfo();
                    OnPropertyChanged(nameof(IsForwarded));
                    break;

                case nameof(activeCallParty.DataObject):
                    // A missing DataObject becomes "", which maps to UserAgent.
                    MemberType = ReevaluateMemberType(activeCallParty.DataObject?.ObjectClass ?? "");
                    break;

                case nameof(activeCallParty.AudioCodec):
                    HaveAudioCodec = (activeCallParty?.AudioCodec != null);
                    break;

                case nameof(activeCallParty.RecordingState):
                    RecordingState = activeCallParty?.RecordingState ?? SPCallRecordingState.None;
                    break;

                case nameof(activeCallParty.EIDIdentity):
                    EIDIdentity = activeCallParty.EIDIdentity;
                    break;

                case nameof(activeCallParty.PropertyBag):
                    // Reads the bag of _activeMember rather than the sender, and writes to
                    // ActiveMemberName.
                    LoadInformationFromPropertyBag(_activeMember.PropertyBag, false);
                    break;

                default: break;
            }
        }

        /// <summary>
        /// A child party added to the active member becomes the new active member, for example when
        /// a call is forwarded. SetActiveMember moves every subscription over to it.
        /// </summary>
        private void OnActiveMember_ChildMemberAddedEvent(object sender, SPCallParty newChildMember)
        {
            if (sender == null || newChildMember == null)
                return;

            _log?.Verbose($"OnActiveMember_ChildMemberAddedEvent('{newChildMember?.ObjectId}') changing activeCallParty..");
            SetActiveMember(newChildMember);
        }

        /// <summary>
        /// Runs state evaluation again for the current active member. That method recomputes
        /// capabilities only when the simplified state differs from CallState.
        /// </summary>
        private void OnMediaDeviceManager_SpeakerPhoneStateChanged(object sender, SpeakerPhoneStateChangedEventArgs e)
        {
            ReevaluateActiveMemberCallState(_activeMember);
        }


        public ICall Call => _parentCall;
        /// <summary>
        /// Null for members made by CreateFakePartyMember and after Dispose, because _rootMember is
        /// null then.
        /// </summary>
        public override string ObjectId => _rootMember?.ObjectId;
        public bool HaveAudioCodec
        {
            get { return _haveAudioCodec; }
            private set
            {
                if (_haveAudioCodec == value)
                    return;

                _log?.Verbose($"HaveAudioCodec set to {value}.");
                _haveAudioCodec = value;
                OnPropertyChanged();
                // Once a codec appears, all application sounds are stopped without waiting for
                // them, which ends any ring sound still playing.
                if (value)
                    ClientService.ClientContext.SoundManager.StopAllAsync().Forget();
            }
        }

        public bool IsLocalPart => _isLocalPart;
        public bool IsRemotePart => !_isLocalPart;

        /// <summary>
        /// Check if we are connected to current call-party
        /// </summary>
        public bool IsConnected => _callState == SPCallState.Connected;

        /// <summary>
        /// Can be used on remote callparties to check if a specific disconnect cause exists.
        /// Remote parties may have multiple callstates (forwarding)
        /// </summary>
        public bool IsDisconnectedForwarded =>
            _callState == SPCallState.Disconnected &&
            _disconnectCause == SPCallDisconnectCause.Forwarded;

        /// <summary>
        /// Check if we got an incoming call (* remote part)
        /// </summary>
        public bool IsRinging => _callState == SPCallState.Ringing;
        /// <summary>
        /// Private, but TransferTo reads it on another instance to get that instance's active
        /// party.
        /// </summary>
        private SPCallParty ActiveCallParty
        {
            get { return _activeMember; }
            set { _activeMember = value; }
        }

        /// <summary>
        /// DateTime.MinValue means never connected. Both flags read the same field, so they are
        /// always opposite.
        /// </summary>
        public bool IsFirstConnect => _connectedAt == DateTime.MinValue;
        public bool HaveBeenConnectedAtleastOnce => _connectedAt != DateTime.MinValue;
        /// <summary>
        /// Only the first Connected state sets this, so it keeps the time of the first connect
        /// through any later hold or reconnect.
        /// </summary>
        public DateTime ConnectedAt
        {
            get { return _connectedAt; }
            private set
            {
                if (_connectedAt == value)
                    return;
                _connectedAt = value;
                OnPropertyChanged();
                // Duration is computed from the current time when read, so it is announced
                // whenever ConnectedAt changes.
                OnPropertyChanged(nameof(Duration));
            }
        }

        /// <summary>
        /// Zero until the first connect. For example, a member that connected 150 seconds ago
        /// returns 00:02:30.
        /// </summary>
        public TimeSpan Duration => _connectedAt == DateTime.MinValue
            ? TimeSpan.Zero
            : DateTime.Now - _connectedAt;

        /// <summary>
        /// Within this class, only ReevaluateActiveMemberCallState sets it, as flags combined from
        /// GetCapabilities and the later adjustments.
        /// </summary>
        public CallCapabilities Capabilities
        {
            get { return _capabilities; }
            internal set
            {
                if (_capabilities == value)
                    return;

                _log?.Verbose($"CallCapabilities set to '{value}'.");
                _capabilities = value;
                OnPropertyChanged();
            }
        }

        public SPCallDirection Direction
        {
            get { return _direction; }
            internal set
            {
                if (_direction == value)
                    return;

                _log?.Verbose($"Direction set to {value}.");
                _direction = value;
                OnPropertyChanged();
            }
        }

        public SPCallState CallState
        {
            get { return _callState; }
            internal set
            {
                // Stores the previous state in _oldCallState directly, so OldCallState raises no
                // change notice here. The description is refreshed afterwards because
                // UpdateCallStateDescription reads the new CallState and _disconnectCause.
                var old = _callState;
                if (old == value)
                    return;

                _log?.Verbose($"CallState set to '{value}', disconnectCause is '{_disconnectCause}'");
                _oldCallState = old;
                _callState = value;
                OnPropertyChanged();
                UpdateCallStateDescription();
            }
        }

        public SPCallState OldCallState
        {
            get { return _oldCallState; }
            internal set
            {
                if (_oldCallState == value)
                    return;

                _oldCallState = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Has a public setter, but ReevaluateActiveMemberCallState writes the backing field
        /// directly, without a change notice.
        /// </summary>
        public SPCallDisconnectCause DisconnectCause
        {
            get { return _disconnectCause; }
            set
            {
                if (_disconnectCause == value)
                    return;

                _log?.Verbose($"DisconnectCause set to '{value}'.");
                _disconnectCause = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns a pre-defined string matching the SPCallState, can be used to
        /// update visual controls etc.
        /// </summary>
        public string CallStateDescription
        {
            get { return _callStateDescription; }
            private set
            {
                if (_callStateDescription == value)
                    return;

                _log?.Verbose($"CallStateDescription set to '{value}'.");
                _callStateDescription = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set from the root party's display name or from the root property bag, whichever changed
        /// last.
        /// </summary>
        public string RootMemberName
        {
            get { return _rootMemberName; }
            private set
            {
                if (_rootMemberName == value)
                    return;

                _log?.Verbose($"OriginalName set to '{value}'");
                _rootMemberName = value;
                OnPropertyChanged();
            }
        }
        public bool HasRootMemberName => !string.IsNullOrWhiteSpace(_rootMemberName);
        /// <summary>
        /// Holds "" for a missing address or one that contains about:blank, as cleaned by
        /// CleanupAddress.
        /// </summary>
        public string RootMemberAddress
        {
            get { return _rootMemberAddress; }
            private set
            {
                if (_rootMemberAddress == value)
                    return;

                _rootMemberAddress = value;
                OnPropertyChanged();
            }
        }
        public bool HasRootMemberAddress => !string.IsNullOrWhiteSpace(_rootMemberAddress);
        /// <summary>
        /// Set only by ResolveUserInfo, and only for remote parts, so it stays "" on the local
        /// part.
        /// </summary>
        public string ActiveMemberAddress
        {
            get { return _activeMemberAddress; }
            private set
            {
                if (_activeMemberAddress == value)
                    return;

                _log?.Verbose($"ActiveAddress set to '{value}'.");
                _activeMemberAddress = value;
                OnPropertyChanged();
            }
        }
        public bool HasActiveMemberAddress => !string.IsNullOrWhiteSpace(_activeMemberAddress);
        /// <summary>
        /// Written by three sources: the party display name, the active property bag and the name
        /// resolution callback. The last one runs on a pool thread.
        /// </summary>
        public string ActiveMemberName
        {
            get { return _activeMemberName; }
            private set
            {
                if (_activeMemberName == value)
                    return;

                _log?.Verbose($"ActiveName set to '{value}'.");
                _activeMemberName = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// False when the name only repeats the address. For example, name "1234" and address
        /// "1234" gives false, and so do names that differ from the address only in case.
        /// </summary>
        public bool HasActiveMemberName => !string.IsNullOrWhiteSpace(_activeMemberName) && !string.Equals(_activeMemberName, _activeMemberAddress, StringComparison.InvariantCultureIgnoreCase);
        /// <summary>
        /// True once the active member is a party other than the root, using SPCallParty.Equals. It
        /// is false when either party is null.
        /// </summary>
        public bool IsForwarded
        {
            get
            {
                var activeMemberCallParty = _activeMember;
                var originalCallParty     = _rootMember;
                if (activeMemberCallParty == null || originalCallParty == null)
                    return false;

                return !_activeMember.Equals(_rootMember);
            }
        }

        public bool IsInboundCall => Direction == SPCallDirection.Inbound;
        public bool IsOutboundCall => Direction == SPCallDirection.Outbound;
        /// <summary>
        /// Has no equality check, so every assignment raises PropertyChanged. It is set from the
        /// name resolution callback on a pool thread.
        /// </summary>
        public BitmapImage Image
        {
            get { return _image; }
            private set
            {
                _image = value;
                OnPropertyChanged();
            }
        }

        public EIDIdentity EIDIdentity
        {
            get { return _eidIdentity; }
            // Uses the base Set helper instead of the explicit compare and notify pattern used by
            // the other setters.
            set { Set(ref _eidIdentity, value, nameof(EIDIdentity)); }
        }

        public CallMemberType MemberType
        {
            get { return _callMemberType; }
            private set
            {
                if (_callMemberType == value) return;
                _callMemberType = value;
                OnPropertyChanged();
            }
        }

        public SPCallRecordingState RecordingState
        {
            get { return _recordingState; }
            private set
            {
                if (_recordingState == value) return;
                _recordingState = value;
                OnPropertyChanged();
                _log?.Verbose($"RecordingState changed to '{value}'.");
            }
        }

        /// <summary>
        /// Lets the owner make bindings read IsConnected again without any change to the state.
        /// </summary>
        internal void RefreshIsActiveState()
        {
            OnPropertyChanged(nameof(IsConnected));
        }

        /// <summary>
        /// Unknown at first. SpCallParty after the party display name has been used. NameService
        /// after the resolution service returned a non-empty name, and it stays that way for the
        /// rest of the instance's life.
        /// </summary>
        enum NameLookupSource
        {
            Unknown,
            SpCallParty,
            NameService
        }

        /// <summary>
        /// Does nothing for the local part. For a remote part it publishes the cleaned address,
        /// takes the party name unless the service already supplied one, and subscribes to name
        /// resolution for a new address.
        /// </summary>
        private void ResolveUserInfo()
        {
            var activeMember = _activeMember;
            if (activeMember == null)
                return;

            if (IsLocalPart) return;

            var address = CleanupAddress(activeMember.Address);

            _log?.Verbose($"ResolveUserInfo() Resolve for '{address}' last-name-source:'{_lastNameSource}'");
            ActiveMemberAddress = address;
            // After the service has supplied a name, later display name changes on the party are
            // not applied.
            if (_lastNameSource == NameLookupSource.Unknown || _lastNameSource == NameLookupSource.SpCallParty)
            {
                _lastNameSource = NameLookupSource.SpCallParty;
                var displayName = CleanupDisplayName(activeMember.DisplayName);
                ActiveMemberName = displayName;
            }

            var state = activeMember.State;
            // Subscribes only for a remote part with a non-blank address that differs from the
            // last one resolved, on a member that is not disconnected and not a conference. For
            // example, repeated DisplayName changes with the same address do not subscribe again.
            if (IsRemotePart && 
                !string.IsNullOrWhiteSpace(address) &&
                !string.Equals(address, _lastResolvedAddress, StringComparison.InvariantCulture) &&
                state != SPCallState.Disconnected &&
                _callMemberType != CallMemberType.Conference)
            {
                _lastResolvedAddress = address;

                // Cancels the previous lookup before subscribing. The new subscription object only
                // arrives later, through the callback.
                _nameSubscription?.Cancel();

                _log?.Verbose($"ResolveUserInfo() for '{address}'");
                ClientService.ClientContext.NameResolutionService.Subscribe(address,OnUserDataChangedEventHandler, true);
            }
        }

        /// <summary>
        /// async void bridge that matches the subscription callback signature. The real work runs
        /// in OnUserDataChangedEventHandlerAsync.
        /// </summary>
        private async void OnUserDataChangedEventHandler(INameResolutionSubscription subscription, IResolveNameResultEventArgs e)
        {
            await OnUserDataChangedEventHandlerAsync(subscription, e).ConfigureAwait(true);
        }

        /// <summary>
        /// Starts as "" so the first non-blank address always subscribes. The callback overwrites
        /// it with the resolved term.
        /// </summary>
        private string _lastResolvedAddress = "";


        /// <summary>
        /// Runs on the thread pool, so ActiveMemberName, Image and their PropertyChanged events
        /// change off the caller's thread.
        /// </summary>
        private Task OnUserDataChangedEventHandlerAsync(INameResolutionSubscription subscription, IResolveNameResultEventArgs e)
        {
            return Task.Run((Action) (() =>
            {
                // Adopts the subscription the callback reports and cancels any other one held, so
                // only one lookup stays live.
                if (_nameSubscription != subscription)
                {
                    _nameSubscription?.Cancel();
                    _nameSubscription = subscription;
                }
                _lastResolvedAddress = e.Term;
                // With no result, the name and image stay as they were.
                if (e?.Result == null)
                {
                    _log?.Verbose($"Found no NameResolutionItem for extension '{e.Term}'");
                    return;
                }

                _log?.Verbose($"Resolved name and profileImage for extension '{e.Term}'");
                // An empty resolved name leaves the current name in place. A non-empty one
                // replaces it and locks the name source to the service.
                if (e.Result.Name.Any())
                {
                    _lastNameSource = NameLookupSource.NameService;
                    ActiveMemberName = e.Result.Name;
                    _log?.Verbose($"Updated CallId:'{_parentCall?.CallId}' with '{ActiveMemberAddress}' '{ActiveMemberName}' after name resolution.");
                }


                var image = e.Result.Image;
                // The image is not applied once the instance is disposed, or when the result
                // carries no image.
                if (_disposed || image == null)
                {
                    _log?.Verbose("Wont update profile image since no image data was provided!");
                    return;
                }
                Image = image;
            }));
        }


        /// <summary>
        /// Moves every active member subscription to the new party, then derives all of the
        /// member's properties from it. Calling it with null does nothing and keeps the current
        /// active member.
        /// </summary>
        private void SetActiveMember(SPCallParty activeMember)
        {
            if (activeMember == null)
                return;

            //remove old listeners
            var oldActiveCallParty = _activeMember;
            // Removes the old handlers first. Otherwise the previous party would keep changing
            // this member's state after forwarding.
            if (oldActiveCallParty != null)
            {
                oldActiveCallParty.PropertyBag.PropertyChanged -= OnActiveCallParty_PropertyBagPropertyChanged;
                oldActiveCallParty.PropertyChanged -= OnActiveMember_PropertyChangedEvent;
                oldActiveCallParty.ChildPartyAdded -= OnActiveMember_ChildMemberAddedEvent;
            }

            _log?.Verbose($"SetActiveMember() : loading new activeCallParty PartyId:'{activeMember.ObjectId ?? "null"}'");
            _activeMember = activeMember;

            // The disconnected flag applies to one party only, so a new child party can report
            // Connected again.
            _haveActiveMemberBeenDisconnectedEver = false;

            // Hook up new call party
            activeMember.PropertyChanged += OnActiveMember_PropertyChangedEvent;
            activeMember.ChildPartyAdded += OnActiveMember_ChildMemberAddedEvent;
            activeMember.PropertyBag.PropertyChanged += OnActiveCallParty_PropertyBagPropertyChanged;

            RecordingState = activeMember.RecordingState;
            Direction = ReevaluateDirection(activeMember.Direction, _activeMember.Origin);
            MemberType = ReevaluateMemberType(activeMember.DataObject?.ObjectClass ?? "");

            EIDIdentity = activeMember.EIDIdentity;
            // Runs after MemberType is set, because it skips name lookup for conference members.
            ResolveUserInfo();

            // Runs after MemberType, because CanPark is removed for conference members.
            ReevaluateActiveMemberCallState(activeMember);
            // Runs after ResolveUserInfo, so a non-empty bag name replaces the display name the
            // party reported.
            LoadInformationFromPropertyBag(activeMember.PropertyBag, false);
            OnPropertyChanged(nameof(IsForwarded));
        }

        /// <summary>
        /// Reads _activeMember's bag rather than the sender, so it always reflects the current
        /// active member.
        /// </summary>
        private void OnActiveCallParty_PropertyBagPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null) return;
            _log?.Verbose("OnActiveCallParty_PropertyBagPropertyChanged() : " + e.PropertyName);

            LoadInformationFromPropertyBag(_activeMember.PropertyBag, false);

        }

        /// <summary>
        /// Builds a display name from the lookup name and company keys of the bag. isOriginalPart
        /// chooses whether RootMemberName or ActiveMemberName receives it.
        /// </summary>
        private void LoadInformationFromPropertyBag(WPPropertyBag bag, bool isOriginalPart)
        {

            // Joins name and company with " | ". For example, "Name" and "Co" give "Name | Co",
            // only "Co" gives "| Co", and only "Name" gives "Name".
            string formatNameWithCompany(string displayname, string companyname)
            {
                var resultName = new StringBuilder();

                if (displayname.Any() && companyname.Any())
                    resultName.AppendFormat("{0} | {1}", displayname, companyname);
                else if(displayname.Any())
                    resultName.Append(displayname);
                else if (companyname.Any())
                    resultName.AppendFormat("| {0}", companyname);

                return resultName.ToString();
            }

            if (bag == null) return;

            bag.TryGetString(LookupCompany, out var company);
            bag.TryGetString(LookupProvider, out var providerName);
            bag.TryGetString(LookupDisplayName, out var displayName);

            bag.TryGetString(ExternalDisplayname, out var externalDisplayName);
            // A key the bag lacks reads as empty.
            company = company ?? string.Empty;
            displayName = displayName ?? string.Empty;
            externalDisplayName = externalDisplayName ?? string.Empty;

            if(externalDisplayName.Any())
                _log.Verbose($"Debug - ExternalDisplayName from propertybag [{externalDisplayName}]");

            // With neither a lookup name nor a company, the current names are left untouched.
            if (!displayName.Any() && !company.Any()) return;


            if (isOriginalPart)
                RootMemberName = formatNameWithCompany(displayName, company);

            else
                ActiveMemberName = formatNameWithCompany(displayName, company);

            _log?.Info($"Information updated for active call party using propertybag: Company='{company}', Displayname='{displayName}', Provider='{providerName}'");
        }

        /// <summary>
        /// Schedules one CallStateChanged event after a delay, carrying the state and cause the
        /// party had when it was scheduled.
        /// </summary>
        private void StartDelayedCloseTimer(ICall call, ICallPartyMember partyMember, string address, bool isLocalPart)
        {
            // _delayedCloseTimer is cleared only in Dispose, so each instance schedules at most
            // one delayed close.
            if (_delayedCloseTimer != null) return;

            // Taken now so the delayed event reports the disconnect even if the state changes
            // before the timer fires.
            var callStateWhenScheduled   = partyMember.CallState;
            var disconnectCauseWhenScheduled = partyMember.DisconnectCause;

            // Comes from the setting "Call"/"DelayBeforeCloseOnCallError". For example, 0 or -5
            // becomes 2000 ms.
            var delay = LanbeNoSettings.GetSetting<int>("Call", "DelayBeforeCloseOnCallError",
                                                             DefaultDisconnectTimerInterval);
            if (delay <= 0)
                delay = DefaultDisconnectTimerInterval;
            _log?.Verbose(
                $"Starting delayed close timer for party member:'{partyMember?.ObjectId}' delay: {delay} ms");
            // AutoReset false makes the timer fire once. The Elapsed handler runs on a pool
            // thread.
            _delayedCloseTimer = new Timer
            {
                AutoReset = false,
                Interval  = delay
            };
            // Disposes its own timer, then raises the event with the state and cause taken at
            // scheduling, but with _oldCallState as it is when the timer fires.
            _delayedCloseElapsedEventHandler = (sender, args) => {
                (sender as Timer)?.Dispose();
                _log?.Verbose($"DisconnectTimer.Elapsed() for Address:'{address}', IsLocal:'{partyMember.IsLocalPart}', CallStateWhenScheduled:'{callStateWhenScheduled}', CauseWhenScheduled:'{disconnectCauseWhenScheduled}', after: {delay} ms");

                var callStateChangedEvent = CallStateChanged;
                if (callStateChangedEvent == null)
                {
                    _log?.Warn("DisconnectTimer.Elapsed but no event listener connected");
                    return;
                }

                callStateChangedEvent(this, CallStateChangedEventArgs.CreateEventArgs(call, partyMember, callStateWhenScheduled, _oldCallState, disconnectCauseWhenScheduled));
            };
            // The handler is kept in a field so Dispose can detach it from the timer.
            _delayedCloseTimer.Elapsed += _delayedCloseElapsedEventHandler;
            _delayedCloseTimer.Enabled = true;
        }


        /// <summary>
        /// Update the callstate property
        /// </summary>
        private void UpdateCallStateDescription()
        {
            switch (CallState)
            {
                case SPCallState.Dialing:
                    CallStateDescription = Infrastructure.Properties.Resources.CallStateDescriptionDialing;
                    break;

                case SPCallState.NetworkReached:
                    CallStateDescription = Infrastructure.Properties.Resources.CallStateDescriptionNetworkReached;
                    break;

                case SPCallState.Proceeding:
                    CallStateDescription = Infrastructure.Properties.Resources.CallStateDescriptionProceeding;
                    break;

                case SPCallState.Ringing:
                    CallStateDescription = Infrastructure.Properties.Resources.CallStateDescriptionRinging;
                    break;

                case SPCallState.Connected:
                    CallStateDescription = Infrastructure.Properties.Resources.CallStateDescriptionConnected;
                    break;

                case SPCallState.Held:
                    CallStateDescription = Infrastructure.Properties.Resources.CallStateDescriptionHeld;
                    break;

                case SPCallState.Parked:
                    CallStateDescription = Infrastructure.Properties.Resources.CallStateDescriptionParked;
                    break;

                case SPCallState.Disconnected:
                    if (_disconnectCause == SPCallDisconnectCause.Forwarded)
                    {
                        CallStateDescription = Infrastructure.Properties.Resources.DisconnectCauseForwarded;
                        break;
                    }
                    CallStateDescription = Infrastructure.Properties.Resources.CallStateDescriptionDisconnected;
                    break;

                default:
                    CallStateDescription = "";
                    break;
            }
        }

        /// <summary>
        /// Both states start as Ready and the description as "" until the first evaluation.
        /// </summary>
        private string _rootMemberName = "";
        private string _rootMemberAddress = "";
        private string _activeMemberAddress = "";
        private string _activeMemberName = "";
        private SPCallState _oldCallState = SPCallState.Ready;
        private SPCallState _callState = SPCallState.Ready;
        private string _callStateDescription = "";
        private DateTime _connectedAt = DateTime.MinValue;
        private SPCallDirection _direction = SPCallDirection.Unspecified;

        /// <summary>
        /// States that come from the active member never reach CallState as Parked, because Parked
        /// is reported as Held.
        /// </summary>
        internal static SPCallState GetSimplifiedCallState(SPCallState callState)
        {
            if (callState == SPCallState.Parked)
                return SPCallState.Held;

            return callState;
        }

        /// <summary>
        /// Main state pipeline. It works out capabilities from the call ACL, the state and the
        /// settings, stores cause and state, then either handles a disconnect (sound and events) or
        /// handles the first connect (time and whisper), and raises CallStateChanged.
        /// </summary>
        private void ReevaluateActiveMemberCallState(SPCallParty callParty)
        {
            if (callParty == null)
                return;

            var state = GetSimplifiedCallState(callParty.State);
            var direction = callParty.Direction;
            var origin = callParty.Origin;
            var cause = callParty.DisconnectCause;
            // A Connected state after a real disconnect of the same active member is dropped
            // before any other work is done.
            if (state == SPCallState.Connected && _haveActiveMemberBeenDisconnectedEver)
                return;
            if (state == SPCallState.Disconnected && cause != SPCallDisconnectCause.Forwarded)
                _haveActiveMemberBeenDisconnectedEver = true;

            _log?.Verbose($"ReevaluateActiveMemberCallState(IsLocalPart: '{_isLocalPart}', PartyId:'{callParty.ObjectId}', '{_activeMemberAddress}', '{state}', '{direction}', '{origin}', '{cause}')");

            // An unchanged simplified state returns here, so capabilities are not recomputed, even
            // when a speakerphone change triggered the call.
            if (state == _callState)
            {
                _log?.Verbose("ReevaluateActiveMemberCallState().. Newstate is same as the active state, ignoring this change..");
                return;
            }

            var spCall = callParty.Call;
            // Counts as 0 when the party has no call, which rules out the Conference capability.
            var partyMemberCount = spCall?.ActiveCallPartyCount ?? 0;

            // Throws ArgumentNullException when the call is present but its ACL is null.
            var capabilities = GetCapabilities(
                spCall?.ACL, state,
                direction, origin,
                partyMemberCount);

            var manager = ClientService.ClientContext.MediaDeviceManager;
            // Answerable states (ringing or dialing in a matching direction) skip the speakerphone
            // and recording adjustments.
            if (!capabilities.HasFlag(CallCapabilities.Answer))
            {
                //if we should be able to use speakerphone
                if (manager != null && manager.IsSpeakerPhoneConfigured &&
                    state != SPCallState.Disconnected && cause != SPCallDisconnectCause.Forwarded)
                {
                    capabilities |= CallCapabilities.SpeakerPhone;
                }

                //if we have record permission, enable record capability
                var localPart = (_parentCall.LocalMember as CallPartyMember )?._rootMember;
                if (localPart != null)
                {
                    var callRecordingCallControl = localPart.ACL.HasAccess(SPPermission.StartCallRecording);
                    var callRecordingControl = localPart.ACL.HasAccess(SPPermission.CallRecording);
                    // Recording needs the user's recording service to be started and at least one
                    // of the two permissions. If not, the Record flag from GetCapabilities is
                    // removed.
                    var canRecordCall = (ClientService.ClientContext.CurrentUser?.CallRecordingService.IsStarted ?? false) && (callRecordingCallControl || callRecordingControl);
                    capabilities = AdjustCapability(capabilities, CallCapabilities.Record, canRecordCall);
                }
                else
                    capabilities = AdjustCapability(capabilities, CallCapabilities.Record, false);
            }

            // CanCallbackMobile is allowed only together with Forward and a mobile number on the
            // user; otherwise it is removed.
            if(capabilities.HasFlag(CallCapabilities.Forward))
            {
                //Can we callback mobile
                capabilities = AdjustCapability(
                    capabilities, CallCapabilities.CanCallbackMobile,
                    ClientService.ClientContext.CurrentUser.HaveMobile);
            }
            else
                capabilities = AdjustCapability(capabilities, CallCapabilities.CanCallbackMobile, false);

            //get capabilities for EID providers
            if (state == SPCallState.Connected)
            {
                var eidProviders = callParty.EIDProviders;
                if (eidProviders != null)
                {
                    foreach (var provider in eidProviders)
                    {
                        if (!callParty.CanVerifyEID(provider))
                            continue;

                        capabilities |= CallCapabilities.VerifyCaller;
                        break;
                    }
                }
            }

            // Mute is removed whenever the session softphone is disabled.
            if (!ClientService.ClientContext.Context.Session.Softphone.Enabled)
                capabilities &= ~CallCapabilities.Mute;

            if (_callMemberType == CallMemberType.Conference)
            {
                capabilities &= ~CallCapabilities.CanPark;
            }

            _log?.Verbose($"Capabilities evaluated to '{capabilities}'");
            Capabilities = capabilities;
            // The cause is written before CallState so the setter's log and the description see
            // the new cause.
            _disconnectCause = cause;
            CallState = state;
            // A disconnect caused by forwarding is not handled here. It falls through to the
            // ordinary event, because the forwarded child party carries on.
            if (state == SPCallState.Disconnected && cause != SPCallDisconnectCause.Forwarded)
            {
                if (GetDisconnectSoundForCause(cause, out var sound))
                {
                    _log?.Verbose($"Notifying SoundManager to start playing {sound} call notification");
                    ClientService.ClientContext.SoundManager.Play(sound, false, true);
                }

                // The local part raises a disconnecting event right away and a second event from
                // the delayed close timer. A remote part raises one ordinary event.
                if (_isLocalPart)
                {
                    _log.Info($"ReevaluateActiveMemberCallState(): localpart Disconnected with Reason: {cause}");
                    var activeMemberAddress = _activeMemberAddress;
                    StartDelayedCloseTimer(Call, this, activeMemberAddress, _isLocalPart);

                    var callStateChangedEvent = CallStateChanged;
                    if (callStateChangedEvent == null)
                    {
                        _log?.Warn("ReevaluateActiveMemberCallState(): No callstate changed listener registered...");
                        return;
                    }
                    callStateChangedEvent(this, CallStateChangedEventArgs.CreateDisconnectingEventArgs(Call, this));
                }
                else //for remote party
                {
                    _log.Info($"ReevaluateActiveMemberCallState(): RemotePart Disconnected with Reason: {cause}");
                    var callStateChangedEvent = CallStateChanged;
                    if (callStateChangedEvent == null)
                    {
                        _log?.Warn("ReevaluateActiveMemberCallState(): No callstate changed listener registered...");
                        return;
                    }
                    callStateChangedEvent(this, new CallStateChangedEventArgs(Call, this));
                }

                // Returns so that the connect and event handling below do not run a second time
                // for a disconnect.
                return;
            }


            _log.Info($"ReevaluateActiveMemberCallState(): ActiveMember Callstate: {state} with Reason: {cause}");

            // Only the first connect stamps ConnectedAt. _whisper is cleared before playback
            // starts, so the message plays once.
            if (state == SPCallState.Connected && IsFirstConnect)
            {
                ConnectedAt = DateTime.Now;
                var whisper = _whisper;
                _whisper = null;
                if (whisper != null)
                    PlayAudioToMemberAsync(whisper).Forget();

            }

            {
                // Reached for every state change other than a real disconnect, including a
                // disconnect caused by forwarding.
                var callStateChangedEvent = CallStateChanged;
                if (callStateChangedEvent == null)
                {
                    _log?.Warn("ReevaluateActiveMemberCallState(): No callstate changed listener registered...");
                    return;
                }
                callStateChangedEvent(this, new CallStateChangedEventArgs(Call, this));
            }
        }

        /// <summary>
        /// Sets or clears one flag. For example, Hangup|Record with Record set to false gives
        /// Hangup.
        /// </summary>
        private static CallCapabilities AdjustCapability(CallCapabilities caps, CallCapabilities capability, bool enableCapability)
        {
            if (enableCapability)
            {
                return caps | capability;
            }

            return caps & ~capability;
        }

        /// <summary>
        /// Base capabilities for each state, before ReevaluateActiveMemberCallState adjusts them.
        /// </summary>
        private static CallCapabilities GetCapabilities(AccessControlList<SPPermission> callAcl, SPCallState state, SPCallDirection callDirection, SPCallOrigin origin, int partyMemberCount = 0)
        {
            if (callAcl == null)
                throw new ArgumentNullException(nameof(callAcl));
            switch (state)
            {
                case SPCallState.Dialing:
                case SPCallState.Ringing:
                {
                    //if this is a incoming call, we should be able to answer it
                    if (origin == SPCallOrigin.Incoming && callDirection == SPCallDirection.Inbound ||
                        origin == SPCallOrigin.Outgoing && callDirection == SPCallDirection.Outbound)
                        return CallCapabilities.Answer | CallCapabilities.Hangup;

                    return CallCapabilities.Hangup;
                }

                case SPCallState.NetworkReached:
                case SPCallState.Proceeding:
                    return CallCapabilities.Hangup;

                case SPCallState.Connected:
                {
                    var capabilities =  CallCapabilities.Dtmf | CallCapabilities.CanPark | CallCapabilities.Mute | CallCapabilities.Record | CallCapabilities.Forward | CallCapabilities.Hangup;
                    // Conference needs more than two parties and the CreateConference permission.
                    // For example, 3 parties qualify and 2 do not.
                    if (partyMemberCount > 2 && callAcl.HasAccess(SPPermission.CreateConference))
                        capabilities |= CallCapabilities.Conference;
                    return capabilities;
                }

                case SPCallState.Held:
                case SPCallState.Parked:
                    return CallCapabilities.CanUnpark | CallCapabilities.Forward | CallCapabilities.Hangup;

                case SPCallState.Disconnected:
                    return CallCapabilities.Hangup;

                
                default:
                    return CallCapabilities.None;
            }
        }

        /// <summary>
        /// Plays the whisper file to the softphone's current capture device and then to its
        /// playback device. Each step has its own try, so a failure of the first step does not
        /// prevent the second.
        /// </summary>
        private async Task PlayAudioToMemberAsync(WhisperOptions whisper)
        {
            _logPlatform.Verbose("PlayAudioToMemberAsync()");
            var softPhone = _parentCall.SpCall.Context.Session.Softphone;
            if (softPhone == null)
                return;

            try
            {
                var captureDevice = softPhone.CurrentAudioCaptureDevice;
                if (captureDevice == null)
                {
                    _logPlatform.Warn("Unable to retrieve the CurrentAudioCaptureDevice");
                }
                else
                {
                    _logPlatform.Verbose("Initiating playback to capture device");
                    var playback = await captureDevice.Capture.BeginPlayAsync(whisper.FileUri, false, (ar) => {
                        // Clears the field only if it still holds this playback, so a newer
                        // playback is not lost.
                        Interlocked.CompareExchange(ref _captureMediaPlayback, null, (MediaPlayback)ar);
                    }, null, CancellationToken.None, null, 0L, true).ConfigureAwait(true);
                    // Kept so Dispose can stop it if the member goes away while it plays.
                    _captureMediaPlayback = playback;

                    _logPlatform.Verbose("Capture device should now be playing whisper message");
                }
            }
            catch (Exception err)
            {
                _logPlatform.Error("Error when playing audio during answer", err);
            }

            try
            {
                var playbackDevice = softPhone.CurrentAudioPlaybackDevice;
                if (playbackDevice == null)
                {
                    _logPlatform.Warn("Unable to retrieve the CurrentAudioPlaybackDevice");
                    return;
                }

                _logPlatform.Verbose("Requesting playback on CurrentAudioPlaybackDevice");
                var playback = await playbackDevice.Playback.BeginPlayAsync(whisper.FileUri, false,
                                                                      (ar) =>
                                                                      {
                                                                          Interlocked.CompareExchange(
                                                                              ref _mediaPlayback, null,
                                                                              (MediaPlayback) ar);
                                                                      }, null).ConfigureAwait(false);
                _mediaPlayback = playback;
                _logPlatform.Verbose("Now playing to playback device");
            }
            catch (Exception err)
            {
                _logPlatform.Error("Error when playing audio during answer", err);
            }
        }

        /// <summary>
        /// Chooses the sound for a disconnect. Normal and Unspecified return true only after a
        /// connect, and the sound stays None. The causes listed map to Disconnect or
        /// DisconnectRefused, and all others return false.
        /// </summary>
        private bool GetDisconnectSoundForCause(SPCallDisconnectCause disconnectCause, out ApplicationSound sound)
        {
            sound = ApplicationSound.None;
            switch (disconnectCause)
            {
                case SPCallDisconnectCause.Unspecified:
                case SPCallDisconnectCause.Normal:
                    return HaveBeenConnectedAtleastOnce;

                case SPCallDisconnectCause.CalleeTerminatedCall:
                case SPCallDisconnectCause.Busy:
                case SPCallDisconnectCause.NoAnswer:
                case SPCallDisconnectCause.UnallocatedNumber:
                {
                    sound = ApplicationSound.Disconnect;
                    return true;
                }

                case SPCallDisconnectCause.Cancelled:
                case SPCallDisconnectCause.Unreachable:
                {
                    sound = ApplicationSound.DisconnectRefused;
                    return true;
                }
                    
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns Inbound when origin and direction agree and Outbound otherwise. For example,
        /// Outgoing with Outbound gives Inbound, and Incoming with Outbound gives Outbound.
        /// </summary>
        private static SPCallDirection ReevaluateDirection(SPCallDirection direction, SPCallOrigin origin)
        {
            return (origin == SPCallOrigin.Incoming && direction == SPCallDirection.Inbound) ||
                   (origin == SPCallOrigin.Outgoing && direction == SPCallDirection.Outbound)
                       ? SPCallDirection.Inbound
                       : SPCallDirection.Outbound;
        }

        /// <summary>
        /// A null address makes Contains return null, and null != false is true, so both null and
        /// any address containing about:blank become "".
        /// </summary>
        private static string CleanupAddress(string address)
        {
            if (address?.Contains("about:blank") != false)
            {
                return "";
            }
            return address;
        }

        /// <summary>
        /// Null, empty or whitespace-only names become "", which keeps the Has* checks simple.
        /// </summary>
        private static string CleanupDisplayName(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return "";
            }
            return displayName;
        }

        /// <summary>
        /// Matching is case-sensitive. An empty or unknown class, including the "" used for a
        /// missing DataObject, gives UserAgent.
        /// </summary>
        private CallMemberType ReevaluateMemberType(string objClass)
        {
            CallMemberType type;
            switch (objClass)
            {
                case "user":
                case "contact":
                case "buddy":
                {
                    type = CallMemberType.SingleUser;
                    break;
                }

                case "telephony-group":
                {
                    type = CallMemberType.Group;
                    break;
                }

                case "conference":
                {
                    type = CallMemberType.Conference;
                    break;
                }

                default:
                {
                    type = CallMemberType.UserAgent;
                    break;
                }
            }

            _log?.Verbose($"Current MemberType is {type} based on objClass='{objClass}'");
            return type;
        }

        /// <summary>
        /// Returns the parent call's connected member, which need not be this instance.
        /// </summary>
        public ICallPartyMember GetActiveParty() 
            => _parentCall?.ConnectedMember;

        /// <summary>
        /// Like the other commands below, this does nothing without an active member and does not
        /// wait for the async call to finish.
        /// </summary>
        public void MakeCall(Uri destination)
        {
            var activeMember = _activeMember;
            if (activeMember == null)
                return;
            activeMember.MakeCallAsync(destination).Forget();
        }
        public void MakeCall(string destination, string name)
        {
            var activeMember = _activeMember;
            if (activeMember == null)
                return;
            // Prefixes the number with "tel:". For example, "1234" becomes tel:1234.
            activeMember.MakeCallAsync(new Uri("tel:" + destination)).Forget();
        }

        public void Hangup()
        {
            var activeMember = _activeMember;
            if (activeMember == null)
                return;
            activeMember.DisconnectAsync().Forget();
        }

        public void Answer(WhisperOptions whisper = null)
        {
            // The whisper is stored before the null check. It plays when the party first reports
            // Connected.
            _whisper = whisper;
            var activeMember = _activeMember;
            if (activeMember == null)
                return;
            activeMember.AnswerAsync().Forget();
        }

        public void ParkCall()
        {
            var activeMember = _activeMember;
            if (activeMember == null)
                return;
            activeMember.HoldAsync().Forget();
        }

        public void UnparkCall()
        {
            var activeMember = _activeMember;
            if (activeMember == null)
                return;
            activeMember.HoldAsync().Forget();
        }

        public void PickCall()
        {
            var activeMember = _activeMember;
            if (activeMember == null)
                return;
            activeMember.PickCallAsync().Forget();
        }

        public void SendDtmf(string digit, bool enableUserFeedback)
        {
            var activeMember = _activeMember;
            if (activeMember == null)
                return;
            activeMember.SendDtmfAsync(digit).Forget();
        }

        /// <summary>
        /// Works only when the destination is a CallPartyMember with an active party. Otherwise
        /// nothing happens.
        /// </summary>
        public void TransferTo(ICallPartyMember partyMemberDestination)
        {
            var activeMember = _activeMember;
            if (activeMember != null)
            {
                var activeCallPartyOfDestination = (partyMemberDestination as CallPartyMember)?.ActiveCallParty;
                if (activeCallPartyOfDestination != null)
                {
                    activeMember.TransferToAsync(activeCallPartyOfDestination).Forget();
                }
            }
        }
        /// <summary>
        /// Needs a call service on the current user and a non-blank destination. It passes the
        /// active party's call and party IDs and does not wait for the returned task.
        /// </summary>
        public void BlindTransferTo(string destination)
        {
            var callService = ClientService.ClientContext.CurrentUser?.CallService;
            if (callService == null)
                return;

            var activeMember = _activeMember;
            if (string.IsNullOrWhiteSpace(destination) || activeMember == null)
                return;

            callService.BlindCallTransferAsync(activeMember.Call.ObjectId, activeMember.ObjectId, destination, "", activeMember.ObjectId);
        }

        public void CreateConference()
        {
            _log?.Warn("Conference method is not implemented");
        }

        /// <summary>
        /// Returns null on success or when there is no active member. Otherwise it returns a
        /// message: a timeout resource text, the localized text, the detailed text, or the
        /// exception message.
        /// </summary>
        public async Task<string> VerifyIdentityAsync(string ssn)
        {
            var result = (string)null;
            var activeMember = _activeMember;
            if (activeMember != null)
            {
                try
                {
                    var verificationResult = await activeMember.VerifyEIDAsync(EIDProvider.BankID, ssn).ConfigureAwait(true);
                    // The result converts to bool, and false means the verification failed.
                    if (!verificationResult)
                    {
                        if (verificationResult.Code == ErrorCode.Timeout)
                            result = Infrastructure.Properties.Resources.ErrorVerificationRequestTimeout;
                        else if(verificationResult.HaveLocalizedText)
                            result = verificationResult.LocalizedText;
                        else
                            result = verificationResult.DetailedText;
                    }
                }
                catch (Exception err)
                {
                    _log?.Error("Failed to verify person identifier", err);
                    result = err.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// The recording methods forward to the active member and return at once without one.
        /// RecordingState changes later, through the party's property change.
        /// </summary>
        public async Task StartRecordingAsync()
        {
            _log?.Verbose("Requesting to start recording");
            if (_activeMember == null)
                return;

            await _activeMember.StartRecordingAsync().ConfigureAwait(true);
        }

        public async Task StopRecordingAsync()
        {
            if (_activeMember == null)
                return;

            await _activeMember.StopRecordingAsync().ConfigureAwait(true);
        }

        public async Task SuspendRecordingAsync()
        {
            if (_activeMember == null)
                return;

            await _activeMember.SuspendRecordingAsync().ConfigureAwait(true);
        }

        public async Task ResumeRecordingAsync()
        {
            if (_activeMember == null)
                return;

            await _activeMember.ResumeRecordingAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Shows the active address and name, not the root's.
        /// </summary>
        public override string ToString()
        {
            return $"objectId: '{ObjectId}', isLocal: '{_isLocalPart}', address: '{_activeMemberAddress}', name: '{_activeMemberName}'";
        }
        
        /// <summary>
        /// Created by StartDelayedCloseTimer and cleared only by Dispose.
        /// </summary>
        private Timer _delayedCloseTimer;
        private ElapsedEventHandler _delayedCloseElapsedEventHandler;

        /// <summary>
        /// Unhooks everything in order: the timer handler, the playbacks, the name lookup, the base
        /// handlers, a final CallStateChanged, then the root, active and device manager
        /// subscriptions.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing)
            {
                //dispose managed state (managed objects).
                var delayCloseTimer = _delayedCloseTimer;
                _delayedCloseTimer = null;
                var delayCloseEventHandler = _delayedCloseElapsedEventHandler;
                if (delayCloseEventHandler != null)
                {
                    // The handler and the timer are always created together, so the timer is not
                    // null whenever a handler exists.
                    delayCloseTimer.Elapsed -= delayCloseEventHandler;
                }

                void StopMediaPlayback(MediaPlayback playback)
                {
                    if (playback == null)
                        return;

                    _logPlatform.Verbose("Stopping playback due to disposed party member");
                    if (playback.Stop())
                        _logPlatform.Info("Media playback stopped");
                    else
                        _logPlatform.Warn("Failed to stop whisper media playback");
                }

                // Exchange takes each playback exactly once, even if its completion callback runs
                // at the same moment.
                var playback2 = Interlocked.Exchange(ref _mediaPlayback, null);
                StopMediaPlayback(playback2);

                var capturePlayback = Interlocked.Exchange(ref _captureMediaPlayback, null);
                StopMediaPlayback(capturePlayback);

                _nameSubscription?.Cancel();
                _nameSubscription = null;

                this.ClearEventHandlers();

                // Tells listeners that this member ended, as Disconnected with an Unspecified
                // cause, and then drops them all.
                CallStateChanged?.Invoke(this, CallStateChangedEventArgs.CreateEventArgs(Call, this, SPCallState.Disconnected, _oldCallState, SPCallDisconnectCause.Unspecified));
                CallStateChanged = null;

                // The field is cleared before the handlers are removed, so ObjectId returns null
                // from here on.
                var orgMember = _rootMember;
                _rootMember = null;
                if (orgMember != null)
                {
                    orgMember.PropertyChanged -= OnRootMember_PropertyChanged;
                    orgMember.PropertyBag.PropertyChanged -= OnRootMember_PropertyBagPropertyChanged;
                }

                var activeMember = _activeMember;
                _activeMember = null;
                if (activeMember != null)
                {
                    activeMember.PropertyChanged -= OnActiveMember_PropertyChangedEvent;
                    activeMember.ChildPartyAdded -= OnActiveMember_ChildMemberAddedEvent;
                    activeMember.PropertyBag.PropertyChanged -= OnActiveCallParty_PropertyBagPropertyChanged;
                }

                ClientService.ClientContext.MediaDeviceManager.SpeakerPhoneStateChanged -= OnMediaDeviceManager_SpeakerPhoneStateChanged;
            }

            // Records the flag that the next call checks, then passes the call on to the base
            // Dispose.
            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
