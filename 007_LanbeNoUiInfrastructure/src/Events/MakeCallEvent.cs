/*
 * Prism event delivering MakeCallEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events { 
    using Prism.Events;

    using System.Diagnostics;

    [DebuggerStepThrough]
    public class MakeCallEvent : PubSubEvent<MakeCallEventArgs> { }
}
