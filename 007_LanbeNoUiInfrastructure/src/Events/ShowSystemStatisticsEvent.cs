/*
 * Prism event whose payload is typed as plain System.EventArgs.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using System;
    using System.Diagnostics;

    using Prism.Events;

    [DebuggerStepThrough]
    public class ShowSystemStatisticsEvent : PubSubEvent<EventArgs> { }
}
