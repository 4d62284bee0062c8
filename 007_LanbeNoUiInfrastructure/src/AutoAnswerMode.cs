namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Modes for automatically answering incoming calls
    /// </summary>
    public enum AutoAnswerMode
    {
        /// <summary>
        /// Calls are not answered automatically
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Calls are answered automatically
        /// </summary>
        Answer = 1,

        /// <summary>
        /// Calls are answered automatically with whisper
        /// </summary>
        AnswerWithWhisper = 2
    }
}
