/*
 * Prism event delivering LogonStateEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

    using System.Diagnostics;

    [DebuggerStepThrough]
    public class LoggedOnEvent : PubSubEvent<LogonStateEventArgs> { }
}
