/*
 * UI action identifiers split into numeric ranges: call actions from 1, menu entries from 100, an
 * upgrade action at 3000 and item actions from 4001.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum UiActionType
    {
        Unknown,
        Answer,
        Hangup,
        SendToVoicemail,
        Forward,
        Dialpad,
        Pause,
        Microphone,
        Record,
        Conference,
        SpeakerPhone,
        AnswerWithWhisper,
        Verifycall,
        ForwardCallToMobile,
        /// <summary>
        /// ForwardCallToMobile ends the first run at 13, and CallActions jumps to 36.
        /// </summary>
        CallActions = 36,

        Menu = 100,
        Contacts,
        Buddies,
        Diversions,
        History,
        ActivityButton,
        ActivityTemplate,
        VoiceMail,
        Groups,
        Routes,
        Recordings,
        ShortCutActions = 945,

        Upgrade = 3000,

        Call = 4001,
        Play,
        Save,
        Archive,
        Delete,

        /// <summary>
        /// Hold, Park and Skip are declared last but take 14 to 16, right after
        /// ForwardCallToMobile; Call through Delete take 4001 to 4005.
        /// </summary>
        Hold = 14,

        Park = 15,

        Skip = 16
    }
}
