namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Reports whether the shell window became active or lost activation.
    /// </summary>
    public interface IShellActivatedEventArgs
    {
        /// <summary>Indicates whether the object is active.</summary>
        /// <returns>true if the object is active; false if the object is no longer active.</returns>
        bool IsActivated { get; }
    }
}
