using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;
using _Resources = ModuleMainWindow.Properties.Resources;

namespace ModuleMainWindow.Settings
{
    /// <summary>
    /// The settings window: the categories built from the item generators, the navigation between
    /// them, the rows of the chosen category and the header that closes the window.
    /// </summary>
    public sealed class SettingsWindowViewModel : BaseViewModel
    {
        /// <summary>
        /// Static so that the static NotifySettingActivatedAfterRestart can reach it without an
        /// instance. Each new settings window replaces it with its own client's service.
        /// </summary>
        private static INotificationService _notificationService;

        public SettingsWindowViewModel(IClientService clientService)
        {
            if (clientService == null)
                throw new ArgumentNullException(nameof(clientService));

            // Categories and Header are assigned before the navigation receives this view model,
            // so they are already filled in when ReloadCategories runs on the next line.
            _notificationService = clientService.NotificationService;
            Categories = CreateCategories(clientService);
            Header = new SettingsViewHeaderViewModel(this);
            Navigation = new SettingsNavigationViewModel(clientService, this);
            Navigation.ReloadCategories();
        }

        /// <summary>
        /// Asks the window showing this view model to close.
        /// </summary>
        public event EventHandler CloseRequested;

        public IReadOnlyList<SettingsCategoryViewModel> Categories { get; }

        public SettingsNavigationViewModel Navigation { get; }

        public SettingsViewHeaderViewModel Header { get; }

        public SettingsContentViewModel Settings { get; } = new SettingsContentViewModel();

        /// <summary>
        /// Does nothing while no window has subscribed.
        /// </summary>
        public void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Tells the user that the setting just changed applies from the next start.
        /// </summary>
        public static void NotifySettingActivatedAfterRestart()
        {
            // Until the first settings window is built the service is null, and the notice is
            // dropped without an error.
            _notificationService?.Info(_Resources.SettingActivatedAfterRestart);
        }

        /// <summary>
        /// Builds the fixed set of categories once per window. Within each category, the rows keep
        /// the order of their array.
        /// </summary>
        private static IReadOnlyList<SettingsCategoryViewModel> CreateCategories(IClientService clientService)
        {
            var general = new SettingsCategoryViewModel(_Resources.SettingsCategoryGeneral);
            general.Items.AddRange(new SettingsItemViewModel[]
            {
                SettingsItemGeneratorStartup.GenerateStartupAutoLogon(),
                SettingsItemGeneratorStartup.GenerateStartWithWindows(),
                SettingsItemGeneratorLanguage.GenerateLanguageMenu(clientService),
                SettingsItemGeneratorGeneric.GenerateSelectTheme(clientService),
                SettingsItemGeneratorGeneric.GenerateSizeMainWindowToContent(),
                SettingsItemGeneratorGeneric.GenerateEnableCompactContentLayout(),
                SettingsItemGeneratorGeneric.GenerateHideButtonTitles(),
                SettingsItemGeneratorStartup.GenerateMultipleShortcutSelection(),
                SettingsItemGeneratorStartup.GenerateMergeActvityButtonAndActivityTemplate(),
                SettingsItemGeneratorStartup.GenerateAlwaysIncludeContacts(),
                SettingsItemGeneratorGeneric.GenerateEnablePlannedCallsSupport(),
            });

            var windows = new SettingsCategoryViewModel(_Resources.SettingsCategoryWindows);
            windows.Items.AddRange(new SettingsItemViewModel[]
            {
                SettingsItemGeneratorWindow.GenerateFocusCallWindowMode(),
                SettingsItemGeneratorWindow.GenerateFlashCallWindowMode(),
                SettingsItemGeneratorWindow.GenerateMainWindowAlwaysOnTop(),
                SettingsItemGeneratorWindow.GenerateCallWindowAlwaysOnTop(),
                SettingsItemGeneratorWindow.ResetCallWindowPosition(clientService),
            });

            var calls = new SettingsCategoryViewModel(_Resources.SettingsCategoryCalls);
            calls.Items.AddRange(new SettingsItemViewModel[]
            {
                SettingsItemGeneratorCallBehaviours.GenerateEnableAutoAnswerCall(clientService),
                SettingsItemGeneratorCallBehaviours.GenerateAutoAnswerCallTimeout(clientService),
                SettingsItemGeneratorCallBehaviours.GenerateAutomaticallyListBuddiesInTransferView(clientService),
                new SettingsItemWhisperViewModel(clientService),
            });

            var audio = new SettingsCategoryViewModel(_Resources.SettingsCategoryAudio);
            audio.Items.AddRange(new SettingsItemViewModel[]
            {
                SettingsItemGeneratorAudio.GenerateAudioDevice(clientService, SettingsTypeId.PlaybackAudioDevice, Resources.MediaDeviceKindAudioPlayback, MediaDeviceKind.AudioPlayback, false),
                SettingsItemGeneratorAudio.GenerateAudioDevice(clientService, SettingsTypeId.CaptureAudioDevice, Resources.MediaDeviceKindAudioCapture, MediaDeviceKind.AudioCapture, false),
                SettingsItemGeneratorAudio.GenerateAudioDevice(clientService, SettingsTypeId.RingerAudioDevice, Resources.MediaDeviceKindAudioRinger, MediaDeviceKind.AudioRinger, false),
                SettingsItemGeneratorAudio.GenerateAudioDevice(clientService, SettingsTypeId.SpeakerPhonePlaybackAudioDevice, _Resources.SettingSpeakerPhonePlaybackTitle, MediaDeviceKind.AudioPlayback, true),
                SettingsItemGeneratorAudio.GenerateAudioDevice(clientService, SettingsTypeId.SpeakerPhoneCaptureAudioDevice, _Resources.SettingSpeakerPhoneCaptureTitle, MediaDeviceKind.AudioCapture, true),
                SettingsItemGeneratorAudio.GenerateRingTone(clientService, SettingsTypeId.RingToneInbound, _Resources.SettingRingToneInboundTitle),
                SettingsItemGeneratorAudio.GenerateRingTone(clientService, SettingsTypeId.RingToneOutbound, _Resources.SettingRingToneOutboundTitle),
            });

            var integrations = new SettingsCategoryViewModel(_Resources.SettingsCategoryIntegrations);
            integrations.Items.AddRange(new SettingsItemViewModel[]
            {
                SettingsItemGeneratorGeneric.GenerateEnableOutlookIntegration(),
                SettingsItemGeneratorGeneric.GenerateEnableSpotifyIntegration(),
                SettingsItemGeneratorGeneric.GenerateEnableWMPIntegration(),
                SettingsItemGeneratorGeneric.GenerateEnableItunesIntegration(),
                SettingsItemGeneratorGeneric.GenerateSelectExternalWebNumberLookupProvider(clientService),
                SettingsItemGeneratorHeadsets.GenerateServiceActivated(),
                // The busy light's states and their defaults, as the light plug-in reads them.
                new SettingsGroupHeaderViewModel(_Resources.KuandoBusyLightTitle),
                SettingsItemGeneratorGeneric.GenerateKuandoInput(clientService, Resources.CallStateDescriptionConnected, string.Empty, "Talking", "on", "FF0000"),
                SettingsItemGeneratorGeneric.GenerateKuandoInput(clientService, Resources.CallStateDescriptionRinging, string.Empty, "Alerting", "blink", "FF0000"),
                SettingsItemGeneratorGeneric.GenerateKuandoInput(clientService, Resources.CallStateDescriptionHeld, string.Empty, "Held", "pulse", "0000FF"),
                SettingsItemGeneratorGeneric.GenerateKuandoInput(clientService, Resources.MuteButtonTitle, string.Empty, "Mute", "pulse", "FFFF00"),
            });

            var advanced = new SettingsCategoryViewModel(_Resources.SettingsCategoryAdvanced);
            advanced.Items.AddRange(new SettingsItemViewModel[]
            {
                SettingsItemGeneratorGeneric.GenerateHotkeyConfiguration(clientService),
                SettingsItemGeneratorGeneric.GenerateShowConsoleButton(clientService),
            });

            // Categories keeps this order and is never changed after construction.
            return new[] { general, windows, calls, audio, integrations, advanced };
        }
    }

    /// <summary>
    /// The rows of the category chosen in the navigation.
    /// </summary>
    public sealed class SettingsContentViewModel : BaseViewModel
    {
        private string _title;

        public string Title
        {
            get => _title;
            private set => Set(ref _title, value);
        }

        public ObservableCollection<SettingsItemViewModel> Items { get; } = new ObservableCollection<SettingsItemViewModel>();

        /// <summary>
        /// The category's own item instances are added, not copies, so a row shows the same object
        /// as the category. A null category clears both the rows and the title.
        /// </summary>
        public void LoadCategory(SettingsCategoryViewModel category)
        {
            Items.Clear();
            Title = category?.Title;
            if (category != null)
                Items.AddRange(category.Items);
        }
    }

    /// <summary>
    /// The program's version and the state of a downloading update, with a retry after a failure.
    /// </summary>
    public sealed class VersionControlViewModel : BaseViewModel
    {
        private readonly IUpdateService _updateService;

        public VersionControlViewModel(IClientService clientService)
        {
            // Falls back to an empty string when there is no client or no version.
            Version = clientService?.ApplicationVersion?.ToString() ?? "";
            _updateService = clientService?.UpdateService;
            // The execute lambda tolerates a missing update service. In that case DownloadStatus
            // reads Idle, so CanRetry stays false.
            RetryCommand = new Prism.Commands.DelegateCommand(() => _updateService?.RetryUpgrade(), CanRetry);
            if (_updateService != null)
            {
                // Both events may be raised off the UI thread. They are marshalled so that the
                // property notifications and RaiseCanExecuteChanged run on it. Both events share
                // the same refresh.
                _updateService.DownloadStateChanged += (s, e) => RunOnUiThread(OnUpdateChanged);
                _updateService.DownloadProgressChanged += (s, e) => RunOnUiThread(OnUpdateChanged);
            }
        }

        public string Version { get; }

        /// <summary>
        /// Without an update service these read Idle and 0.
        /// </summary>
        public DownloadStatus DownloadStatus => _updateService?.DownloadStatus ?? DownloadStatus.Idle;

        public double DownloadProgress => _updateService?.DownloadProgress ?? 0;

        public Prism.Commands.DelegateCommand RetryCommand { get; }

        /// <summary>
        /// Retry is enabled only in the two failure states.
        /// </summary>
        private bool CanRetry() => DownloadStatus == DownloadStatus.RetryableFail || DownloadStatus == DownloadStatus.DownloadFailed;

        private void OnUpdateChanged()
        {
            OnPropertyChanged(nameof(DownloadStatus));
            OnPropertyChanged(nameof(DownloadProgress));
            // Re-queries CanRetry so the Retry button follows the new status.
            RetryCommand.RaiseCanExecuteChanged();
        }
    }
}
