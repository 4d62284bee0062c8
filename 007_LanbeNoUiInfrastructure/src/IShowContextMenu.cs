namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Interface definition for a context menu deliverer for a view model
    /// </summary>
    public interface IShowContextMenu
    {
        /// <summary>
        /// Opens the context menu for the view model.
        /// </summary>
        void ShowContextMenu();
    }
}
