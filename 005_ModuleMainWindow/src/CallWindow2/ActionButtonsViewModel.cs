/*
 * Drives the call window's row of action buttons and keeps their enabled, selected, title and
 * glyph state in step with the current call member and the client's media, hotkey and auto-answer
 * services. Each button wraps a DelegateCommand whose handler acts on the active member, the
 * window view model or a client service. Setting ActiveCallPartyMember is the main entry point. It
 * moves the PropertyChanged subscription to the new member, maps that member's capability flags
 * onto buttons through an action-type dictionary, syncs the record button, and re-queries every
 * command's CanExecute. Event handlers subscribed in the constructor update mute, speaker and
 * countdown visuals, and Dispose detaches those same handlers and empties the map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.LanbeNo.Softphone;
using Prism.Commands;
using Prism.Mvvm;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using Resources = LanbeNo.Ui.Infrastructure.Properties.Resources;

namespace ModuleMainWindow.CallWindow2
{
    public class ActionButtonsViewModel : CallWindowContentBaseViewModel
    {
        private readonly LogWriter                                            _log;        // Log for this Module
        /// <summary>
        /// Null when the call service returns no whisper configuration; IsWhisperConfigured tests
        /// this, and while it is null the whisper-answer button stays disabled whatever
        /// capabilities a member reports.
        /// </summary>
        private readonly WhisperOptions                                       _whisperOptions;
        /// <summary>
        /// Holds the eleven distinct buttons, so ActionButtonsRaiseCanExecuteChanged can re-query
        /// every command; AnswerButton1/2 are not added because they point at two of these same
        /// objects.
        /// </summary>
        private readonly List<ActionButtonViewModel>                          _actionButtons;
        /// <summary>
        /// Lookup used by EnableCallActionType and ActivateAction; an action type with no entry
        /// resolves to null and the call that asked for it does nothing.
        /// </summary>
        private readonly Dictionary<UiActionType, ActionButtonViewModel>      _actionTypeToButtonMapper;
        private          bool                                                 _disposed;
        private          CallMemberViewModel                                  _activeMember;

        /// <summary>
        /// Shared across instances and incremented with Interlocked so that each view model gets a
        /// distinct number even when several are built on different threads.
        /// </summary>
        private static int _viewModelCount;

        public ActionButtonsViewModel()
        {
            // The number only tags the log writer name, so the third instance created logs as
            // CallActionsVM#3.
            int instance = Interlocked.Increment(ref _viewModelCount);

            _log = Platform.Current.GetLogWriter("UI")[$"CallActionsVM#{instance}"];
            if (_log.IsVerboseEnabled) _log.Verbose($"Initializing actionbuttons..");

            // The module's Client must already be set before this view model is built, otherwise
            // construction stops here with InvalidOperationException.
            var client            = ModuleMainWindowModule.Client ?? throw new InvalidOperationException("ClientService cannot be null");
            var mediaDeviceManger = client.MediaDeviceManager;

            _whisperOptions = client.CurrentUser.CallService.GetWhisperConfiguration();

            // Every button starts disabled; ApplyCallCapabilities turns buttons on once an active
            // member is assigned. Answer, whisper answer, verify and send-to-mobile also carry
            // HideWhenDisabled.
            AnswerButtonViewModel = new ActionButtonViewModel("x",
                                                              Resources.AnswerButtonTitle,
                                                              null,
                                                              new DelegateCommand<object>(OnAnswer, CanAnswer)) { HideWhenDisabled = true, IsEnabled = false };

            AnswerWithWhisperButtonViewModel = new ActionButtonViewModel("y",
                                                                         Resources.AnswerWithWhisperButtonTitle,
                                                                         null,
                                                                         new DelegateCommand<object>(OnAnswerWithWhisper, CanAnswerWithWhisper)) { HideWhenDisabled = true, IsEnabled = false };

            HangupButtonViewModel = new ActionButtonViewModel("v",
                                                              Resources.HangupButtonTitle,
                                                              null,
                                                              new DelegateCommand<object>(OnHangup, CanHangup)) { IsEnabled = false };

            DialpadButtonViewModel = new ActionButtonViewModel("g",
                                                               Resources.DialpadButtonTitle,
                                                               null,
                                                               new DelegateCommand<object>(OnShowDialpad, CanShowDialpad), true) { IsEnabled = false };

            // The transfer command opens the transfer panel but reuses CanShowDialpad as its
            // predicate, so it can execute whenever an active member exists.
            TransferButtonViewModel = new ActionButtonViewModel(GlyphMapping.MoveCall,
                                                                Resources.Transfer,
                                                                null,
                                                                new DelegateCommand<object>(OnShowTransfer, CanShowDialpad), true) { IsEnabled = false };

            ParkButtonViewModel = new ActionButtonViewModel("S",
                                                            Resources.ParkButtonTitle,
                                                            null,
                                                            new DelegateCommand<object>(OnParkCall, CanParkCall)) { IsEnabled = false };

            MuteButtonViewModel = new ActionButtonViewModel("k",
                                                            Resources.MuteButtonTitle,
                                                            null,
                                                            new DelegateCommand<object>(OnMuteCall, CanMuteCall), true) { IsEnabled = false };

            // Visibility is read once here from the recording service's IsStarted flag, which is
            // treated as false when there is no current user; nothing in this class updates it
            // later.
            RecordButtonViewModel = new ActionButtonViewModel("2",
                                                              Resources.RecordButtonTitle,
                                                              null,
                                                              new DelegateCommand<object>(OnRecordCall, CanRecordCall), true)
            {
                IsVisible = client.CurrentUser?.CallRecordingService.IsStarted ?? false,
                IsEnabled = false
            };

            SpeakerphoneButtonViewModel = new ActionButtonViewModel("5",
                                                                    Resources.SpeakerButtonTitle,
                                                                    null,
                                                                    new DelegateCommand<object>(OnToggleSpeakerphone, CanToggleSpeakerphone), true) { IsEnabled = false };

            VerifyCallButtonViewModel = new ActionButtonViewModel("9",
                                                                  Resources.VerifyButtonTitle,
                                                                  null,
                                                                  new DelegateCommand<object>(OnShowVerifyCall, CanShowVerifyCall), true) { HideWhenDisabled = true, IsEnabled = false };

            ForwardCallToMobileViewModel = new ActionButtonViewModel("m",
                                                                     Resources.SendCallToMobile,
                                                                     null,
                                                                     new DelegateCommand<object>(OnForwardCallToMobile, CanForwardCallToMobile), true) { HideWhenDisabled = true, IsEnabled = false };

            // Only the layout order changes: both slot properties reference the same two button
            // objects, so an enable or countdown change on one shows up in whichever slot holds
            // it.
            if (client.Configuration.UseWhisperAsDefault)
            {
                AnswerButton1ViewModel = AnswerWithWhisperButtonViewModel;
                AnswerButton2ViewModel = AnswerButtonViewModel;
            }
            else
            {
                AnswerButton1ViewModel = AnswerButtonViewModel;
                AnswerButton2ViewModel = AnswerWithWhisperButtonViewModel;
            }

            _actionButtons = new List<ActionButtonViewModel>
            {
                AnswerButtonViewModel,
                AnswerWithWhisperButtonViewModel,
                HangupButtonViewModel,
                DialpadButtonViewModel,
                TransferButtonViewModel,
                ParkButtonViewModel,
                MuteButtonViewModel,
                RecordButtonViewModel,
                SpeakerphoneButtonViewModel,
                VerifyCallButtonViewModel,
                ForwardCallToMobileViewModel
            };

            // There are no entries for Hold, Conference or Skip, so the ApplyCallCapabilities
            // lines for those types find no button and change nothing.
            _actionTypeToButtonMapper = new Dictionary<UiActionType, ActionButtonViewModel>
            {
                { UiActionType.Answer, AnswerButtonViewModel },
                { UiActionType.AnswerWithWhisper, AnswerWithWhisperButtonViewModel },
                { UiActionType.Hangup, HangupButtonViewModel },
                { UiActionType.Dialpad, DialpadButtonViewModel },
                { UiActionType.Forward, TransferButtonViewModel },
                { UiActionType.Park, ParkButtonViewModel },
                { UiActionType.Microphone, MuteButtonViewModel },
                { UiActionType.Record, RecordButtonViewModel },
                { UiActionType.SpeakerPhone, SpeakerphoneButtonViewModel },
                { UiActionType.Verifycall, VerifyCallButtonViewModel },
                { UiActionType.ForwardCallToMobile, ForwardCallToMobileViewModel }
            };

            // add event receivers
            mediaDeviceManger.MicrophoneStateChanged  += OnMediaDeviceManager_MicrophoneStateChanged;
            // These subscriptions are mirrored one-for-one in Dispose; until then the client
            // services hold references to this view model through the handlers.
            mediaDeviceManger.SpeakerPhoneStateChanged += OnMediaDeviceManager_SpeakerPhoneStateChanged;

            if (client.HotkeyService is { } hotkeyService)
            {
                hotkeyService.HotkeyDetected += HotkeyService_HotkeyDetected;
            }
            if (client.CurrentUser.CallService is { } callService)
            {
                callService.AutoAnswerProgress += CallService_AutoAnswerProgress;
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"Initialized actionbuttons..");
        }


        private void OnAnswer(object obj)              => AnswerCallWithSpeaker(false, null);
        private bool CanAnswer(object arg)             => HaveActiveMember;

        private void OnAnswerWithWhisper(object obj)   => AnswerCallWithSpeaker(false, _whisperOptions);
        private bool CanAnswerWithWhisper(object arg) => HaveActiveMember;

        /// <summary>
        /// Both callers pass false, so answering through a button turns an active speakerphone off
        /// first; the setter is only written when the value actually differs.
        /// </summary>
        private void AnswerCallWithSpeaker(Boolean enableSpeaker, WhisperOptions whisper)
        {
            var mediaManager = ModuleMainWindowModule.Client.MediaDeviceManager;

            if (mediaManager.SpeakerphoneActive != enableSpeaker)
            {
                mediaManager.SpeakerphoneActive = enableSpeaker;
            }

            // With no active member the speaker state may still change, but nothing is answered.
            _activeMember?.Answer(whisper);
        }

        private void OnHangup(object obj)
        {
            // Hangs up the active member when there is one; without it, the first call listed on
            // the window is hung up instead.
            if (_activeMember != null)
            {
                _activeMember.Hangup();
            }
            else if (GetWindowViewModelOrNull() is { } windowVM && windowVM.Calls.FirstOrDefault() is { } call)
            {
                // fallback to first call on window
                call.Hangup();
            }
        }
        /// <summary>
        /// Mirrors OnHangup's fallback, so Hangup can execute with no active member as long as the
        /// window still lists at least one call.
        /// </summary>
        private bool CanHangup(object arg) => HaveActiveMember || GetWindowViewModelOrNull() is { } windowVM && windowVM.Calls.ToArray().Any();

        private bool CanRetrieveCall(object arg) => HaveActiveMember;
        private void OnRetrieveCall(object obj)
        {
        }

        private bool CanShowVerifyCall(object arg) => HaveActiveMember;
        private void OnShowVerifyCall(object obj) => GetWindowViewModelOrNull()?.ToggleVerifyVisibility();

        /// <summary>
        /// Depends only on the current user having a mobile, not on an active member; the button's
        /// IsEnabled is set separately from the ForwardToMobile capability flag.
        /// </summary>
        private bool CanForwardCallToMobile(object arg) => ModuleMainWindowModule.Client.CurrentUser?.HaveMobile ?? false;
        /// <summary>
        /// This is async void, so an exception thrown by SendCallToMobileAsync is caught and logged here.
        /// </summary>
        private async void OnForwardCallToMobile(object obj)
        {
            // When the current user has no call service the command returns quietly without
            // logging.
            try
            {
                if (ModuleMainWindowModule.Client.CurrentUser.CallService is {} callService)
                {
                    await callService.SendCallToMobileAsync();
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed to send call to mobile", e);
            }
        }

        private void OnShowDialpad(object obj) => GetWindowViewModelOrNull()?.ToggleDialPadVisibility();

        private bool CanShowDialpad(object arg) => HaveActiveMember;

        private void OnShowTransfer(object obj) => GetWindowViewModelOrNull()?.ToggleTransferVisibility();

        private void OnMuteCall(object obj)
        {
            var mediaMgr = ModuleMainWindowModule.Client.MediaDeviceManager;
            // Flips the microphone from its current muted flag; the button's look is not changed
            // here but later, when MicrophoneStateChanged fires back.
            mediaMgr.MuteMicrophone(!mediaMgr.MicrophoneMuted);
        }

        private bool CanMuteCall(object arg) => HaveActiveMember;

        private void OnParkCall(object obj)
        {
            _activeMember?.ParkCall();
        }

        private bool CanParkCall(object arg) => HaveActiveMember;

        /// <summary>
        /// The returned task is discarded, and ToggleRecordingState catches and reports its own
        /// exceptions, so nothing escapes to the command.
        /// </summary>
        private void OnRecordCall(object obj) => ToggleRecordingState().Forget();

        /// <summary>
        /// Requires both a running recording service and an active member; a missing current user
        /// counts as not started.
        /// </summary>
        private bool CanRecordCall(object arg) => (ModuleMainWindowModule.Client.CurrentUser?.CallRecordingService.IsStarted ?? false) && HaveActiveMember;

        private void OnToggleSpeakerphone(object obj)
        {
            ModuleMainWindowModule.Client.MediaDeviceManager?.ToggleSpeakerphone();

            var activeCall = ModuleMainWindowModule.Client.CurrentUser.CallService.ActiveCall;

            // Pressing speaker on an inbound call whose local member is not yet Connected also
            // answers it without whisper, with the speaker in its just-toggled state; outbound or
            // connected calls only toggle.
            if (activeCall is { IsInbound: true } && activeCall.LocalMember?.CallState != SPCallState.Connected)
            {
                _activeMember?.Answer(null);
            }
        }

        private bool CanToggleSpeakerphone(object arg) => ModuleMainWindowModule.Client.MediaDeviceManager.IsSpeakerPhoneConfigured && HaveActiveMember;

        /// <summary>
        /// Acts on the first matching remote member only, in priority order: suspend an Active
        /// recording, else resume a Suspended one, else start one that is StartFailed or None. For
        /// two members, one Active and one Suspended, only the Active one is suspended.
        /// </summary>
        private async Task ToggleRecordingState()
        {
            try
            {
                var members = GetRecordingMembers(SPCallRecordingState.Active);

                if (members.Any())
                {
                    // Each branch returns right after its await, so work after the
                    // ConfigureAwait(false) continuation never reaches the UI code below.
                    await members.FirstOrDefault().SuspendRecordingAsync().ConfigureAwait(false);
                    return ;
                }

                members = GetRecordingMembers(SPCallRecordingState.Suspended);
                if (members.Any())
                {
                    await members.FirstOrDefault().ResumeRecordingAsync().ConfigureAwait(false);
                    return;
                }

                // StartFailed members are tried before None ones, so a member whose start already
                // failed is retried first.
                members = GetRecordingMembers(SPCallRecordingState.StartFailed);
                if (!members.Any())
                {
                    members = GetRecordingMembers(SPCallRecordingState.None);
                }

                if (members.Any())
                {
                    await members.FirstOrDefault().StartRecordingAsync().ConfigureAwait(false);
                    return ;
                }

                // Reached when there is no active call or no remote member is in any of the four
                // handled states, for example when all are Stopped.
                ModuleMainWindowModule.Client.NotificationService.Warn(Resources.WarnFailedToToggleRecordingState);
            }
            catch (Exception e)
            {
                ModuleMainWindowModule.Client.NotificationService.Warn(Resources.WarnFailedToToggleRecordingState);
                _log.Error("Failed to toggle recording state", e);
            }
        }

        public CallMemberViewModel ActiveCallPartyMember
        {
            get
            {
                var ret = _activeMember;

                if (_log.IsVerboseEnabled) _log.Verbose($"ActiveCallPartyMember->Get [{(ret == null ? "null" : ret.ObjectId)}]");

                return ret;
            }
            set
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"ActiveCallPartyMember->Set [{(value == null ? "null" : value.ObjectId)}]");

                // Assigning the same reference is a no-op: no resubscription, no capability change
                // and no notifications.
                if (ReferenceEquals(_activeMember, value) == false)
                {
                    // deregister for member capabilities
                    if (_activeMember is { } member)
                    {
                        member.PropertyChanged -= OnActivePartyMember_PropertyChanged;

                        // Only when clearing to null: every button except Hangup is disabled, and
                        // the recording view is reset to None.
                        if (value == null)
                        {
                            // remove capabilities if there is no active party member.
                            ApplyCallCapabilities(null, CallCapabilities.Hangup);
                            UpdateRecordingState(SPCallRecordingState.None);
                        }
                    }

                    _activeMember = value;

                    // check capabilities of new member
                    if (value is { } newMember)
                    {
                        // Capabilities go first because UpdateRecordingState only touches the
                        // record button while it is enabled, so the new member's Record flag must
                        // already be applied.
                        ApplyCallCapabilities(value, value.Capabilities);
                        UpdateRecordingState(value.RecordingState);
                    }

                    // register for notification of capability changes
                    if (value != null)
                    {
                        // Removing before adding keeps exactly one subscription even if this
                        // member was already attached to the handler.
                        value.PropertyChanged -= OnActivePartyMember_PropertyChanged;
                        value.PropertyChanged += OnActivePartyMember_PropertyChanged;
                    }
                    // Every button is re-queried because each CanExecute reads HaveActiveMember,
                    // which just changed.
                    ActionButtonsRaiseCanExecuteChanged();
                    OnPropertyChanged(nameof(ActiveCallPartyMember));
                }
            }
        }

        /// <summary>
        /// Primary and secondary answer slots; which of the two answer buttons fills each is fixed
        /// in the constructor by UseWhisperAsDefault.
        /// </summary>
        public ActionButtonViewModel AnswerButton1ViewModel           { get; }
        public ActionButtonViewModel AnswerButton2ViewModel           { get; }
        public ActionButtonViewModel AnswerButtonViewModel            { get; }
        public ActionButtonViewModel AnswerWithWhisperButtonViewModel { get; }
        public ActionButtonViewModel HangupButtonViewModel            { get; }
        public ActionButtonViewModel DialpadButtonViewModel           { get; }
        public ActionButtonViewModel TransferButtonViewModel          { get; }
        public ActionButtonViewModel ParkButtonViewModel              { get; }
        public ActionButtonViewModel MuteButtonViewModel              { get; }
        public ActionButtonViewModel RecordButtonViewModel            { get; }
        public ActionButtonViewModel SpeakerphoneButtonViewModel      { get; }
        public ActionButtonViewModel VerifyCallButtonViewModel        { get; }
        public ActionButtonViewModel ForwardCallToMobileViewModel     { get; }

        private void OnMediaDeviceManager_SpeakerPhoneStateChanged(Object sender, SpeakerPhoneStateChangedEventArgs e)
        {
            // Hands the handler, both flags and the caller's name to RunOnUiThread rather than
            // touching the button on the raising thread.
            LanbeNoObject.RunOnUiThread<Boolean, Boolean>(SetSpeakerPhone, e.IsConfigured, e.IsActive, nameof(OnMediaDeviceManager_SpeakerPhoneStateChanged));
        }

        /// <summary>
        /// isConfigured is only logged; the button follows isActive alone.
        /// </summary>
        private void SetSpeakerPhone(Boolean isConfigured, Boolean isActive)
        {
            if (_log.IsVerboseEnabled) _log.Verbose($"SpeakerPhoneStateChanged() : {(isConfigured ? "Configured" : "Unconfigured")} {(isActive ? "Active" : "Inactive")}");

            if (SpeakerphoneButtonViewModel != null)
            {
                if (isActive)
                {
                    ShowSpeakerOn();
                }
                else
                {
                    ShowSpeakerOff();
                }
            }
        }

        /// <summary>
        /// Unlike the speakerphone handler, this updates the mute button directly on whichever
        /// thread raised the event.
        /// </summary>
        private void OnMediaDeviceManager_MicrophoneStateChanged(Object sender, MicrophoneStateChangedEventArgs e)
        {
            if (_log.IsVerboseEnabled) _log.Verbose("MicrophoneStateChanged()");

            if (MuteButtonViewModel != null)
            {
                if (e.IsMuted)
                {
                    ShowMuted();
                }
                else
                {
                    ShowUnmuted();
                }
            }
        }

        /// <summary>
        /// The setter keeps only the active member subscribed, so sender is normally that member;
        /// senders of any other type and null arguments are ignored.
        /// </summary>
        private void OnActivePartyMember_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            var member = sender as CallMemberViewModel;
            if (member == null)
            {
                return;
            }

            var propName = e.PropertyName;

            switch (propName)
            {
                // A capability change re-applies every flag, so any button's enabled state can
                // change here.
                case nameof(CallMemberViewModel.Capabilities) :
                {
                    ApplyCallCapabilities(member, member.Capabilities);
                    return;
                }
                case nameof(CallMemberViewModel.RecordingState):
                {
                    UpdateRecordingState(member.RecordingState);
                    return; // important, we can't do a switch based on state, because there are too many unknown states in enums.
                }
                // The when guard lets CallState changes to any state other than Connected fall out
                // of the switch without effect.
                case nameof(CallMemberViewModel.CallState) when member.CallState == SPCallState.Connected:
                {
                    // while member is calling, this property will change to disable recording, but this is irrelevant and we can ignore this state change
                    UpdateRecordingState(member.RecordingState);
                    return;
                }
            }
        }

        /// <summary>
        /// The button is chosen from the configuration each time an event arrives, so it is the
        /// same one that AnswerButton1ViewModel holds.
        /// </summary>
        private void CallService_AutoAnswerProgress(object sender, AutoAnswerProgressEventArgs e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            // ReSharper disable once UnusedVariable
            var callService = (ICallService)sender;
            var button = ModuleMainWindowModule.Client.Configuration.UseWhisperAsDefault
                ? AnswerWithWhisperButtonViewModel
                : AnswerButtonViewModel;
            if (button == null)
            {
                _log.Warn($"Auto answer progress: {e}, no button received..");
                return;
            }

            LanbeNoObject.RunOnUiThread<ActionButtonViewModel, AutoAnswerProgressEventArgs>(CallService_AutoAnswerProgressHandler, button, e, nameof(CallService_AutoAnswerProgress));
        }

        /// <summary>
        /// For a CountDownProgressed event with Interval 10 and TimeRemaining 4, the button shows a
        /// count of 4 out of 10; EndReached forces the remaining count to 0; Aborted hides the
        /// count; any other state leaves the button as it is.
        /// </summary>
        private void CallService_AutoAnswerProgressHandler(ActionButtonViewModel button, AutoAnswerProgressEventArgs e)
        {
            if (button == null)
            {
                return;
            }

            switch (e.State)
            {
                case AutoAnswerState.CountDownProgressed:
                {
                    button.CountTotal     = e.Interval;
                    button.CountRemaining = e.TimeRemaining;
                    button.IsCountVisible = true;
                    break;
                }
                case AutoAnswerState.EndReached:
                {
                    button.CountTotal     = e.Interval;
                    button.CountRemaining = 0;
                    button.IsCountVisible = true;
                    break;
                }
                case AutoAnswerState.Aborted:
                {
                    button.IsCountVisible = false;
                    break;
                }
            }
        }

        /// <summary>
        /// Only the whisper-answer hotkey is handled here; any other hotkey action is ignored.
        /// </summary>
        private void HotkeyService_HotkeyDetected(object sender, HotkeyDetectedEventArgs e)
        {
            if (e.Action == HotkeyAction.AnswerCallWithWhisper)
            {
                ActivateAction(UiActionType.AnswerWithWhisper);
            }
        }

        /// <summary>
        /// The command runs on a thread-pool task, not the caller's thread. CanExecute is checked
        /// with the button as the parameter, so a disabled command does nothing, and any exception
        /// is logged rather than rethrown.
        /// </summary>
        private void ActivateAction(UiActionType action)
        {
            Task.Run(async () =>
            {
                try
                {
                    var button = GetButtonForAction(action);

                    if (button == null)
                    {
                        return;
                    }

                    var command = button.ActionButtonCommand;

                    if (command != null)
                    {
                        if (command.CanExecute(button))
                        {
                            await command.Execute(button).ConfigureAwait(true);
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Error($"Failed to activate action '{action}'", e);
                }
            });
        }

        /// <summary>
        /// Returns an empty list when there is no active call. Otherwise it keeps the unique remote
        /// members across all calls whose RecordingState equals state exactly.
        /// </summary>
        private List<ICallPartyMember> GetRecordingMembers(SPCallRecordingState state)
        {
            var members = new List<ICallPartyMember>();
            var activeCall = ModuleMainWindowModule.Client.CurrentUser.CallService.ActiveCall;
            if (activeCall != null)
            {
                activeCall.GetAllUniqueRemoteMembersForAllCalls().ToList().ForEach(member =>
                {
                    if (member.RecordingState == state)
                    {
                        members.Add(member);
                    }
                });
            }
            return members;
        }

        /// <summary>
        /// Returns null for unmapped types, and for every type once Dispose has cleared the map,
        /// which makes EnableCallActionType and ActivateAction no-ops after disposal.
        /// </summary>
        private ActionButtonViewModel GetButtonForAction(UiActionType actionType)
        {
            if (!_actionTypeToButtonMapper.TryGetValue(actionType, out ActionButtonViewModel actionButtonViewModel))
                return null;

            return actionButtonViewModel;
        }

        private void ActionButtonsRaiseCanExecuteChanged()
        {
            foreach (var button in _actionButtons)
            {
                // Relies on every listed button having a command, which holds because each one is
                // built with a DelegateCommand in the constructor.
                button.ActionButtonCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Each flag is tested with a bitmask AND. With capabilities Answer|Hangup, Answer and
        /// Hangup are enabled, whisper answer is enabled only when whisper options exist, and every
        /// other mapped button is disabled. With member null it is only logged.
        /// </summary>
        private void ApplyCallCapabilities(CallMemberViewModel member, CallCapabilities capabilities)
        {
            if (_log.IsVerboseEnabled) _log.Verbose($"ApplyCallCapabilities() for member: [{member?.ObjectId}] => {capabilities}");

            EnableCallActionType(UiActionType.Answer,                 (capabilities & CallCapabilities.Answer) == CallCapabilities.Answer);
            EnableCallActionType(UiActionType.AnswerWithWhisper,           IsWhisperConfigured && (capabilities & CallCapabilities.Answer) == CallCapabilities.Answer);
            EnableCallActionType(UiActionType.Dialpad,            (capabilities & CallCapabilities.Dtmf) == CallCapabilities.Dtmf);
            EnableCallActionType(UiActionType.Forward,                (capabilities & CallCapabilities.Forward) == CallCapabilities.Forward);
            EnableCallActionType(UiActionType.Hold,                   (capabilities & CallCapabilities.Hold) == CallCapabilities.Hold);
            EnableCallActionType(UiActionType.Hangup,                 (capabilities & CallCapabilities.Hangup) == CallCapabilities.Hangup);
            EnableCallActionType(UiActionType.Microphone,                   (capabilities & CallCapabilities.Mute) == CallCapabilities.Mute);
            EnableCallActionType(UiActionType.Park,                   (capabilities & CallCapabilities.CanPark) == CallCapabilities.CanPark);
            EnableCallActionType(UiActionType.Record,                 (capabilities & CallCapabilities.Record) == CallCapabilities.Record);
            // Conference follows the Hold flag rather than a flag of its own.
            EnableCallActionType(UiActionType.Conference,             (capabilities & CallCapabilities.Hold) == CallCapabilities.Hold);
            EnableCallActionType(UiActionType.Skip,                   (capabilities & CallCapabilities.CanSkip) == CallCapabilities.CanSkip);
            EnableCallActionType(UiActionType.SpeakerPhone,           (capabilities & CallCapabilities.SpeakerPhone) == CallCapabilities.SpeakerPhone);
            EnableCallActionType(UiActionType.Verifycall,         (capabilities & CallCapabilities.VerifyCaller) == CallCapabilities.VerifyCaller);
            EnableCallActionType(UiActionType.ForwardCallToMobile,    (capabilities & CallCapabilities.ForwardToMobile) == CallCapabilities.ForwardToMobile);
        }

        private void EnableCallActionType(UiActionType actionType, Boolean enabled)
        {
            if (_log.IsVerboseEnabled) _log.Verbose($"EnableCallActionType(actionType: {actionType}, enabled: {enabled})");

            var button = GetButtonForAction(actionType);

            if (button != null)
            {
                button.IsEnabled = enabled;
            }
        }

        /// <summary>
        /// Only Active and InitStarted count as recording; every other state leaves isRecording
        /// false.
        /// </summary>
        private void UpdateRecordingState(SPCallRecordingState recordingState)
        {
            if (_log.IsVerboseEnabled) _log.Verbose($"Evaluating new recording state: {recordingState}");

            var isRecording = false;
            switch (recordingState)
            {
                case SPCallRecordingState.Active:
                case SPCallRecordingState.InitStarted:
                {
                    isRecording = true;
                    break;
                }
                case SPCallRecordingState.None:
                case SPCallRecordingState.Suspended:
                case SPCallRecordingState.StartFailed:
                {
                    isRecording = false;
                    break;
                }
                case SPCallRecordingState.FinishStarted:
                    break;
                case SPCallRecordingState.Stopped:
                    break;
                default:
                    break;
            }

            // The title and selection only change while the button is enabled. States like
            // FinishStarted, Stopped or unknown values fall through with isRecording false, so an
            // enabled button then shows as not recording.
            if (RecordButtonViewModel is { } recordButton && recordButton.IsEnabled)
            {
                recordButton.IsSelected = isRecording;

                if (isRecording)
                {
                    recordButton.Title = Resources.StopRecordingButtonTitle;
                }
                else
                {
                    recordButton.Title = Resources.RecordButtonTitle;
                    // The glyph is reset only in the not-recording branch; entering the recording
                    // state changes the title and selection but keeps the current glyph.
                    recordButton.Glyph = "2";
                }

                // Any tooltip is cleared whenever the enabled button is refreshed, whatever the
                // state.
                RecordButtonViewModel.ToolTip = null;
            }
        }

        private Boolean IsWhisperConfigured => _whisperOptions != null;

        private Boolean HaveActiveMember => _activeMember != null;

        public void ShowParked()
        {
            // Only the selection changes; the title and glyph stay as they were until ShowUnparked
            // resets them.
            ParkButtonViewModel.IsSelected = true;
        }

        public void ShowUnparked()
        {
            ParkButtonViewModel.Title      = Resources.ParkButtonTitle;
            ParkButtonViewModel.Glyph      = "S";
            ParkButtonViewModel.IsSelected = false;
        }

        public void ShowMuted()
        {
            // While muted, the title switches to the unmute label so the button names the action
            // it would take next.
            MuteButtonViewModel.Title      = Resources.UnmuteButtonTitle;
            MuteButtonViewModel.Glyph      = "l";
            MuteButtonViewModel.IsSelected = true;
        }

        public void ShowUnmuted()
        {
            MuteButtonViewModel.Title      = Resources.MuteButtonTitle;
            MuteButtonViewModel.Glyph      = "k";
            MuteButtonViewModel.IsSelected = false;
        }

        public void ShowSpeakerOn()
        {
            // The title is the same for on and off, so only the glyph and the selection show the
            // speaker state.
            SpeakerphoneButtonViewModel.Title      = Resources.SpeakerButtonTitle;
            SpeakerphoneButtonViewModel.Glyph      = "6";
            SpeakerphoneButtonViewModel.IsSelected = true;
        }

        public void ShowSpeakerOff()
        {
            SpeakerphoneButtonViewModel.Title      = Resources.SpeakerButtonTitle;
            SpeakerphoneButtonViewModel.Glyph      = "5";
            SpeakerphoneButtonViewModel.IsSelected = false;
        }


        /// <summary>
        /// A second call returns at once. Managed cleanup removes exactly the handlers the
        /// constructor added, then empties the button map before detaching from the active member.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (_log.IsVerboseEnabled) _log.Verbose("Disposing...");

            if (disposing)
            {
                if (ModuleMainWindowModule.Client is { } client)
                {
                    if (client.MediaDeviceManager is { } mediaDeviceManager)
                    {
                        mediaDeviceManager.MicrophoneStateChanged  -= OnMediaDeviceManager_MicrophoneStateChanged;
                        mediaDeviceManager.SpeakerPhoneStateChanged -= OnMediaDeviceManager_SpeakerPhoneStateChanged;
                    }

                    if (client.HotkeyService is { } hotkeyService)
                    {
                        hotkeyService.HotkeyDetected -= HotkeyService_HotkeyDetected;
                    }

                    // CurrentUser is null-checked here, so disposal still proceeds when there is
                    // no signed-in user.
                    if (client.CurrentUser?.CallService is { } callService)
                    {
                        callService.AutoAnswerProgress -= CallService_AutoAnswerProgress;
                    }
                }

                _actionTypeToButtonMapper.Clear();

                var activeMember = _activeMember;
                // The member is detached directly instead of through the ActiveCallPartyMember
                // setter, so disposal applies no capability reset, no recording update and no
                // change notifications.
                _activeMember = null;

                if (activeMember != null)
                {
                    activeMember.PropertyChanged -= OnActivePartyMember_PropertyChanged;
                }
            }

            base.Dispose(disposing);

            _disposed = disposing;
        }
    }
}
