namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// Carries no data; it only signals that the call profiles were loaded.
    /// </summary>
    public class CallProfilesLoadedEventArgs : EventArgs
    {
    }
}
