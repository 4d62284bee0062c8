namespace ModuleMainWindow.Properties
{
    using System.Resources;

    /// <summary>
    /// Strongly typed access to Properties/Resources.resx, embedded as
    /// "ModuleMainWindow.Properties.Resources.resources". 005 names this class (the _Resources
    /// aliases in ContentViewModel.cs and ForgotPasswordViewModel.cs) and the view models written for it read their own strings from it.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager =>
            _resourceManager ?? (_resourceManager = new ResourceManager("ModuleMainWindow.Properties.Resources", typeof(Resources).Assembly));

        internal static string RetrieveCallTitle => ResourceManager.GetString("RetrieveCallTitle");
        internal static string SettingActivatedAfterRestart => ResourceManager.GetString("SettingActivatedAfterRestart");
        internal static string SettingsCategoryGeneral => ResourceManager.GetString("SettingsCategoryGeneral");
        internal static string SettingsCategoryWindows => ResourceManager.GetString("SettingsCategoryWindows");
        internal static string SettingsCategoryCalls => ResourceManager.GetString("SettingsCategoryCalls");
        internal static string SettingsCategoryIntegrations => ResourceManager.GetString("SettingsCategoryIntegrations");
        internal static string SettingsCategoryAdvanced => ResourceManager.GetString("SettingsCategoryAdvanced");
        internal static string KuandoBusyLightTitle => ResourceManager.GetString("KuandoBusyLightTitle");
        internal static string HotkeyErrorKeyCombinationAlreadyUsed => ResourceManager.GetString("HotkeyErrorKeyCombinationAlreadyUsed");
        internal static string HotkeyErrorNotEnoughModifiers => ResourceManager.GetString("HotkeyErrorNotEnoughModifiers");
        internal static string SettingsCategoryAudio => ResourceManager.GetString("SettingsCategoryAudio");
        internal static string SettingSpeakerPhonePlaybackTitle => ResourceManager.GetString("SettingSpeakerPhonePlaybackTitle");
        internal static string SettingSpeakerPhoneCaptureTitle => ResourceManager.GetString("SettingSpeakerPhoneCaptureTitle");
        internal static string SettingRingToneInboundTitle => ResourceManager.GetString("SettingRingToneInboundTitle");
        internal static string SettingRingToneOutboundTitle => ResourceManager.GetString("SettingRingToneOutboundTitle");
        internal static string WhisperImportUnsupported => ResourceManager.GetString("WhisperImportUnsupported");
    }
}
