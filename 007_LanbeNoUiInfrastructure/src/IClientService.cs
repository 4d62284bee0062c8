using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Core;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Softphone;
using Prism.Events;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// The main client facade that owns logon, presence, audio devices and the sub-services the UI
    /// reaches through it.
    /// </summary>
    public interface IClientService : IClientAuthentication, IServiceFactoryHelper, IDisposable, INotifyPropertyChanged
    {
        event EventHandler<OnlineStateEventArgs> OnlineStateChanged;

        event EventHandler<UserInstanceChangedEventArgs> CurrentUserInstanceChanged;

        event EventHandler<EventArgs> UsersLoaded;

        /// <summary>
        /// Raised when LineState changes, a property that can also be set directly.
        /// </summary>
        event EventHandler<LineStateEventArgs> LineStateChanged;

        event EventHandler<ServiceStateChangedEventArgs> ServiceStateChanged;

        IEventAggregator EventAggregator { get; }

        IMonitorService MonitorService { get; }

        IUserDataService UserDataService { get; }

        IContactService ContactService { get; }

        IHealthService HealthService { get; }

        INameResolutionService NameResolutionService { get; }

        IMediaDeviceManager MediaDeviceManager { get; }

        SPLineState LineState { get; set; }

        /// <summary>
        ///     The softphone implementation can be disabled entirely
        /// </summary>
        bool SoftphoneEnabled { get; }

        IUpdateService UpdateService { get; }

        INotificationService NotificationService { get; }

        /// <summary>
        ///     This is the online state of this client showing and/or prompting the service the user status
        /// </summary>
        OnlineState OnlineState { get; set; }

        /// <summary>
        /// Attributes are read-only here; any change has to go through the service.
        /// </summary>
        IReadOnlyList<AttributeDataObject> UserAttributes { get; }

        ISoundManager SoundManager { get; }
        IPlannedCallsService PlannedCallsService { get; }
        IBuddyService BuddyService { get; }
        IHotkeyService HotkeyService { get; }
        IHeadsetService HeadsetService { get; }
        IExternalWebSearchService ExternalWebSearchService { get; }
        IRemoteMediaPlayerService MediaplayerService { get; }
        IWhitelabelService WhitelabelService { get; }
        IContentService ContentService { get; }
        Version ApplicationVersion { get; }
        string SessionModeName { get; }
        ClientServiceConfiguration Configuration { get; }

        #region Service lifecyle

        /// <summary>
        /// Synchronous log-off, next to LogOffAsync inherited from IClientAuthentication.
        /// </summary>
        void LogOff();

        /// <summary>
        ///     Used by restart logic to abort a login in the event the client detects session logoff before login finishes
        /// </summary>
        bool IsSessionEnding { get; }

        /// <summary>
        /// Restart and reconnect logic reads this flag along with IsSessionEnding and
        /// IsClientPendingRestart.
        /// </summary>
        bool IsServerShutdownPending { get; }

        /// <summary>
        ///     After trying to logoff from a client with a restart instruction this flag will prevent
        ///     it from restarting again if the server is lost, i.e. during a server restart
        ///     This flag will be cleared after a restart or a new login attempt
        /// </summary>
        bool IsClientPendingRestart { get; set; }

        /// <summary>
        ///     Is the client logged in to a server and ready to work
        /// </summary>
        bool IsLoggedIn { get; }

        #endregion

        #region Audio device control

        /// <summary>
        /// Clears presence and reports whether it succeeded; it sits with the audio device members
        /// here.
        /// </summary>
        bool ClearPresence();

        /// <summary>
        /// The kind decides which device slot the id fills; the speakerphone flag marks the device
        /// used as speakerphone.
        /// </summary>
        bool SetAudioDevice(MediaDeviceKind deviceKind, string deviceId, bool isSpeakerPhoneDevice);

        /// <summary>
        /// Reverse look up of device ID to make sure it still exists.
        /// In certain conditions the device might not exist anymore.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns> WPAudioDeviceName or empty string if no match is found.</returns>
        string GetMediaDisplayNameFromId(string deviceId);

        /// <summary>
        /// Maps device id to display name; includeDeviceWithId keeps the chosen device listed even
        /// when it would otherwise be dropped, and the system default is added unless the last
        /// argument is false.
        /// </summary>
        IDictionary<string, string> GetMediaDevices(MediaDeviceKind deviceKind, string includeDeviceWithId, bool includeSystemDefaultDevice = true);

        /// <summary>
        /// Ring tones are returned in the same id-to-name map form as the media devices.
        /// </summary>
        IDictionary<string, string> GetRingTones();

        #endregion

        void Shutdown();
        void SendChat(string destination, string displayName = null);
        void SendEmail(string emailDestination);
        /// <summary>
        /// Returns a copy of the user list, so callers can enumerate it while the live list
        /// changes.
        /// </summary>
        IList<IUser> SafeCopyUserList();
        Task<IUser> GetUserWithObjectId(string objectId);
        IUser CurrentUser { get; }

        /// <summary>
        /// Times are in UTC; the update call records the moment the overview was closed.
        /// </summary>
        Task<DateTime> GetOverviewLastClosedWhenUtc();
        Task UpdateOverviewLastClosedWhenUtcAsync();

        #region License management

        /// <summary>
        /// Check SupportsSchedules before getting or saving schedules.
        /// </summary>
        bool SupportsSchedules { get; }
        Task<WorkSchedule> GetSchedulesAsync();
        /// <summary>
        /// Saving returns text rather than a flag.
        /// </summary>
        Task<string> SaveSchedulesAsync(WorkSchedule workschedule);

        #endregion
    }
}
