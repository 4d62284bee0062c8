/*
 * Keeps the UI view of one call party in step with an ICallPartyMember and forwards user actions
 * back to it. The constructor copies the member's current state into change-notifying properties,
 * then subscribes to the member's and the parent call's PropertyChanged events. Member changes are
 * read when the event fires and posted onto the UI thread through LanbeNoObject.RunOnUiThread into
 * small Set* methods. Those methods assign the properties, and a call-state change also refreshes
 * window-level call lists and rebuilds the one-item context menu. Commands and public action
 * methods call the member through a null-conditional reference, so they do nothing once Dispose
 * has cleared it. Identity verification is tracked as a VerificationState that several read-only
 * flags derive from.
 */
#pragma warning disable 1591

namespace ModuleMainWindow.CallWindow2
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Media.Imaging;
    using Welnolin.LanbeNo.Softphone;
    using Welnolin.LanbeNo.Security;
    using Unity;
    using Prism.Commands;
    using Prism.Mvvm;
    using LanbeNo.Ui.Infrastructure;
    using Welnolin;
    using System.Drawing;
    using System.Collections.Generic;
    using LanbeNo.Ui.Infrastructure.Properties;

    /// <summary>
    /// Log, ObjectId, Displayname, Address, Image, ContextMenuItems, SetGlyph, FormatDuration and
    /// the window view model helpers are used here but not declared in this class.
    /// </summary>
    public sealed class CallMemberViewModel : CallPartBaseViewModel
    {
        /// <summary>
        /// Set only by a disposing call to Dispose, and checked there so the cleanup runs at most
        /// once after that.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// These defaults stay in place until the constructor copies the member's values. Setters
        /// notify only on a real change, so copying Inbound or Idle raises no notification.
        /// </summary>
        private SPCallDirection _direction = SPCallDirection.Inbound;
        private SPCallState _callState = SPCallState.Idle;
        private CallMemberType _memberType;
        private string _forwarderAddress;
        private string _forwarderName;
        private bool _searchEnabled;
        private CallCapabilities _capabilities;
        /// <summary>
        /// The wrapped call party. Dispose sets it to null, which is why most actions use ?. and
        /// quietly do nothing after disposal.
        /// </summary>
        private ICallPartyMember _member;
        private CallViewModel _parentCall;
        private SPCallRecordingState _recordingState;
        private VerificationState _verificationState;
        private string _verificationFailedMessage;
        private VerifiedIdentityViewModel _verifiedIdentity;
        /// <summary>
        /// Mirrors whether ContextMenuItems held any entries after the last rebuild in
        /// DoGenerateContextMenu.
        /// </summary>
        private bool _hasContextMenu;
        /// <summary>
        /// Shared by every instance. Interlocked.Increment gives each instance a distinct log
        /// suffix even when instances are created on several threads, so the third one created logs
        /// as CallPartyMemberViewModel#3.
        /// </summary>
        private static int _viewModelCounter;

        /// <summary>
        /// Both arguments are required. The steps run in a fixed order: logger, then commands, then
        /// state copy, then event subscriptions, then the context menu.
        /// </summary>
        public CallMemberViewModel(CallViewModel parent, ICallPartyMember member)
        {
            _parentCall = parent ?? throw new ArgumentNullException(nameof(parent));
            _member = member ?? throw new ArgumentNullException(nameof(member));
            ObjectId = member.ObjectId;

            // The window view model is taken from the parent so that later calls to
            // GetWindowViewModelOrNull in this instance resolve to the same window.
            SetWindowViewModel(parent.GetWindowViewModelOrNull());
            var number = Interlocked.Increment(ref _viewModelCounter);
            // The logger must exist before any property is assigned, because every setter below
            // writes to Log.
            Log = Platform.Current.GetLogWriter("ui")[$"CallPartyMemberViewModel#{number}"];
            Log.Verbose("ObjectId->Get [" + member.ObjectId + "]");
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Initializing");
            }

            // The commands are created before the state is copied. The CallState setter calls
            // ResumeCommand.RaiseCanExecuteChanged, which would dereference a null command if this
            // order were reversed.
            PartyCallStateActionCommand = new DelegateCommand(OnExecutePartyMemberAction, CanExecutePartyMemberAction);
            SearchCommand = new DelegateCommand(OnSearch, CanSearch);
            ResumeCommand = new DelegateCommand<object>(OnResume, CanResume);
            InterconnectCommand = new DelegateCommand(OnInterconnectParts, CanInterconnectParts);

            // Each setter compares against its backing field, so only values that differ from the
            // field defaults raise PropertyChanged here.
            Direction = member.Direction;
            MemberType = member.MemberType;
            CallState = member.CallState;
            Displayname = member.ActiveMemberName;
            Address = member.ActiveMemberAddress;
            Capabilities = member.Capabilities;

            // For a forwarded party, the root member's name and address are shown as the
            // forwarder, while Displayname and Address hold the active member.
            if (member.IsForwarded)
            {
                var forwarderAddress = member.RootMemberAddress;
                var forwarderName = member.RootMemberName;

                ForwarderAddress = forwarderAddress;
                ForwarderName = forwarderName;

                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose("Initializing forwarded memberviewmodel: rootAddress: '" + forwarderAddress + "', rootName: '" + forwarderName + "', forwarderAddress: '" + ForwarderAddress + "', forwarderName: '" + ForwarderName + "'");
                }
            }
            else
            {
                // A member that is not forwarded gets empty forwarder strings instead of null. The
                // ForwarderAddress setter still raises IsForwarded on the change from null to
                // empty.
                ForwarderAddress = "";
                ForwarderName = "";
            }

            RecordingState = member.RecordingState;

            // Search is enabled only when a web search provider exists and reports IsEnabled. A
            // missing provider yields false through the ?? fallback.
            _searchEnabled = ModuleMainWindowModule.Client.ExternalWebSearchService.WebserviceProvider?.IsEnabled
                   ?? false;

            SetGlyph("a");

            Image = member.Image;
            var eid = member.EIDIdentity;
            // A member that already carries a valid identity starts as Verified with its identity
            // view model. Otherwise both fields keep their defaults until SetEIDIdentity or
            // VerifyIdentityAsync runs.
            if (eid.IsValid)
            {
                _verifiedIdentity = new VerifiedIdentityViewModel(member.EIDIdentity);
                _verificationState = VerificationState.Verified;
            }

            // From here on, member changes flow through OnCallPartyMember_PropertyChanged. That
            // handler may run on any thread and posts each update to the UI thread.
            member.PropertyChanged += OnCallPartyMember_PropertyChanged;

            PartyCallStateActionCommand.RaiseCanExecuteChanged();
            // The parent is watched only for HaveMultipleMembers, which changes which action
            // buttons are possible.
            parent.PropertyChanged += ParentParty_PropertyChanged;

            // Builds the menu for the call state copied above. The build itself is posted to the
            // UI thread.
            GenerateContextMenu();

            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Initialized");
            }
        }

        /// <summary>
        /// Reacts only to HaveMultipleMembers and ignores every other parent property. A null
        /// sender or null arguments are ignored.
        /// </summary>
        private void ParentParty_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            var name = e.PropertyName;
            switch (name)
            {
                case nameof(CallViewModel.HaveMultipleMembers):
                    RefreshActionButtons();
                    break;
            }
        }

        /// <summary>
        /// The changed value is read from the member at event time and passed to the posted setter.
        /// The UI thread therefore applies the value that was current when the event fired. Unknown
        /// property names and senders that are not ICallPartyMember are ignored.
        /// </summary>
        private void OnCallPartyMember_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            if (!(sender is ICallPartyMember member))
            {
                return;
            }

            var name = e.PropertyName;

            switch (name)
            {
                case nameof(ICallPartyMember.Capabilities):
                    LanbeNoObject.RunOnUiThread<CallCapabilities>(SetCapabilities, member.Capabilities);
                    break;
                case nameof(ICallPartyMember.CallState):
                    LanbeNoObject.RunOnUiThread<SPCallState>(SetCallState, member.CallState);
                    break;
                case nameof(ICallPartyMember.Direction):
                    LanbeNoObject.RunOnUiThread<SPCallDirection>(SetDirection, member.Direction);
                    break;
                case nameof(ICallPartyMember.ActiveMemberName):
                    LanbeNoObject.RunOnUiThread<string>(SetDisplayname, member.ActiveMemberName);
                    break;
                case nameof(ICallPartyMember.ActiveMemberAddress):
                    LanbeNoObject.RunOnUiThread<string>(SetAddress, member.ActiveMemberAddress);
                    break;
                case nameof(ICallPartyMember.RootMemberName):
                    LanbeNoObject.RunOnUiThread<string>(SetForwarderName, member.RootMemberName);
                    break;
                case nameof(ICallPartyMember.RootMemberAddress):
                    LanbeNoObject.RunOnUiThread<string>(SetForwarderAddress, member.RootMemberAddress);
                    break;
                case nameof(ICallPartyMember.Image):
                    LanbeNoObject.RunOnUiThread<BitmapImage>(SetImage, member.Image);
                    break;
                // IsForwarded has no backing field and reads the member directly. Its change
                // refreshes both forwarder fields and then raises IsForwarded explicitly.
                case nameof(ICallPartyMember.IsForwarded):
                    LanbeNoObject.RunOnUiThread(() =>
                    {
                        SetForwarderName(member.RootMemberName);
                        SetForwarderAddress(member.RootMemberAddress);

                        OnPropertyChanged(nameof(IsForwarded));
                    });
                    break;
                case nameof(ICallPartyMember.MemberType):
                    LanbeNoObject.RunOnUiThread<CallMemberType>(SetMemberType, member.MemberType);
                    break;
                case nameof(ICallPartyMember.RecordingState):
                    LanbeNoObject.RunOnUiThread<SPCallRecordingState>(SetRecordingState, member.RecordingState);
                    break;
                // Routed through SetEIDIdentity, which turns the identity into a VerificationState
                // and an identity view model.
                case nameof(ICallPartyMember.EIDIdentity):
                    LanbeNoObject.RunOnUiThread<EIDIdentity>(SetEIDIdentity, member.EIDIdentity);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// True only while the cached state is Held. The CallState setter re-raises
        /// CanExecuteChanged whenever that state changes.
        /// </summary>
        private bool CanResume(object arg)
        {
            return IsHeld;
        }

        /// <summary>
        /// A failed unpark is logged and swallowed, so the exception never reaches the command that
        /// invoked it.
        /// </summary>
        private void OnResume(object obj)
        {
            try
            {
                _member.UnparkCall();
            }
            catch (Exception ex)
            {
                Log.Error("Error when reactivating held call", ex);
            }
        }

        /// <summary>
        /// Depends on the parent call's window, not on this member. It is false when no window is
        /// attached, and true when the window's active call part has an active party.
        /// RefreshActionButtons re-queries it.
        /// </summary>
        private bool CanInterconnectParts()
        {
            var window = _parentCall?.GetWindowViewModelOrNull();
            if (window == null)
            {
                return false;
            }

            var activeCallPart = window.ActiveCallPartViewModel;
            var hasActiveMember = activeCallPart.HaveActiveCallParty;
            return hasActiveMember;
        }

        /// <summary>
        /// Asks the call's currently connected member to transfer to this member. Any failure is
        /// logged and shown to the user as an error notification.
        /// </summary>
        private void OnInterconnectParts()
        {
            try
            {
                _member.Call.ConnectedMember.TransferTo(_member);
            }
            catch (Exception ex)
            {
                Log.Error("Error when transferring call", ex);
                ModuleMainWindowModule.Client.NotificationService.Error("Failed to initiate call transfer");
            }
        }

        /// <summary>
        /// Both conditions must hold: search is enabled and the party has an address.
        /// </summary>
        private bool CanSearch()
        {
            return SearchEnabled && HaveAddress;
        }

        /// <summary>
        /// The search task is started with Forget, so its result and any exception are not observed
        /// here.
        /// </summary>
        private void OnSearch()
        {
            ModuleMainWindowModule.Client.ExternalWebSearchService.SearchAsync(Address).Forget();
        }

        /// <summary>
        /// Only DoGenerateContextMenu writes this flag, through the private setter.
        /// </summary>
        public bool HasContextMenu
        {
            get
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose($"HasContextMenu->Get [{_hasContextMenu}]");
                }

                return _hasContextMenu;
            }
            private set
            {
                if (_hasContextMenu != value)
                {
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose($"HasContextMenu->Set [{value}]");
                    }

                    _hasContextMenu = value;
                    OnPropertyChanged(nameof(HasContextMenu));
                }
            }
        }

        public DelegateCommand PartyCallStateActionCommand { get; }

        public DelegateCommand SearchCommand { get; }

        public DelegateCommand<object> ResumeCommand { get; }

        public DelegateCommand SwitchActivePartCommand { get; }

        public DelegateCommand InterconnectCommand { get; }

        public CallViewModel ParentCall
        {
            get { return _parentCall; }
        }

        /// <summary>
        /// Unlike most state properties, this setter is public. It is also reached from member
        /// changes through SetCapabilities.
        /// </summary>
        public CallCapabilities Capabilities
        {
            get
            {
                var retval = _capabilities;
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose($"Capabilities->Get [{retval}]");
                }

                return retval;
            }
            set
            {
                if (_capabilities != value)
                {
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose($"Capabilities->Set [{value}]");
                    }

                    _capabilities = value;
                    OnPropertyChanged(nameof(Capabilities));
                }
            }
        }

        public SPCallDirection Direction
        {
            get
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose($"Direction->Get [{_direction}]");
                }

                return _direction;
            }
            private set
            {
                if (_direction != value)
                {
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose($"Direction->Set [{value}]");
                    }

                    _direction = value;
                    OnPropertyChanged(nameof(Direction));
                }
            }
        }

        /// <summary>
        /// Read live from the member, so it is false after Dispose. Its notification is raised by
        /// the ForwarderAddress setter and by the IsForwarded member event.
        /// </summary>
        public bool IsForwarded
        {
            get { return _member?.IsForwarded ?? false; }
        }

        /// <summary>
        /// Computed from the cached _callState, so the CallState setter must raise IsHeld itself.
        /// </summary>
        public bool IsHeld
        {
            get { return _callState == SPCallState.Held; }
        }

        /// <summary>
        /// Changing the state also invalidates the derived Active and IsHeld flags and the
        /// ResumeCommand's availability, so all three are refreshed together.
        /// </summary>
        public SPCallState CallState
        {
            get
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose($"Status->Get [{_callState}]");
                }

                return _callState;
            }
            private set
            {
                if (_callState != value)
                {
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose($"CallState->Set [{value}]");
                    }

                    _callState = value;
                    OnPropertyChanged(nameof(CallState));
                    OnPropertyChanged(nameof(Active));
                    OnPropertyChanged(nameof(IsHeld));

                    ResumeCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public CallMemberType MemberType
        {
            get
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose($"MemberType->Get [{_memberType}]");
                }

                return _memberType;
            }
            private set
            {
                if (_memberType != value)
                {
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose($"MemberType->Set [{value}]");
                    }

                    _memberType = value;
                    OnPropertyChanged(nameof(MemberType));
                }
            }
        }

        public bool IsLocalPart
        {
            get { return _member?.IsLocalPart ?? false; }
        }

        /// <summary>
        /// True only in the Connected state. Like IsHeld, it is notified from the CallState setter.
        /// </summary>
        public bool Active
        {
            get { return _callState == SPCallState.Connected; }
        }

        public string ForwarderName
        {
            get
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose("ForwarderName->Get [" + _forwarderName + "]");
                }

                return _forwarderName;
            }
            private set
            {
                if (_forwarderName != value)
                {
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose("ForwarderName->Set [" + value + "]");
                    }

                    _forwarderName = value;
                    OnPropertyChanged(nameof(ForwarderName));
                }
            }
        }

        /// <summary>
        /// Also raises IsForwarded, so views that show forwarding details re-read the member's
        /// forwarding flag when the address changes.
        /// </summary>
        public string ForwarderAddress
        {
            get
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose("ForwarderAddress->Get [" + _forwarderAddress + "]");
                }

                return _forwarderAddress;
            }
            set
            {
                if (_forwarderAddress != value)
                {
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose("ForwarderAddress->Set [" + value + "]");
                    }

                    _forwarderAddress = value;
                    OnPropertyChanged(nameof(ForwarderAddress));
                    OnPropertyChanged(nameof(IsForwarded));
                }
            }
        }

        /// <summary>
        /// Formatted fresh on every read from the member's own duration. No timer runs here;
        /// RefreshDuration raises the change so the display updates. It returns an empty string
        /// after Dispose.
        /// </summary>
        public string Duration
        {
            get
            {
                var member = _member;
                if (member == null)
                {
                    return "";
                }

                return FormatDuration(member.Duration);
            }
        }

        /// <summary>
        /// Raises IsRecording along with its own change, because IsRecording is derived from this
        /// value.
        /// </summary>
        public SPCallRecordingState RecordingState
        {
            get { return _recordingState; }
            set
            {
                if (_recordingState != value)
                {
                    _recordingState = value;
                    OnPropertyChanged(nameof(RecordingState));

                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose($"RecordingState changed to: '{value}'");
                    }

                    OnPropertyChanged(nameof(IsRecording));
                }
            }
        }

        public bool IsRecording
        {
            get
            {
                // Only the Active recording state counts as recording. Any other state returns
                // false.
                return RecordingState == SPCallRecordingState.Active;
            }
        }

        public bool IsBlinking
        {
            get
            {
                return true;
            }
        }

        public bool SearchEnabled
        {
            get { return _searchEnabled; }
            set
            {
                if (_searchEnabled != value)
                {
                    _searchEnabled = value;
                    OnPropertyChanged(nameof(SearchEnabled));
                }
            }
        }

        /// <summary>
        /// Counts members across every call in the window and requires at least one call with an
        /// active member. For example, two calls with one member each, one of them active, gives 2
        /// &gt; 1, so the result is true. A single call with a single active member gives false.
        /// With no window or no calls view model, it is false.
        /// </summary>
        public bool TransferEnabled
        {
            get
            {
                var hasActiveMember = false;
                var allMembersCount = 0;
                var windowViewModel = GetWindowViewModelOrNull();
                var callsViewModel = windowViewModel?.CallsViewModel;
                if (callsViewModel != null)
                {
                    foreach (CallViewModel call in callsViewModel.Calls)
                    {
                        allMembersCount += call.Members.Count();
                        if (call.HaveActiveMember)
                        {
                            hasActiveMember = true;
                        }
                    }
                }

                return allMembersCount > 1 && hasActiveMember;
            }
        }

        /// <summary>
        /// Uses the same member count as TransferEnabled, but requires some call to have a member
        /// in the Connected state. For example, one connected member in one call plus a ringing
        /// member in another gives true. Two members that are both held give false.
        /// </summary>
        public bool IsAbleToSwapActivePart
        {
            get
            {
                var haveMemberInRunningState = false;
                var allMembersCount = 0;
                var windowModel = GetWindowViewModelOrNull();
                var callsViewModel = windowModel?.CallsViewModel;
                if (callsViewModel != null)
                {
                    foreach (CallViewModel call in callsViewModel.Calls)
                    {
                        allMembersCount += call.Members.Count();
                        if (call.HaveMemberWithCallState(SPCallState.Connected))
                        {
                            haveMemberInRunningState = true;
                        }
                    }
                }

                return allMembersCount > 1 && haveMemberInRunningState;
            }
        }

        /// <summary>
        /// Set raises VerifiedIdentity only when the reference changes, but IsVerified is raised
        /// every time because it depends on both the identity and the state.
        /// </summary>
        public VerifiedIdentityViewModel VerifiedIdentity
        {
            get { return _verifiedIdentity; }
            set
            {
                Set(ref _verifiedIdentity, value);
                OnPropertyChanged(nameof(IsVerified));
            }
        }

        /// <summary>
        /// The four Is* flags are derived from this state, so all of them are raised on every
        /// change. At most one of them is true at a time.
        /// </summary>
        public VerificationState VerificationState
        {
            get { return _verificationState; }
            set
            {
                if (_verificationState != value)
                {
                    _verificationState = value;
                    OnPropertyChanged(nameof(VerificationState));
                    OnPropertyChanged(nameof(IsVerified));
                    OnPropertyChanged(nameof(IsUnverified));
                    OnPropertyChanged(nameof(IsVerificationFailed));
                    OnPropertyChanged(nameof(IsVerifying));
                }
            }
        }

        public bool IsUnverified
        {
            get { return _verificationState == VerificationState.Unverified; }
        }

        /// <summary>
        /// Both the Verified state and a non-null identity view model are required.
        /// </summary>
        public bool IsVerified
        {
            get { return _verificationState == VerificationState.Verified && _verifiedIdentity != null; }
        }

        public bool IsVerificationFailed
        {
            get { return _verificationState == VerificationState.Failed; }
        }

        public bool IsVerifying
        {
            get { return _verificationState == VerificationState.Verifying; }
        }

        /// <summary>
        /// Written by VerifyIdentityAsync just before it changes VerificationState. This property
        /// raises no notification of its own.
        /// </summary>
        public string VerificationFailedMessage
        {
            get { return _verificationFailedMessage; }
        }

        public void CreateConference()
        {
            Log.Warn("Conference method is not implemented");
        }

        /// <summary>
        /// The destination is logged as "null" when absent and passed to the member unchanged.
        /// </summary>
        public void MakeCall(Uri destination)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Initiating MakeCall() : to '" + (destination == null ? "null" : destination.ToString()) + "'");
            }

            _member?.MakeCall(destination);
        }

        public void Hangup()
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Initiating Hangup()");
            }

            _member?.Hangup();
        }

        /// <summary>
        /// The whisper options are passed straight through, and null is the default.
        /// </summary>
        public void Answer(WhisperOptions whisper = null)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Initiating Answer()");
            }

            _member?.Answer(whisper);
        }

        public void PickCall()
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Initiating Pick()");
            }

            _member?.PickCall();
        }

        /// <summary>
        /// The digit string and the feedback flag are forwarded unchanged to the member.
        /// </summary>
        public void SendDtmf(string digit, bool enableUserFeedback)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose($"Initiating SendDtmf({digit}, enableUserFeedback: {enableUserFeedback})");
            }

            _member?.SendDtmf(digit, enableUserFeedback);
        }

        /// <summary>
        /// Transfers to another party member object. BlindTransferTo below takes a destination
        /// string instead.
        /// </summary>
        public void TransferTo(ICallPartyMember partyMemberDestination)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Initiating Transfer()");
            }

            _member?.TransferTo(partyMemberDestination);
        }

        public void BlindTransferTo(string destination)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Initiating BlindTransfer()");
            }

            _member?.BlindTransferTo(destination);
        }

        public Task StartRecordingAsync()
        {
            ModuleMainWindowModule.Client.NotificationService.NotifyNotImplemented(null, nameof(StartRecordingAsync));
            throw new NotImplementedException();
        }

        public Task StopRecordingAsync()
        {
            ModuleMainWindowModule.Client.NotificationService.NotifyNotImplemented(null, nameof(StopRecordingAsync));
            throw new NotImplementedException();
        }

        public Task SuspendRecordingAsync()
        {
            ModuleMainWindowModule.Client.NotificationService.NotifyNotImplemented(null, nameof(SuspendRecordingAsync));
            throw new NotImplementedException();
        }

        public Task ResumeRecordingAsync()
        {
            ModuleMainWindowModule.Client.NotificationService.NotifyNotImplemented(null, nameof(ResumeRecordingAsync));
            throw new NotImplementedException();
        }

        /// <summary>
        /// ParkCall and UnparkCall are the public counterparts of the Connected and Held branches
        /// in OnExecutePartyMemberAction.
        /// </summary>
        public void ParkCall()
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Executing Park()");
            }

            _member?.ParkCall();
        }

        public void UnparkCall()
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Executing Unpark()");
            }

            _member?.UnparkCall();
        }

        /// <summary>
        /// ContextMenuItems is rebuilt on the UI thread. The method name is passed along with the
        /// action to RunOnUiThread.
        /// </summary>
        private void GenerateContextMenu()
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("GenerateContextMenu()");
            }

            LanbeNoObject.RunOnUiThread(DoGenerateContextMenu, nameof(GenerateContextMenu));
        }

        /// <summary>
        /// Clears the menu and adds at most one item for the cached state: Answer while Ringing,
        /// Resume while Held, Park while Connected. Any other state leaves the menu empty, which
        /// sets HasContextMenu to false.
        /// </summary>
        private void DoGenerateContextMenu()
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("DoGenerateContextMenu()");
            }

            ContextMenuItems.Clear();

            var imageInstance = ContextMenuIconWrapper.Instance;
            switch (_callState)
            {
                case SPCallState.Ringing:
                    {
                        var yellow = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Answer];
                        var displayName = Resources.CallPartyAnswerCall;
                        var delegateCommand = new DelegateCommand<object>(OnAnswer);
                        ContextMenuItemViewModel<object> contextMenuItemViewModel = new ContextMenuItemViewModel<object>(yellow, displayName, delegateCommand, this, "", false);

                        ContextMenuItems.Add(contextMenuItemViewModel);
                    }
                    break;
                case SPCallState.Held:
                    {
                        var yellow = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Play];
                        var displayName = Resources.CallPartyResumeCall;
                        var delegateCommand = new DelegateCommand<object>(OnUnpark);
                        ContextMenuItemViewModel<object> contextMenuItemViewModel = new ContextMenuItemViewModel<object>(yellow, displayName, delegateCommand, this, "", false);

                        ContextMenuItems.Add(contextMenuItemViewModel);
                    }
                    break;
                case SPCallState.Connected:
                    {
                        var yellow = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Pause];
                        var displayName = Resources.CallPartyParkCall;
                        var delegateCommand = new DelegateCommand<object>(OnPark);
                        ContextMenuItemViewModel<object> contextMenuItemViewModel = new ContextMenuItemViewModel<object>(yellow, displayName, delegateCommand, this, "", false);

                        ContextMenuItems.Add(contextMenuItemViewModel);
                    }
                    break;
            }

            HasContextMenu = ContextMenuItems.Any();
        }

        /// <summary>
        /// Depends only on whether a member is attached. CanExecuteChanged is raised for it only
        /// once, in the constructor.
        /// </summary>
        private bool CanExecutePartyMemberAction()
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("CanExecutePartyMemberAction(" + (_member == null ? "null" : "not-null") + ")");
            }

            return _member != null;
        }

        /// <summary>
        /// Reads state from the member rather than the cached _callState, so it acts on the
        /// member's current state even when a posted UI update has not run yet.
        /// </summary>
        private void OnExecutePartyMemberAction()
        {
            var member = _member;
            if (member == null)
            {
                return;
            }

            var callState = member.CallState;
            var isInboundCall = member.IsInboundCall;
            var isOutboundCall = member.IsOutboundCall;
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose($"OnExecutePartyMemberAction() : CallState is [{callState}], is-inbound [{isInboundCall}], is-outbound [{isOutboundCall}]");
            }

            // One button toggles by state. A ringing inbound call is answered and a ringing
            // outbound call is hung up, while a ringing call that is neither does nothing. Held
            // unparks, Connected parks, and any other state does nothing.
            switch (callState)
            {
                case SPCallState.Ringing:
                    if (isInboundCall)
                    {
                        if (Log.IsVerboseEnabled)
                        {
                            Log.Verbose($"OnExecutePartyMemberAction() : Answering call during [{callState}]");
                        }

                        member.Answer(null);
                    }
                    else if (isOutboundCall)
                    {
                        if (Log.IsVerboseEnabled)
                        {
                            Log.Verbose($"OnExecutePartyMemberAction() : Hanging upp call during [{callState}]");
                        }

                        member.Hangup();
                    }

                    break;
                case SPCallState.Held:
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose($"OnExecutePartyMemberAction() : Unparking call during [{callState}]");
                    }

                    member.UnparkCall();
                    break;
                case SPCallState.Connected:
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose($"OnExecutePartyMemberAction() : Parking call during [{callState}]");
                    }

                    member.ParkCall();
                    break;
            }
        }

        /// <summary>
        /// Context menu handlers ignore their command parameter and act on this instance's member.
        /// </summary>
        private void OnPark(object target)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("OnParkPartyMember()");
            }

            _member?.ParkCall();
        }

        private void OnUnpark(object target)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("OnUnparkPartyMember()");
            }

            _member?.UnparkCall();
        }

        private void OnAnswer(object target)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("OnAnswerPartyMember()");
            }

            _member?.Answer(null);
        }

        private void OnHangup(object target)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("OnHangupPartyMember()");
            }

            _member?.Hangup();
        }

        /// <summary>
        /// These one-line Set* methods exist so they can be passed as typed delegates to
        /// RunOnUiThread.
        /// </summary>
        private void SetCapabilities(CallCapabilities caps)
        {
            Capabilities = caps;
        }

        /// <summary>
        /// The state is assigned first so that the window-wide refresh and UpdateCurrentCall see
        /// the new value. The menu is rebuilt last to match that state.
        /// </summary>
        private void SetCallState(SPCallState callState)
        {
            CallState = callState;
            GetWindowViewModelOrNull()?.CallsViewModel.RefreshPartyMembersIsEitherResumableOrSwappable();
            var windowViewModel = GetWindowViewModelOrNull();
            windowViewModel?.UpdateCurrentCall();
            GenerateContextMenu();
        }

        private void SetDirection(SPCallDirection direction)
        {
            Direction = direction;
        }

        private void SetForwarderName(string name)
        {
            ForwarderName = name;
        }

        private void SetForwarderAddress(string address)
        {
            ForwarderAddress = address;
        }

        private void SetMemberType(CallMemberType memberType)
        {
            MemberType = memberType;
        }

        private void SetRecordingState(SPCallRecordingState recordingState)
        {
            RecordingState = recordingState;
        }

        /// <summary>
        /// A valid identity sets Verified and a new identity view model. Otherwise the state
        /// becomes Unverified and the identity is cleared. The VerifiedIdentity setter raises
        /// IsVerified again after both values are in place.
        /// </summary>
        private void SetEIDIdentity(EIDIdentity identity)
        {
            if (identity.IsValid)
            {
                VerificationState = VerificationState.Verified;
                VerifiedIdentity = new VerifiedIdentityViewModel(identity);
            }
            else
            {
                VerificationState = VerificationState.Unverified;
                VerifiedIdentity = null;
            }
        }

        /// <summary>
        /// The transfer happens only when the action's Parameter is an ICallPartyMember. Any other
        /// parameter is ignored.
        /// </summary>
        private void OnTransferPartyMember(IContentItemAction target)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("OnTransferPartyMember()");
            }

            if (target.Parameter is ICallPartyMember destination)
            {
                _member?.TransferTo(destination);
            }
        }

        /// <summary>
        /// The property notifications are raised on the caller's thread, while the command's
        /// CanExecuteChanged is posted to the UI thread.
        /// </summary>
        public void RefreshActionButtons()
        {
            OnPropertyChanged(nameof(TransferEnabled));
            OnPropertyChanged(nameof(IsAbleToSwapActivePart));
            LanbeNoObject.RunOnUiThread(InterconnectCommand.RaiseCanExecuteChanged, nameof(RefreshActionButtons));
        }

        /// <summary>
        /// A null, empty or whitespace argument throws before any state changes. A null result from
        /// the member means success. A string result is the failure reason and is stored as the
        /// message.
        /// </summary>
        public async Task<bool> VerifyIdentityAsync(string ssn)
        {
            if (string.IsNullOrWhiteSpace(ssn))
            {
                throw new ArgumentNullException(nameof(ssn));
            }

            // Verifying is set before the request, so the UI can show progress while the await is
            // pending.
            VerificationState = VerificationState.Verifying;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the state setters below
                // raise notifications there. After Dispose, _member is null, and the resulting
                // exception is handled by the catch block as a failure.
                var failedReason = await _member.VerifyIdentityAsync(ssn).ConfigureAwait(true);
                if (failedReason == null)
                {
                    _verificationFailedMessage = "";
                    VerificationState = VerificationState.Verified;
                    return true;
                }
                else
                {
                    _verificationFailedMessage = failedReason;
                    VerificationState = VerificationState.Failed;
                }
            }
            catch (Exception e)
            {
                // Any exception from the request becomes the Failed state with a fixed message,
                // and the method returns false instead of throwing.
                Log.Error("Failed to request verfication for viewModel", e);
                _verificationFailedMessage = "Failed to verify identity of remote part";
                VerificationState = VerificationState.Failed;
            }

            return false;
        }

        /// <summary>
        /// Transfers this member to the other view model's member by reading that instance's
        /// private field. The call is ignored when this instance is disposed, when the target is
        /// null, or when the target is disposed.
        /// </summary>
        public void TransferPartyMember(CallMemberViewModel partyMemberViewViewModel)
        {
            var member = _member;
            if (member == null)
            {
                return;
            }

            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("TransferPartyMember()");
            }

            if (partyMemberViewViewModel != null)
            {
                var model = partyMemberViewViewModel;
                var callPartyMember = model._member;
                if (callPartyMember != null)
                {
                    member.TransferTo(callPartyMember);
                }
            }
        }

        /// <summary>
        /// Raised from outside on demand. Duration itself is recomputed on each read.
        /// </summary>
        public void RefreshDuration()
        {
            OnPropertyChanged(nameof(Duration));
        }

        /// <summary>
        /// Used in log output and identifies the party by object id and address.
        /// </summary>
        public override string ToString()
        {
            return $"objectId:'{ObjectId}', address: '{this.Address}'";
        }

        /// <summary>
        /// Only a disposing call marks the instance disposed, so a later call with true still runs
        /// the cleanup. The member is detached and cleared, and the base class always gets its
        /// Dispose call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose("Disposing");
                }

                var member = _member;
                _member = null;
                if (member != null)
                {
                    member.PropertyChanged -= OnCallPartyMember_PropertyChanged;
                }

                _parentCall = null;
            }

            _disposed = disposing;

            base.Dispose(disposing);
        }
    }
}
