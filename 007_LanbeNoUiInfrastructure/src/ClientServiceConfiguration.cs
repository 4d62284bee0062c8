using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// The call behaviour options of the client, read from and written to the settings.
    /// </summary>
    public class ClientServiceConfiguration : INotifyPropertyChanged
    {
        private const int DefaultAutoAnswerCallTimeout = 5;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool AutoAnswerCalls
        {
            get => LanbeNoSettings.GetSetting("Calls", "EnableAutoAnswer", false);
            set => Save("Calls", "EnableAutoAnswer", value);
        }

        /// <summary>
        /// Seconds before an incoming call is answered; a missing or non-positive setting reads as
        /// the default.
        /// </summary>
        public int AutoAnswerCallTimeout
        {
            get
            {
                var timeout = LanbeNoSettings.GetSetting("Calls", "AutoAnswerTimeout", DefaultAutoAnswerCallTimeout);
                return timeout > 0 ? timeout : DefaultAutoAnswerCallTimeout;
            }
            set => Save("Calls", "AutoAnswerTimeout", value);
        }

        public bool EnableWhisper
        {
            get => LanbeNoSettings.GetSetting("Audio", "EnableWhisper", false);
            set => Save("Audio", "EnableWhisper", value);
        }

        public bool UseWhisperAsDefault
        {
            get => LanbeNoSettings.GetSetting("Audio", "UseWhisperAsDefault", false);
            set => Save("Audio", "UseWhisperAsDefault", value);
        }

        private void Save<T>(string key, string name, T value, [CallerMemberName] string propertyName = null)
        {
            LanbeNoSettings.SaveSetting(key, name, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
