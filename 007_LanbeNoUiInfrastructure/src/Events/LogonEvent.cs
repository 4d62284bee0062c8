/*
 * Prism event delivering LogonEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

    using System.Diagnostics;

    [DebuggerStepThrough]
    public class LogonEvent : PubSubEvent<LogonEventArgs> { }
}
