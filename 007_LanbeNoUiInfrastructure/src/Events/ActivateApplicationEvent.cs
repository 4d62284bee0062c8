/*
 * Prism pub/sub event whose subscribers receive ActivateApplicationEventArgs payloads.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

    using Prism.Events;

    [DebuggerStepThrough]
    public class ActivateApplicationEvent : PubSubEvent<ActivateApplicationEventArgs> { }
}
