namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Describes an entity that can be answered
    /// </summary>
    public interface IAnswerable
    {
        /// <summary>
        /// Gets whether answering is allowed
        /// </summary>
        bool AllowAnswer { get; }

        /// <summary>
        /// Answers the entity
        /// </summary>
        void Answer();
    }
}
