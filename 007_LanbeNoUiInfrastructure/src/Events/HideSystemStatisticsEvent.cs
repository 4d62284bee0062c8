namespace LanbeNo.Ui.Infrastructure.Events {
    using System;
    using System.Diagnostics;

    using Prism.Events;

    /// <summary>
    /// Published with plain EventArgs, as ShowSystemStatisticsEvent.
    /// </summary>
    [DebuggerStepThrough]
    public class HideSystemStatisticsEvent : PubSubEvent<EventArgs> { }
}
