namespace LanbeNo.Ui.Infrastructure.Events {
    using System;
    using System.Diagnostics;

    using Prism.Events;

    /// <summary>
    /// The session mode of the signed-in user changed.
    /// </summary>
    [DebuggerStepThrough]
    public class SessionModeChangedEvent : PubSubEvent<SessionModeEventArgs> { }
}
