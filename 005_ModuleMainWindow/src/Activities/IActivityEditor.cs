namespace ModuleMainWindow.Activities
{
    /// <summary>
    /// Provides a mechanism to invoke the user control for activity editing
    /// </summary>
    public interface IActivityEditor
    {
        /// <summary>
        /// Invokes to the custom dialog box for activity editing
        /// </summary>
        /// <param name="activityViewModel">The activity view model.</param>
        void EditActivity(object activityViewModel);

    }
}
