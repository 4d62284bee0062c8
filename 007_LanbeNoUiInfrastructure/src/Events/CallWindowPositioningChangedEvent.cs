namespace LanbeNo.Ui.Infrastructure.Events {
    using System;
    using System.Diagnostics;

    using Prism.Events;

    /// <summary>
    /// The call window position settings changed, e.g. were reset.
    /// </summary>
    [DebuggerStepThrough]
    public class CallWindowPositioningChangedEvent : PubSubEvent<WindowPositioningChangedEventArgs> { }
}
