namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Groups all subscriptions for one search term, so the lookup runs once per term and every
    /// subscriber shares the result.
    /// </summary>
    public interface INameResolutionTopic
    {
        /// <summary>
        /// Creates and adds a new name resolution subscription.
        /// </summary>
        /// <param name="dataChangedCallback"></param>
        /// <returns></returns>
        INameResolutionSubscription CreateAndAddSubscription(NameResolvedDelegate dataChangedCallback);

        /// <summary>
        /// Adds an existing subscription to this topic.
        /// </summary>
        void Subscribe(INameResolutionSubscription subscription);

        void Unsubscribe(INameResolutionSubscription subscription);

        /// <summary>
        /// Sends the current result to all subscribers.
        /// </summary>
        void NotifyDataChanged();

        string SearchTerm { get; }

        /// <summary>
        /// Stores a new result for the term.
        /// </summary>
        void SetResult(ILanbeNoNameResolutionItem data);

        INameResolutionResult Result { get; }
    }
}
