using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Welnolin;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Follows the current user of the client service (presence, active call, activity buttons)
    /// and sums them up as the application state the taskbar and the systray show. A call
    /// alerting or connected wins over presence; while logged off the state is Offline.
    /// </summary>
    public sealed class TaskbarService : ITaskbarService
    {
        private readonly IClientService _clientService;
        private readonly LogWriter _log;
        private IUser _user;
        private ICall _activeCall;
        /// <summary>
        /// Starts as Offline, the state used while logged off.
        /// </summary>
        private ApplicationState _applicationStatus = ApplicationState.Offline;
        private string _applicationStatusDescription = string.Empty;
        private bool _disposed;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<ApplicationStateChangedEventArgs> ApplicationStateChanged;
        public event EventHandler ApplicationStatusDescriptionChanged;
        public event EventHandler<CallEventArgs> CallChanged;
        public event EventHandler ActivityButtonsChanged;

        public TaskbarService(IClientService clientService)
        {
            _clientService = clientService ?? throw new ArgumentNullException(nameof(clientService));
            _log = Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.Ui)[nameof(TaskbarService)];

            _clientService.CurrentUserInstanceChanged += OnClientService_CurrentUserInstanceChanged;
            _clientService.OnlineStateChanged += OnClientService_OnlineStateChanged;
            _clientService.LogonStateChanged += OnClientService_LogonStateChanged;
            // The events are hooked first, so a user change right after construction is not
            // missed.
            SetUser(_clientService.CurrentUser);
        }

        /// <summary>
        /// A new list on every read. It is empty when there is no user or button service.
        /// </summary>
        public IList<IActivityButton> ActivityButtons => _user?.ActivityButtonService?.Buttons?.ToList() ?? new List<IActivityButton>();

        public ICall ActiveCall => _activeCall;

        public SPCallState CallState => _activeCall?.LocalMember?.CallState ?? SPCallState.Disconnected;

        public SPCallDirection CallDirection => _activeCall?.LocalMember?.Direction ?? SPCallDirection.Unknown;

        public PresenceStatus PresenceStatus => _user?.PresenceStatus ?? PresenceStatus.Offline;

        public ApplicationState ApplicationStatus => _applicationStatus;

        public string ApplicationStatusDescription => _applicationStatusDescription;

        public void ClearPresence()
        {
            if (!_clientService.ClearPresence())
                _log.Warn("ClearPresence() failed");
        }

        public void AnswerCall(string callId)
        {
            _user?.CallService?.AnswerCall(callId);
        }

        public void HangupCall(string callId)
        {
            _user?.CallService?.HangupCall(callId);
        }

        private void OnClientService_CurrentUserInstanceChanged(object sender, UserInstanceChangedEventArgs e)
        {
            SetUser(e.NewInstance);
        }

        private void OnClientService_OnlineStateChanged(object sender, OnlineStateEventArgs e)
        {
            UpdateApplicationStatus();
        }

        private void OnClientService_LogonStateChanged(object sender, LogonStateEventArgs e)
        {
            UpdateApplicationStatus();
        }

        private void SetUser(IUser user)
        {
            var old = _user;
            // The same user again changes nothing and raises nothing.
            if (ReferenceEquals(old, user))
                return;

            // The old user's services are unhooked, so their events no longer reach this service.
            if (old != null)
            {
                old.PropertyChanged -= OnUser_PropertyChanged;
                if (old.CallService != null)
                    old.CallService.ActiveCallChanged -= OnCallService_ActiveCallChanged;
                if (old.ActivityButtonService != null)
                    old.ActivityButtonService.ButtonsLoaded -= OnActivityButtonService_ButtonsLoaded;
            }

            _user = user;
            if (user != null)
            {
                user.PropertyChanged += OnUser_PropertyChanged;
                if (user.CallService != null)
                    user.CallService.ActiveCallChanged += OnCallService_ActiveCallChanged;
                if (user.ActivityButtonService != null)
                    user.ActivityButtonService.ButtonsLoaded += OnActivityButtonService_ButtonsLoaded;
            }

            // Always raises CallChanged and recomputes the state, even when the active call stays
            // the same.
            SetActiveCall(user?.CallService?.ActiveCall);
            OnPropertyChanged(nameof(PresenceStatus));
            // The buttons come from the new user, so listeners are told on every user change.
            ActivityButtonsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnUser_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only presence status and description affect the application state.
            if (e.PropertyName == nameof(IUser.PresenceStatus) || e.PropertyName == nameof(IUser.PresenceDescription))
            {
                OnPropertyChanged(nameof(PresenceStatus));
                UpdateApplicationStatus();
            }
        }

        private void OnActivityButtonService_ButtonsLoaded(object sender, EventArgs e)
        {
            ActivityButtonsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnCallService_ActiveCallChanged(object sender, ActiveCallChangedEventArgs e)
        {
            SetActiveCall(e.ActiveCall);
        }

        private void SetActiveCall(ICall call)
        {
            var old = _activeCall;
            // Handlers move only when the call instance changes. CallChanged and the recompute
            // below always run.
            if (!ReferenceEquals(old, call))
            {
                if (old != null)
                    old.CallStateChanged -= OnCall_CallStateChanged;
                _activeCall = call;
                if (call != null)
                    call.CallStateChanged += OnCall_CallStateChanged;
                OnPropertyChanged(nameof(ActiveCall));
            }

            CallChanged?.Invoke(this, new CallEventArgs(call, call?.LocalMember));
            UpdateApplicationStatus();
        }

        private void OnCall_CallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            // Only the local member's disconnect ends the active call; another member's disconnect
            // is just reported.
            if (e.IsDisconnecting && e.PartyMember?.IsLocalPart == true)
            {
                SetActiveCall(null);
                return;
            }

            CallChanged?.Invoke(this, new CallEventArgs(e.Call, e.PartyMember));
            UpdateApplicationStatus();
        }

        private void UpdateApplicationStatus()
        {
            var call = _activeCall;
            var local = call?.LocalMember;
            ApplicationState state;
            string description;

            // Logged off or no user gives Offline, whatever call or presence there is.
            if (!_clientService.IsLoggedIn || _user == null)
            {
                state = ApplicationState.Offline;
                description = string.Empty;
            }
            else if (local != null && local.CallState != SPCallState.Disconnected)
            {
                // Connected gives CallActive; otherwise the direction picks incoming or outgoing.
                state = local.IsConnected ? ApplicationState.CallActive
                    : local.IsInboundCall ? ApplicationState.CallIncoming
                    : ApplicationState.CallOutgoing;
                // The member's name when it is not empty, else the address.
                description = call.ActiveMemberName.Length > 0 ? call.ActiveMemberName : call.ActiveMemberAddress;
            }
            else
            {
                state = FromPresence(_user.PresenceStatus);
                description = _user.PresenceDescription ?? string.Empty;
            }

            // The events fire only on a real change.
            if (_applicationStatus != state)
            {
                _applicationStatus = state;
                OnPropertyChanged(nameof(ApplicationStatus));
                ApplicationStateChanged?.Invoke(this, new ApplicationStateChangedEventArgs(state));
            }

            if (_applicationStatusDescription != description)
            {
                _applicationStatusDescription = description;
                OnPropertyChanged(nameof(ApplicationStatusDescription));
                ApplicationStatusDescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private static ApplicationState FromPresence(PresenceStatus presence)
        {
            switch (presence)
            {
                case PresenceStatus.Online:
                case PresenceStatus.IdleOnline:
                case PresenceStatus.AvailableOnExtension:
                    return ApplicationState.Online;
                case PresenceStatus.Away:
                case PresenceStatus.BeRightBack:
                    return ApplicationState.Away;
                case PresenceStatus.Busy:
                case PresenceStatus.IdleBusy:
                case PresenceStatus.BusyOnExtension:
                    return ApplicationState.Busy;
                case PresenceStatus.DoNotDisturb:
                    return ApplicationState.DoNotDisturb;
                case PresenceStatus.Offline:
                case PresenceStatus.Unavailable:
                    return ApplicationState.Offline;
                default:
                    // Any status not listed maps to Unknown.
                    return ApplicationState.Unknown;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed)
                return;
            _disposed = true;

            _clientService.CurrentUserInstanceChanged -= OnClientService_CurrentUserInstanceChanged;
            _clientService.OnlineStateChanged -= OnClientService_OnlineStateChanged;
            _clientService.LogonStateChanged -= OnClientService_LogonStateChanged;
            // This runs before the handlers are dropped, so subscribers still get the final
            // Offline state and the cleared call.
            SetUser(null);
            PropertyChanged = null;
            ApplicationStateChanged = null;
            ApplicationStatusDescriptionChanged = null;
            CallChanged = null;
            ActivityButtonsChanged = null;
        }
    }
}
