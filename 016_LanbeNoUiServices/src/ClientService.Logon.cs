using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Core;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Monitoring.Filters;
using Welnolin.LanbeNo.Security;
using Welnolin.LanbeNo.Sessions;
using Welnolin.LanbeNo.Softphone;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Logon, log off and the password jobs: discovery, context, connection and session start
    /// through the server library, then the user objects and their services.
    /// </summary>
    public sealed partial class ClientService
    {
        /// <summary>
        /// Both the line report and the network interface report go under this health domain.
        /// </summary>
        private const string SoftphoneHealthDomain = "SoftphoneStatus";
        /// <summary>
        /// One logon, user log off or server log off runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _logonLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set only while LogonAsync runs, so CancelLogin and LogOffAsync can stop the server
        /// search.
        /// </summary>
        private CancellationTokenSource _logonCancellation;
        private LogonState _logonState = LogonState.NotLoggedOn;
        /// <summary>
        /// Only ever assigned once, so FirstServerDiscovered fires at most once for this service.
        /// </summary>
        private Uri _firstDiscoveredServer;
        private Uri _server;

        public event EventHandler<LogonStateEventArgs> LogonStateChanged;
        public event EventHandler<ServerEventArgs> FirstServerDiscovered;

        public LoginInitiator LastLoginInitiator { get; private set; }

        public LoginInitiatorSource LogonInitiatorSource { get; private set; }

        public LogonState LogonState => _logonState;

        /// <summary>
        /// The field is set before anything is raised, so handlers reading LogonState see the new
        /// value.
        /// </summary>
        private void SetLogonState(LogonState state, string reason = null, ILoginResult result = null)
        {
            var old = _logonState;
            _logonState = state;
            _log.Info($"LogonState {old} -> {state} {reason}");
            OnPropertyChanged(nameof(LogonState));
            var args = new LogonStateEventArgs(old, state, reason, LastLoginInitiator, result);
            LogonStateChanged?.Invoke(this, args);
            // The views (shell, main content, navigation, content) follow the logon through this event.
            EventAggregator?.GetEvent<LoggedOnEvent>().Publish(args);
        }

        public Task<ILoginResult> LogonAsync(ICredentialStore credentials, LoginInitiatorSource logonInitiatorSource)
        {
            if (credentials == null) throw new ArgumentNullException(nameof(credentials));
            // The credentials are loaded on first use. A non-blank ServerList is preferred over
            // the single Server.
            if (!credentials.IsLoaded) credentials.Load();
            var servers = string.IsNullOrWhiteSpace(credentials.ServerList) ? credentials.Server : credentials.ServerList;
            return LogonAsync(servers, credentials.UserId, credentials.Password, credentials.UseWindowsCredentials, logonInitiatorSource);
        }

        /// <summary>
        /// Tries the servers in the order given (separated by ';', ',' or blanks) until one
        /// answers; a refused logon stops the search.
        /// </summary>
        public async Task<ILoginResult> LogonAsync(string serverAddresses, string userName, string password, bool useWindowsCredentials,
            LoginInitiatorSource logonInitiatorSource)
        {
            // A null or blank list yields no entries and returns without taking the logon lock.
            // Example: "srv1; srv2,srv3" gives three servers tried in that order.
            var servers = (serverAddresses ?? "").Split(new[] { ';', ',', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (servers.Length == 0)
                return new LoginResult(StatusCode.UnknownServerAddress, "No server address");

            // Taken for the whole logon, including every server tried.
            await _logonLock.WaitAsync().SuppressContextFlow();
            try
            {
                // An existing connection is logged off first, so a new logon replaces it.
                if (_context != null)
                    await LogOffInternalAsync().SuppressContextFlow();

                LogonInitiatorSource = logonInitiatorSource;
                // Only a user-started logon counts as user initiated; a reconnect counts as the
                // server's.
                LastLoginInitiator = logonInitiatorSource == LoginInitiatorSource.User ? LoginInitiator.UserInitiated : LoginInitiator.Server;
                IsClientPendingRestart = false;
                IsSessionEnding = false;
                IsServerShutdownPending = false;
                // A fresh source per logon, kept in the field so CancelLogin and LogOffAsync reach
                // this attempt.
                var cancellation = _logonCancellation = new CancellationTokenSource();
                SetLogonState(logonInitiatorSource == LoginInitiatorSource.Reconnect ? LogonState.RetryingToLogon : LogonState.LoggingOn);

                ICredentials credentials = useWindowsCredentials
                    ? CredentialCache.DefaultNetworkCredentials
                    : new NetworkCredential(userName, password);

                LoginResult result = null;
                foreach (var server in servers)
                {
                    // Cancellation is checked before each server, not during one; the token passed
                    // on covers the running attempt.
                    if (cancellation.IsCancellationRequested) break;
                    var settings = await DiscoverAsync(server, userName, cancellation.Token).SuppressContextFlow();
                    result = await LogonToServerAsync(settings, credentials, cancellation.Token).SuppressContextFlow();
                    // Only a failure to reach a server moves on to the next; a refused logon or a
                    // success ends the search.
                    if (!result.UnableToConnect) break;
                }

                // Null only if cancelled before the first server. A success that comes in after
                // cancellation is kept.
                if (result == null || cancellation.IsCancellationRequested && !result.Success)
                    result = new LoginResult(StatusCode.ManuallyAborted, "Logon cancelled");
                // Cleared so CancelLogin returns false once the attempt is over.
                _logonCancellation = null;

                if (result.Success)
                {
                    // Logged on is announced even when loading the user throws; the failure is
                    // only logged.
                    SetLogonState(LogonState.LogOnCompletedLoadingData, null, result);
                    try
                    {
                        await StartUserAsync().SuppressContextFlow();
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Loading the user after logon failed", ex);
                    }
                    SetLogonState(LogonState.LoggedOn, null, result);
                }
                else if (result.Result.StatusCode != StatusCode.MustChangePassword && result.Result.StatusCode != StatusCode.MustChangePIN)
                {
                    // (A demanded change has set InvalidCredentials already.)
                    SetLogonState(result.CredentialsInvalid ? LogonState.InvalidCredentials :
                        result.NeedsUpgrade ? LogonState.NeedsUpgrade : LogonState.NotLoggedOn,
                        result.Result.StatusDescription, result);
                }
                return result;
            }
            finally
            {
                _logonLock.Release();
            }
        }

        /// <summary>
        /// A full URI is used as given; a bare name is looked up through discovery (DNS SRV and
        /// the server's channel list), falling back to the name itself.
        /// </summary>
        private async Task<WPPlatformSettings> DiscoverAsync(string server, string userName, CancellationToken cancellationToken)
        {
            // Anything with "://" is taken as a full URI. A bare name falls back to itself when
            // discovery fails, finds nothing or throws.
            if (!server.Contains("://"))
            {
                var discovery = WPPlatform.CreateDiscovery(Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.Discovery));
                try
                {
                    var found = await discovery.DiscoverAsync(new WPDiscoveryOptions { FQDN = server, UserName = userName }, cancellationToken).SuppressContextFlow();
                    // Only the first candidate is used.
                    var candidate = found ? discovery.Candidates.FirstOrDefault() : null;
                    if (candidate != null)
                    {
                        _log.Info($"Discovered {candidate} for '{server}'");
                        if (_firstDiscoveredServer == null)
                        {
                            _firstDiscoveredServer = candidate.RemoteUri;
                            FirstServerDiscovered?.Invoke(this, new ServerEventArgs(candidate.RemoteUri));
                        }
                        return LanbeNoPlatformSettings.FromServerInfo(candidate.RemoteUri.ToString());
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn($"Discovery of '{server}' failed", ex);
                }
                finally
                {
                    ((IDisposable)discovery).Dispose();
                }
            }
            return LanbeNoPlatformSettings.FromServerInfo(server);
        }

        private async Task<LoginResult> LogonToServerAsync(WPPlatformSettings settings, ICredentials credentials, CancellationToken cancellationToken)
        {
            var server = settings.RemoteUri;
            // Settings without a URI end this server with UnknownServerAddress before any context
            // is made.
            if (server == null)
                return new LoginResult(StatusCode.UnknownServerAddress, "No server address");
            _log.Info($"Logging on to {server}");

            WPContext context;
            try
            {
                context = WPPlatform.CreateContext(Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.Connection), settings);
            }
            catch (Exception ex)
            {
                _log.Error($"Unable to create a context for {server}", ex);
                return new LoginResult(StatusCode.CannotCreateContext, ex.Message, server);
            }

            // On failure the context is disposed here and the server's error code is mapped to the
            // logon status.
            var open = await context.Connection.OpenAsync(credentials, cancellationToken).SuppressContextFlow();
            if (!open)
            {
                _log.Warn($"Connection to {server} failed: {open}");
                context.Dispose();
                return new LoginResult(ToStatusCode(open.Code), open.DetailedText, server);
            }

            // Set before the session starts, so the services see the update notice and the
            // objects the session start brings.
            Context = context;
            var session = await context.Session.StartAsync(new WPSessionStartOptions(), cancellationToken).SuppressContextFlow();
            // A failed result and a success without a session are both treated as a failed start.
            if (!session || session.Value == null)
            {
                _log.Warn($"Session start on {server} failed: {session.Result}");
                var code = session.Result.Code;
                // For a demanded password or PIN change, Context and the connection are kept, so
                // the change can run over them.
                if (code == ErrorCode.ChangeUserPassword || code == ErrorCode.ChangeUserPIN)
                {
                    // The connection stays open for the mandatory change; the change view takes over.
                    await RequestCredentialsChangeAsync(code == ErrorCode.ChangeUserPIN).SuppressContextFlow();
                    return new LoginResult(code == ErrorCode.ChangeUserPIN ? StatusCode.MustChangePIN : StatusCode.MustChangePassword, session.Result.DetailedText, server);
                }
                // Context is reset before closing, so nothing reaches the client through a
                // half-closed context.
                Context = null;
                await context.Connection.CloseAsync().SuppressContextFlow();
                context.Dispose();
                // A start reported as successful but without a session counts as
                // UnableToStartSession.
                return new LoginResult(session.Result ? StatusCode.UnableToStartSession : ToStatusCode(code), session.Result.DetailedText, server);
            }

            // The handlers are only hooked once a session exists; LogOffInternalAsync unhooks
            // them.
            context.ContextError += OnContextError;
            context.Connection.PropertyChanged += OnConnection_PropertyChanged;
            context.Core.SystemStatusChanged += OnServerSystemStatusChanged;
            session.Value.PropertyChanged += OnSession_PropertyChanged;
            // Kept for ReportNetworkInterface, which resolves this host.
            _server = server;
            return new LoginResult(server);
        }

        /// <summary>
        /// Maps the server library's errors onto logon statuses; any code not listed becomes
        /// UnknownError.
        /// </summary>
        private static StatusCode ToStatusCode(ErrorCode code)
        {
            switch (code)
            {
                case ErrorCode.Unauthorized:
                case ErrorCode.Forbidden:
                    return StatusCode.LoginDisallowed;
                case ErrorCode.Timeout:
                case ErrorCode.ServerTimeout:
                    return StatusCode.TimeoutConnecting;
                case ErrorCode.NameResolutionFailure:
                case ErrorCode.InvalidRemoteHost:
                    return StatusCode.UnknownServerAddress;
                case ErrorCode.ConnectFailure:
                case ErrorCode.NotConnected:
                case ErrorCode.ConnectionClosed:
                case ErrorCode.ConnectLost:
                case ErrorCode.NetworkError:
                case ErrorCode.ServerDown:
                case ErrorCode.TrustFailure:
                case ErrorCode.TlsHandshakeFailed:
                    return StatusCode.UnableToConnect;
                case ErrorCode.Cancelled:
                case ErrorCode.Aborted:
                    return StatusCode.ManuallyAborted;
                case ErrorCode.RetryLater:
                case ErrorCode.BUSY:
                    return StatusCode.RetryLater;
                case ErrorCode.RemoteInternalError:
                    return StatusCode.RemoteInternalError;
                case ErrorCode.ParseError:
                    return StatusCode.UnableToParseResponse;
                default:
                    return StatusCode.UnknownError;
            }
        }

        /// <summary>
        /// Builds the identity user from the session, starts its monitoring and services, then
        /// the client's own services and the softphone line.
        /// </summary>
        private async Task StartUserAsync()
        {
            // Runs only after a successful logon, so the context and its session are set.
            var context = _context;
            var session = context.Session.Current;

            var attributes = await context.Core.QueryDataObjectsAsync(AttributeDataObject.NAME).SuppressContextFlow();
            // Null, not empty, when the attribute query fails.
            UserAttributes = attributes ? attributes.Value.Select(a => a.AsAttribute()).Where(a => a != null).ToList() : null;

            var identity = session.IdentityDataObject;
            // A user that cannot be loaded does not stop the client services or the softphone from
            // starting.
            try
            {
                if (identity != null)
                {
                    var user = AddUser(CreateUser(identity, true));
                    CurrentUser = user;
                    user.StartMonitoring();
                    foreach (var service in UserServices(user))
                        StartService(service);
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Unable to load the user {identity?.ObjectId}", ex);
            }
            // Client services start even without an identity user.
            foreach (var service in ClientServices())
                StartService(service);

            var softphone = context.Session.Softphone;
            // The lines already present are replayed after subscribing; OnSoftphoneLineCreated
            // tolerates seeing a line twice.
            if (SoftphoneEnabled && softphone != null)
            {
                softphone.LineCreated += OnSoftphoneLineCreated;
                foreach (var line in softphone.Lines)
                    OnSoftphoneLineCreated(line);
                (MediaDeviceManager as MediaDeviceManager)?.SetSoftphone(softphone);
            }

            OnlineState = OnlineState.Online;
            HeadsetService?.LoggedOn();
            PlaySound(ApplicationSound.Login);
            UsersLoaded?.Invoke(this, EventArgs.Empty);
            // The data object monitors start last and only for a loaded user; their failure is
            // logged, not thrown.
            if (CurrentUser != null)
                await StartDataObjectMonitorsAsync(session, CurrentUser).SuppressContextFlow();
        }

        /// <summary>
        /// Monitors, for the identity user, the data object classes the services list, and hands
        /// each class's data object monitor to the services of that class, so they see the objects
        /// created, changed and deleted elsewhere.
        /// </summary>
        private async Task StartDataObjectMonitorsAsync(WPSession session, IUser user)
        {
            // Pairs each service with a data object class; ActivityService serves two classes.
            // Services that are null or not ILanbeNoService are dropped and get no filter.
            var services = new (object Service, string Class)[]
            {
                (user.ActivityService, "activity"), (user.ActivityService, "activity-template"), (user.ActivityButtonService, "activity-button"),
                (user.CallProfileService, "call-profile"), (user.CallHistoryService, "call-history"), (user.RouteService, "telephony-route"),
                (user.VoicemailService, "message"), (user.CallRecordingService, "recording"), (BuddyService, "buddy")
            }.Where(s => s.Service is ILanbeNoService).ToList();
            var filters = services.Select(s => new DataObjectMonitorFilter(s.Class)).ToArray();
            // All filters go in one monitor on the user's extension; extension 1234 gives the
            // target "tel:1234".
            var output = await session.Monitoring.StartMonitorAsync(new[] { new MonitorTarget(new Uri("tel:" + user.Extension)) }, filters).SuppressContextFlow();
            if (!output)
            {
                _log.Warn("Failed to start the data object monitors: " + output.Result);
                return;
            }
            // MonitorAdded replays the monitors already known, and may deliver one twice: each is
            // unregistered before it is registered, and a removed one is unregistered.
            output.Value.MonitorAdded += (parent, monitor) => ForDataObjectMonitor(monitor, (s, m) => { s.UnregisterDataObjectMonitor(m); s.RegisterDataObjectMonitor(m); });
            output.Value.MonitorRemoved += (parent, monitor) => ForDataObjectMonitor(monitor, (s, m) => s.UnregisterDataObjectMonitor(m));

            // A monitor reaches only the services paired with its object class; monitors of other
            // kinds are ignored.
            void ForDataObjectMonitor(MMonitorBase monitor, Action<ILanbeNoService, MDataObjectMonitor> action)
            {
                if (monitor is MDataObjectMonitor dataMonitor)
                    foreach (var s in services.Where(s => s.Class == dataMonitor.ObjectClass))
                        action((ILanbeNoService)s.Service, dataMonitor);
            }
        }

        /// <summary>
        /// A sound that cannot play must not stop the logon or log off.
        /// </summary>
        private void PlaySound(ApplicationSound sound)
        {
            try
            {
                SoundManager?.Play(sound);
            }
            catch (Exception ex)
            {
                _log.Warn($"Unable to play {sound}", ex);
            }
        }

        /// <summary>
        /// A service that fails to start is logged and does not stop the others.
        /// </summary>
        private void StartService(ILanbeNoService service)
        {
            try
            {
                service.Start();
            }
            catch (Exception ex)
            {
                _log.Error($"Unable to start {service.GetType().Name}", ex);
            }
        }

        private void OnSoftphoneLineCreated(SPLine line)
        {
            // Removing before adding keeps one subscription per line when a line is seen both by
            // the event and by the replay.
            line.PropertyChanged -= OnSoftphoneLine_PropertyChanged;
            line.PropertyChanged += OnSoftphoneLine_PropertyChanged;
            line.ChildAddedEvent -= OnSoftphoneLine_ChildAdded;
            line.ChildAddedEvent += OnSoftphoneLine_ChildAdded;
            SetLineState(line);
            ReportNetworkInterface();
        }

        /// <summary>
        /// The softphone's calls arrive as children of its line and go to the identity user's
        /// call service, which raises NewCall.
        /// </summary>
        private void OnSoftphoneLine_ChildAdded(WPObject parent, WPObject child)
        {
            // Calls reach the user only through a CallService<IUser>; otherwise, or without a
            // user, the call is not passed on.
            if (child is SPCall call)
                (CurrentUser?.CallService as CallService<IUser>)?.OnCallCreated(call);
        }

        private void OnSoftphoneLine_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SPLine.State) && sender is SPLine line)
                SetLineState(line);
        }

        /// <summary>
        /// Follows the softphone line and shows it on the health page.
        /// </summary>
        private void SetLineState(SPLine line)
        {
            // LineState always follows the line; the health page gets it only when a health
            // service exists.
            LineState = line.State;
            var report = new LineHealthReport("Lines");
            report.SetLine(line);
            HealthService?.SetHealthState(SoftphoneHealthDomain, report);
        }

        /// <summary>
        /// Shows on the health page the network interface and address the softphone talks to the
        /// server through.
        /// </summary>
        private void ReportNetworkInterface()
        {
            try
            {
                // Any failure, including an unknown host or no server yet, is caught below and
                // only logged.
                var server = Dns.GetHostAddresses(_server.Host).First();
                IPAddress local;
                using (var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends nothing; it only makes the system pick the
                    // route, and so the local address used for the server.
                    socket.Connect(server, 9);
                    local = ((IPEndPoint)socket.LocalEndPoint).Address;
                }
                var adapter = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(local)));
                // No adapter holding that address means nothing is reported.
                if (adapter == null) return;
                var report = new NetworkInterfaceHealthReport("NetworkInterfaceInfo");
                report.SetData(adapter, local);
                HealthService?.SetHealthState(SoftphoneHealthDomain, report);
            }
            catch (Exception ex)
            {
                _log.Warn("Unable to find the network interface to the server", ex);
            }
        }

        private void OnSession_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The session mode is also published through the aggregator, for views that do not
            // bind to this service.
            if (e.PropertyName == nameof(WPSession.SessionModeName))
            {
                OnPropertyChanged(nameof(SessionModeName));
                EventAggregator.GetEvent<SessionModeChangedEvent>().Publish(new SessionModeEventArgs(SessionModeName));
            }
            else if (e.PropertyName == nameof(WPSession.State) && sender is WPSession session &&
                     (session.State == WPSessionState.PendingTermination || session.State == WPSessionState.Destroyed))
            {
                // The server ended the session: the client is kicked off.
                IsSessionEnding = true;
                OnServerLogOffAsync(LogonState.Kicked).Forget();
            }
        }

        private void OnConnection_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Connection.State) || !(sender is Connection connection)) return;
            switch (connection.State)
            {
                case ConnectionState.Reconnecting:
                    // While reconnecting the client stays logged on and shows partly online.
                    OnlineState = OnlineState.PartiallyOnline;
                    break;
                case ConnectionState.Open:
                    // Online is only restored for a logged-on client; an open connection during
                    // logon changes nothing here.
                    if (IsLoggedIn) OnlineState = OnlineState.Online;
                    break;
                case ConnectionState.Failed:
                case ConnectionState.Closed:
                    // A connection lost during a log off or an ended session does not trigger a
                    // second log off.
                    if (IsLoggedIn && !IsSessionEnding)
                        OnServerLogOffAsync(LogonState.Disconnected).Forget();
                    break;
            }
        }

        private void OnServerSystemStatusChanged(object sender, ServerSystemStatusChangedEventArgs e)
        {
            IsServerShutdownPending = e.Status == ServerSystemStatus.Shutdown;
            OnPropertyChanged(nameof(IsServerShutdownPending));
        }

        private void OnContextError(object sender, WPContextErrorEventArgs e)
        {
            _log.Warn("Context error: " + e);
        }

        private async Task OnServerLogOffAsync(LogonState reason)
        {
            // Waits behind a running logon or log off; if that one has already logged off, there
            // is nothing left to do.
            await _logonLock.WaitAsync().SuppressContextFlow();
            try
            {
                if (_context == null) return;
                LastLoginInitiator = LoginInitiator.Server;
                await LogOffInternalAsync().SuppressContextFlow();
                // Set after LogOffInternalAsync has set LoggedOff, so the reason (Kicked or
                // Disconnected) is the final state.
                SetLogonState(reason);
            }
            finally
            {
                _logonLock.Release();
            }
        }

        public void LogOff()
        {
            LogOffAsync().Forget();
        }

        public async Task<ILoginResult> LogOffAsync()
        {
            // Cancelled before waiting for the lock, otherwise the log off would wait for the
            // whole server search.
            _logonCancellation?.Cancel();
            await _logonLock.WaitAsync().SuppressContextFlow();
            try
            {
                LastLoginInitiator = LoginInitiator.UserInitiated;
                await LogOffInternalAsync().SuppressContextFlow();
                // Success is returned even when nobody was logged on.
                return new LoginResult();
            }
            finally
            {
                _logonLock.Release();
            }
        }

        /// <summary>
        /// Stops the services and users, ends the session and closes the connection.
        /// </summary>
        private async Task LogOffInternalAsync()
        {
            // Does nothing without a context, so repeated log offs are harmless.
            var context = _context;
            if (context == null) return;
            SetLogonState(LogonState.LoggingOff);
            // Set before the connection closes, so OnConnection_PropertyChanged does not start a
            // server log off.
            IsSessionEnding = true;

            // The services stop before the users are cleared, while they can still reach their
            // user.
            var user = CurrentUser;
            if (user != null)
                foreach (var service in UserServices(user))
                    StopService(service);
            foreach (var service in ClientServices())
                StopService(service);
            ClearUsers();
            MonitorService.Clear();
            CurrentUser = null;

            var softphone = context.Session.Softphone;
            if (softphone != null)
            {
                softphone.LineCreated -= OnSoftphoneLineCreated;
                foreach (var line in softphone.Lines)
                {
                    line.PropertyChanged -= OnSoftphoneLine_PropertyChanged;
                    line.ChildAddedEvent -= OnSoftphoneLine_ChildAdded;
                }
            }
            (MediaDeviceManager as MediaDeviceManager)?.StopSoftphone();
            HeadsetService?.LoggedOff();

            // The context handlers go before the session stops, so its own ending is not handled
            // as a kick or disconnect.
            context.ContextError -= OnContextError;
            context.Connection.PropertyChanged -= OnConnection_PropertyChanged;
            context.Core.SystemStatusChanged -= OnServerSystemStatusChanged;
            var session = context.Session.Current;
            try
            {
                if (session != null)
                {
                    session.PropertyChanged -= OnSession_PropertyChanged;
                    // The session is only stopped over an open connection; the connection is
                    // closed either way.
                    if (context.Connection.State == ConnectionState.Open)
                        await session.StopAsync().SuppressContextFlow();
                }
                await context.Connection.CloseAsync().SuppressContextFlow();
            }
            catch (Exception ex)
            {
                // A failed stop or close is logged, and the context is still reset and disposed.
                _log.Warn("Closing the session failed", ex);
            }
            Context = null;
            context.Dispose();

            UserAttributes = null;
            LineState = SPLineState.InvalidState;
            OnlineState = OnlineState.Offline;
            PlaySound(ApplicationSound.Logout);
            SetLogonState(LogonState.LoggedOff);
        }

        private void StopService(ILanbeNoService service)
        {
            try
            {
                service.Stop();
            }
            catch (Exception ex)
            {
                _log.Warn($"Unable to stop {service.GetType().Name}", ex);
            }
        }

        /// <summary>
        /// False when no logon is running.
        /// </summary>
        public bool CancelLogin()
        {
            var cancellation = _logonCancellation;
            if (cancellation == null) return false;
            _log.Info("CancelLogin()");
            cancellation.Cancel();
            return true;
        }

        public Uri GetFirstDiscoveredServer() => _firstDiscoveredServer;

        #region Passwords

        /// <summary>
        /// Asks the server to send the user a reset; works without a session.
        /// </summary>
        public async Task<ILanbeNoResult> ResetPasswordAsync(string serverAddress, string username)
        {
            // A blank user name is refused without contacting the server.
            if (string.IsNullOrWhiteSpace(username))
                return new LanbeNoResult(StatusCode.InvalidCredentials, "No user name");
            var settings = await DiscoverAsync(serverAddress?.Trim() ?? "", username, CancellationToken.None).SuppressContextFlow();
            if (settings.RemoteUri == null)
                return new LanbeNoResult(StatusCode.UnknownServerAddress, "No server address");
            // Uses its own short-lived context rather than the logged-on one, so it works before
            // any logon.
            using (var context = WPPlatform.CreateContext(Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.Connection)["Reset"], settings))
            {
                var result = await context.Security.ResetAsync(SecurityIntent.UserPassword, username).SuppressContextFlow();
                return result ? new LanbeNoResult() : new LanbeNoResult(ToStatusCode(result.Code), result.DetailedText);
            }
        }

        public Task<ILanbeNoResult> ChangePinAsync(string oldPin, string newPin, SecurityKey key)
        {
            return ChangeCredentialsAsync(SecurityIntent.UserPIN, oldPin, newPin, key);
        }

        public Task<ILanbeNoResult> ChangePasswordAsync(string oldPassword, string newPassword, SecurityKey key)
        {
            return ChangeCredentialsAsync(SecurityIntent.UserPassword, oldPassword, newPassword, key);
        }

        /// <summary>
        /// With a key (from a mandatory change) the secret is applied with it; otherwise the
        /// server hands out a key for this change.
        /// </summary>
        private async Task<ILanbeNoResult> ChangeCredentialsAsync(SecurityIntent intent, string oldValue, string newValue, SecurityKey key)
        {
            // Needs the logged-on context; otherwise fails with the intent's failure status.
            var failed = intent == SecurityIntent.UserPIN ? StatusCode.CouldNotChangePIN : StatusCode.CouldNotChangePassword;
            var context = _context;
            if (context == null)
                return new LanbeNoResult(failed, "Not connected");
            // An empty new value is refused locally.
            if (string.IsNullOrEmpty(newValue))
                return new LanbeNoResult(failed, Infrastructure.Properties.Resources.PasswordCannotBeEmpty);
            try
            {
                // With a key, the old value is sent only when the key requires a token.
                var result = key != null
                    ? await context.Security.ApplySecretAsync(key, newValue, key.RequiresToken ? oldValue : null).SuppressContextFlow()
                    : intent == SecurityIntent.UserPIN
                        ? await context.Security.ChangeUserPINAsync(oldValue, newValue).SuppressContextFlow()
                        : await context.Security.ChangeUserPasswordAsync(oldValue, newValue).SuppressContextFlow();
                _log.Info($"Change of {intent}: {result}");
                // Every failure, reported or thrown, is returned with the intent's failure status;
                // nothing propagates.
                return result ? new LanbeNoResult() : new LanbeNoResult(failed, result.DetailedText);
            }
            catch (Exception ex)
            {
                _log.Warn($"Change of {intent} failed", ex);
                return new LanbeNoResult(failed, ex.Message);
            }
        }

        /// <summary>
        /// The server demands a new password or PIN before the session starts: fetch a key and
        /// open the change view with it.
        /// </summary>
        private async Task RequestCredentialsChangeAsync(bool pin)
        {
            // InvalidCredentials is set before the key is fetched; without a key no change view
            // opens and the logon ends in that state.
            var intent = pin ? SecurityIntent.UserPIN : SecurityIntent.UserPassword;
            SetLogonState(LogonState.InvalidCredentials, pin ? "PIN change required" : "Password change required");
            var key = await _context.Security.RequestSecurityKeyAsync(intent).SuppressContextFlow();
            if (!key)
            {
                _log.Warn($"No security key for {intent}: {key.Result}");
                return;
            }
            EventAggregator.GetEvent<ChangePasswordEvent>().Publish(new ChangePasswordEventArgs
            {
                ChangePIN = pin,
                ChangeIsMandatory = true,
                ChangePasswordPinObject = new CredentialsChange(this, key.Value)
            });
        }

        /// <summary>
        /// Carries out a mandatory change with the key the server handed out.
        /// </summary>
        private sealed class CredentialsChange : ChangePasswordPinObject
        {
            /// <summary>
            /// Once disposed the key is null, and later changes take the ordinary change path
            /// without a key.
            /// </summary>
            private readonly ClientService _client;
            private SecurityKey _key;

            public CredentialsChange(ClientService client, SecurityKey key)
            {
                _client = client;
                _key = key;
                RequiresToken = key.RequiresToken;
            }

            public override Task<ILanbeNoResult> ChangePassword(string oldPassword, string newPassword) => _client.ChangePasswordAsync(oldPassword, newPassword, _key);

            public override Task<ILanbeNoResult> ChangePin(string oldPin, string newPin) => _client.ChangePinAsync(oldPin, newPin, _key);

            public override void Dispose()
            {
                _key?.Dispose();
                _key = null;
            }
        }

        #endregion

        /// <summary>
        /// A directory search: setting SearchText runs it, and SearchCompleted reports the users,
        /// telephony groups and short codes found.
        /// </summary>
        private sealed class LanbeNoSearch : ILanbeNoSearch
        {
            /// <summary>
            /// Each assignment to SearchText starts a new search; only the most recent one reports.
            /// </summary>
            private readonly ClientService _client;
            private string _searchText;
            /// <summary>
            /// Bumped per search and on Dispose; a search reports only if it still holds the latest
            /// value.
            /// </summary>
            private int _generation;

            public LanbeNoSearch(ClientService client, int maxRows)
            {
                _client = client;
                MaxRows = maxRows;
            }

            public event EventHandler<SearchCompletedEventArgs> SearchCompleted;

            public IReadOnlyList<string> Classes { get; set; } = new[] { UserDataObject.NAME, TelephonyGroupDataObject.NAME, ShortcodeDataObject.NAME };

            public int MaxRows { get; set; }

            public string SearchText
            {
                get => _searchText;
                set
                {
                    _searchText = value;
                    SearchAsync(value, Interlocked.Increment(ref _generation)).Forget();
                }
            }

            private async Task SearchAsync(string text, int generation)
            {
                var found = new List<IContentSearch>();
                var context = _client.Context;
                // Without a context, or with blank text, the search reports an empty result.
                if (context != null && !string.IsNullOrWhiteSpace(text))
                {
                    var result = await context.Core.SearchAsync(new SearchArgs { Text = text, Classes = Classes, MaxRows = MaxRows }).SuppressContextFlow();
                    if (result)
                        foreach (var reference in result.Value.Select(i => i.DataObjectReference).Where(r => r != null))
                        {
                            // A result that cannot be turned into an item is left out; the others
                            // are still reported.
                            try
                            {
                                var item = await CreateItemAsync(context, reference).SuppressContextFlow();
                                if (item != null) found.Add(item);
                            }
                            catch (Exception ex)
                            {
                                _client._log.Warn($"Search result {reference} left out", ex);
                            }
                        }
                }
                // Only the latest search reports.
                if (generation == _generation)
                    SearchCompleted?.Invoke(this, new SearchCompletedEventArgs(text, found.ToArray()));
            }

            private async Task<IContentSearch> CreateItemAsync(WPContext context, DataObjectReference reference)
            {
                // Classes not listed, or a short code whose query fails, give null and are left
                // out.
                switch (reference.ObjectClass)
                {
                    case UserDataObject.NAME:
                        return await _client.GetUserWithObjectId(reference.ObjectId).SuppressContextFlow();
                    case TelephonyGroupDataObject.NAME:
                        return new TelephonyGroupSnapshot(reference);
                    case ShortcodeDataObject.NAME:
                        var query = await context.Core.QueryDataObjectAsync(reference).SuppressContextFlow();
                        return query ? new Shortcode(query.Value.AsShortcode()) : null;
                    default:
                        return null;
                }
            }

            public void Dispose()
            {
                // Bumped so searches still running do not report after disposal.
                Interlocked.Increment(ref _generation);
                SearchCompleted = null;
            }
        }
    }
}
