namespace ModuleMainWindow.Settings
{
    using LanbeNo.Ui.Infrastructure;

    /// <summary>
    /// Generates Settings Instances for the audio devices and ring tones. Each is stored in the
    /// section "Audio" under the name of its SettingsTypeId, where MediaDeviceManager reads the
    /// devices at start and SoundManager the ring tones.
    /// </summary>
    public static class SettingsItemGeneratorAudio
    {
        /// <summary>
        /// Generates a device combobox of the devices of the kind; the chosen one is used at once.
        /// Speakerphone devices have no system default to follow.
        /// </summary>
        /// <returns>SettingsItemComboBoxViewModel.</returns>
        public static SettingsItemComboBoxViewModel GenerateAudioDevice(IClientService service, SettingsTypeId typeId, string title, MediaDeviceKind kind, bool isSpeakerPhoneDevice)
        {
            var stored = LanbeNoSettings.GetSetting<string>("Audio", typeId.ToString());
            return new SettingsItemComboBoxViewModel(typeId, title, string.Empty, service.GetMediaDevices(kind, stored, !isSpeakerPhoneDevice), "Audio", typeId.ToString(), "Searchable",
                (a, b) => service.SetAudioDevice(kind, b.Key, isSpeakerPhoneDevice), "DEFAULT", true);
        }

        /// <summary>
        /// Generates a ring tone combobox of the sound files beside the program.
        /// </summary>
        /// <returns>SettingsItemComboBoxViewModel.</returns>
        public static SettingsItemComboBoxViewModel GenerateRingTone(IClientService service, SettingsTypeId typeId, string title)
        {
            return new SettingsItemComboBoxViewModel(typeId, title, string.Empty, service.GetRingTones(), "Audio", typeId.ToString(), "Searchable", selectStoredValue: true);
        }
    }
}
