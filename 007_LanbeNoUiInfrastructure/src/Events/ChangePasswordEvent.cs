namespace LanbeNo.Ui.Infrastructure.Events {
    using System;
    using System.Diagnostics;

    using Prism.Events;

    /// <summary>
    /// Opens the change password / PIN view.
    /// </summary>
    [DebuggerStepThrough]
    public class ChangePasswordEvent : PubSubEvent<ChangePasswordEventArgs> { }
}
