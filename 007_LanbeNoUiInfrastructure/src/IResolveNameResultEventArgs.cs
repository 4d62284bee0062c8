namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Provides data for a name resolution result.
    /// </summary>
    public interface IResolveNameResultEventArgs
    {
        /// <summary>
        /// Gets the result.
        /// </summary>
        ILanbeNoNameResolutionItem Result { get; }

        /// <summary>
        /// Gets the status.
        /// </summary>
        SearchStatus Status { get; }

        /// <summary>
        /// Gets the term.
        /// </summary>
        string Term { get; }
    }
}
