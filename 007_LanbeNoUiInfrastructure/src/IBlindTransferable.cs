namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Describes an entity that can be transferred blindly
    /// </summary>
    public interface IBlindTransferable
    {
        /// <summary>
        /// Gets whether a blind transfer is allowed
        /// </summary>
        bool AllowBlindTransfer { get; }

        /// <summary>
        /// Transfers the entity blindly
        /// </summary>
        void BlindTransfer();
    }
}
