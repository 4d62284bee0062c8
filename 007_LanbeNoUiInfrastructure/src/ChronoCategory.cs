namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Classification of <see cref="IActivity"/> entities to help sort them
    /// in a chronological way
    /// </summary>
    /// <remarks>
    /// The category is available through the <see cref="IActivity.ActivityStatus"/> property
    /// and implemented onboard the clients only since the object does not provide a punctual status
    /// <see cref="ICallHistory"/> has a property cause, identifying the reason of an object for sorting
    /// </remarks>
    public enum ChronoCategory
    {
        /// <summary>
        /// Activity in unknown state, missing all required attributes
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Activity object is active, that means its <see cref="IActivity.From"/> parameter is in the passed and its
        /// <see cref="IActivity.To"/> parameter in the feeture
        /// </summary>
        Active = 1,

        /// <summary>
        /// Activity object activated for the very near time, that means its <see cref="IActivity.From"/> parameter is in the future but close
        /// until the heritages second
        /// </summary>
        Upcoming = 2,

        /// <summary>
        /// Activity object activated for the future, that means its <see cref="IActivity.From"/> parameter is in the future but not close
        /// until the heritage's second borders
        /// </summary>
        Future = 3,

        /// <summary>
        /// Callhistory object relates to a worklog which is completed
        /// </summary>
        Passed = 4
    }

}
