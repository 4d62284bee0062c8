namespace LanbeNo.Ui.Infrastructure.Events {
    using System;
    using System.Diagnostics;

    using Prism.Events;

    /// <summary>
    /// Asks the main content to show another region.
    /// </summary>
    [DebuggerStepThrough]
    public class NavigationEvent : PubSubEvent<NavigationRequestEventArgs> { }
}
