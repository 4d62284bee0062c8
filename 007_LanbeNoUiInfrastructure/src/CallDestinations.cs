namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Special destinations available on the phone system
    /// </summary>
    public static class CallDestinations
    {
        /// <summary>
        /// Voicemail number
        /// </summary>
        public const string Voicemail = "VOICEMAIL";
    }

}
