/*
 * Backs the whisper settings entry: two switches mirrored into the client configuration, a help
 * command, and the import of one audio file into the whisper media directory. Values flow both
 * ways. The setters push user changes into IClientService.Configuration, while any configuration
 * change reloads everything through LoadSettings on the UI thread. An imported file is copied
 * under a fixed name, and that name is saved in the Audio settings section. LoadSettings later
 * reads the name back to show the file and the time it was imported.
 */
using Welnolin;
using Prism.Commands;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Exceptions;
using LanbeNo.Ui.Infrastructure.Helpers;

namespace ModuleMainWindow.Settings
{
    public sealed class SettingsItemWhisperViewModel : SettingsItemViewModel, ISettingsItemWhisperViewModel
    {
        private readonly LogWriter _log;
        private readonly IClientService _clientService;

        #region Private members

        private bool _enabled;
        private bool _autoAnswerWithWhisper;
        private string _importedFile;
        private string _importedWhen;

        /// <summary>
        /// Resolved once in the constructor. Every import writes into this directory, and
        /// LoadSettings resolves stored file names against it.
        /// </summary>
        private readonly DirectoryInfo WhisperDirectory;

        #endregion Private members

        #region Public members

        public string AutoAnswerWithWhisperTitle { get; } = LanbeNo.Ui.Infrastructure.Properties.Resources.EnableAutoUseAssistedAnswer;
        public string ImportButtonTitle { get; } = LanbeNo.Ui.Infrastructure.Properties.Resources.LoadFileTitle;
        public string EnableImportTitle { get; } = LanbeNo.Ui.Infrastructure.Properties.Resources.WhisperEnable;

        public string Title { get; } = LanbeNo.Ui.Infrastructure.Properties.Resources.WhisperTitle;
        public string Description { get; } = LanbeNo.Ui.Infrastructure.Properties.Resources.WhisperDescription;
        public string HelpText { get; } = LanbeNo.Ui.Infrastructure.Properties.Resources.WhisperDocDescription;
        public Uri HelpLink { get; } = new Uri("https://docs.example/user-guides/record-your-own-assisted-greeting");

        /// <summary>
        /// The order inside matters. WhisperDirectory must be set before LoadSettings, which
        /// combines stored names with it. The configuration subscription comes last, so no reload
        /// runs before the fields are ready.
        /// </summary>
        public SettingsItemWhisperViewModel(IClientService clientService)
        {
            // The setters, imports and loading all go through the service, so a null service fails
            // here instead of later.
            _clientService = clientService ?? throw new ArgumentNullException(@"clientService");
            _log = Platform.Current.GetLogWriter("ui")["WhisperVM"];
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose(@"Initiating settings viewmodel");
            }
            // Initiate commands
            BrowseHelpCommand = new DelegateCommand(OnBrowseHelp, CanBrowseHelp);
            // Init media directory
            WhisperDirectory = AppInfo.GetWhisperMediaDirectory();
            // Load current settings
            LoadSettings();
            // Listen to configuration changes
            clientService.Configuration.PropertyChanged += Configuration_PropertyChanged;
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose(@"Settings viewmodel initiated");
            }
        }

        private void Configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any configuration property change triggers a full reload, whichever property it was.
            // The reload is marshalled to the UI thread because it sets bound properties.
            if (sender == null || e == null) return;
            LanbeNoObject.RunOnUiThread(LoadSettings, @"Configuration_PropertyChanged");
        }

        private bool CanBrowseHelp()
        {
            return true;
        }

        private void OnBrowseHelp()
        {
            Process.Start(HelpLink.ToString());
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                // The guard also keeps LoadSettings from writing back a value that already
                // matches. The configuration is updated only after listeners have been notified.
                if (value != _enabled)
                {
                    _enabled = value;
                    OnPropertyChanged();

                    this._clientService.Configuration.EnableWhisper = value;
                }
            }
        }

        public bool AutoAnswerWithWhisper
        {
            get => _autoAnswerWithWhisper;
            set
            {
                if (value != _autoAnswerWithWhisper)
                {
                    _autoAnswerWithWhisper = value;
                    OnPropertyChanged();

                    this._clientService.Configuration.UseWhisperAsDefault = value;
                }
            }
        }

        public DelegateCommand BrowseHelpCommand { get; }

        public string ImportedFile
        {
            get => _importedFile;
            private set
            {
                // Names that differ only in case count as equal and raise no notification.
                if (string.Equals(value, _importedFile, StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    _importedFile = value;
                    OnPropertyChanged();
                }
            }
        }

        public string ImportedWhen
        {
            get => _importedWhen;
            private set
            {
                if (string.Equals(value, _importedWhen, StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    _importedWhen = value;
                    OnPropertyChanged();
                }
            }
        }

        public void ImportFile(FileInfo fileToImport)
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose($@"Importing selected file: {fileToImport}");
            }
            // A null file is ignored after logging. An unsupported file throws
            // UnsupportedMediaException to the caller, because that check sits outside the try
            // below. Failures while copying or saving are only logged.
            if (fileToImport == null)
            {
                return;
            }
            if (_clientService.MediaDeviceManager.IsSupportedMedia(fileToImport) == false)
            {
                // Throw exception on unsupported media
                throw new UnsupportedMediaException();
            }
            try
            {
                // The target name is fixed, so greeting.wav becomes whisper_01.wav and overwrites
                // any earlier .wav import. A file with another extension gets its own name beside
                // it.
                string fileToSave = Path.Combine(WhisperDirectory.FullName, FormatWhisperFilename(fileToImport));
                fileToImport.CopyTo(fileToSave, true);
                SetImportedFile(new FileInfo(fileToSave));
                // Saves the bare name set by SetImportedFile, such as whisper_01.wav, not a full
                // path. LoadSettings joins it with WhisperDirectory again.
                LanbeNoSettings.SaveSetting<string>("Audio", "WhisperFilename01", _importedFile);
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose(@"Successfully imported whisper file");
                }
            }
            catch (Exception e)
            {
                _log.Error(@"Error when importing selected file to whisper media directory", e);
            }
        }

        private static string FormatWhisperFilename(FileInfo file)
        {
            return "whisper_01" + file.Extension;
        }

        private void SetImportedFile(FileInfo file)
        {
            // A null file stands for a stored name whose file no longer exists, so placeholder
            // texts replace the name and time.
            if (file == null)
            {
                ImportedFile = LanbeNo.Ui.Infrastructure.Properties.Resources.NoAudioFileSelected;
                ImportedWhen = LanbeNo.Ui.Infrastructure.Properties.Resources.NoAudioFileDataAvailable;
                return;
            }
            try
            {
                // Refresh reloads the cached attributes, so CreationTime reflects the file as it
                // is on disk now.
                file.Refresh();
                ImportedFile = file.Name;
                ImportedWhen = FormatImportedText(file);
            }
            catch (Exception e)
            {
                _log.Error(@"Failed to reload properties for imported file", e);
            }
        }

        private static string FormatImportedText(FileInfo file)
        {
            // Only the time of day of the file's creation is inserted into the localised sentence.
            return string.Format(LanbeNo.Ui.Infrastructure.Properties.Resources.WhisperFileWasImportedAt, FriendlyTime.FormatLocalizedTimeOnly(file.CreationTime));
        }

        private void LoadSettings()
        {
            // Load current settings
            AutoAnswerWithWhisper = _clientService.Configuration.UseWhisperAsDefault;
            Enabled = _clientService.Configuration.EnableWhisper;
            // With no stored name the method returns early and keeps whatever ImportedFile and
            // ImportedWhen already show, which is null on the first load.
            string fileThatWasImportedBefore = LanbeNoSettings.GetSetting<string>("Audio", @"WhisperFilename01", string.Empty);
            if (string.IsNullOrEmpty(fileThatWasImportedBefore)) return;
            var check = new FileInfo(Path.Combine(WhisperDirectory.FullName, fileThatWasImportedBefore));
            // A stored name whose file has gone is shown as "no file selected" instead of stale
            // data.
            SetImportedFile(check.Exists ? check : null);
        }

        #endregion Public members
    }
}
