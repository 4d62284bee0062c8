using System;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Different filter types that can be assigned to a content provider.
    /// </summary>
    [Flags]
    public enum ContentFilterTypes
    {
        /// <summary>
        /// Supported to indicate there is no filter type.
        /// </summary>
        None = 0,

        /// <summary>
        /// Corresponds to provider of contact or directory information.
        /// </summary>
        Contacts = 0x0001,

        /// <summary>
        /// Corresponds to a provider of buddy information.
        /// </summary>
        Buddies = 0x002,

        /// <summary>
        /// Corresponds to a provider of activity information.
        /// </summary>
        Activities = 0x0004,

        /// <summary>
        /// Corresponds to a provider of activity buttons information.
        /// </summary>
        ActivityButtons = 0x0008,

        /// <summary>
        /// Corrsponds to a provider of call history information.
        /// </summary>
        History = 0x0010,

        /// <summary>
        /// Corresponds to a provider of information regarding voicemails.
        /// </summary>
        VoiceMail = 0x0020,

        /// <summary>
        /// Corresponds to a provider of information regarding group information and configuration.
        /// </summary>
        Groups = 0x0040,

        /// <summary>
        /// Corresponds to a provider of information regarding route information and configuration.
        /// </summary>
        Routes = 0x0080,

        /// <summary>
        /// Corresponds to a provider of information regarding activity templates.
        /// </summary>
        ActivityTemplates = 0x0100,

        /// <summary>
        /// Corresponds to a provider of information regarding recorded calls.
        /// </summary>
        CallRecording = 0x0200
    }
}
