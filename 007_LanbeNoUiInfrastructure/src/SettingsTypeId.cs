/*
 * Identifiers for setting types, grouped by area by the comments inside the enum.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum SettingsTypeId
    {
        /// <summary>
        /// Values follow declaration order from None at 0: PlaybackAudioDevice is 1,
        /// RingToneInbound 6, ActiveTheme 11 and Text 13, so inserting a member renumbers every
        /// member after it.
        /// </summary>
        None,

        // Audio devices
        PlaybackAudioDevice,
        CaptureAudioDevice,
        RingerAudioDevice,

        // Audio devices SpeakerPhone
        SpeakerPhonePlaybackAudioDevice,
        SpeakerPhoneCaptureAudioDevice,

        // Soundfiles
        RingToneInbound,
        RingToneOutbound,

        // Language, Culture
        CurrentCulture,

        // Flashcall notification
        FlashCallWindowMode,
        FocusWindowMode,

        // Skins
        ActiveTheme,

        Lookup,

        Text
    }
}
