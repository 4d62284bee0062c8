/*
 * Prism event delivering OnlineStateEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class OnlineStateChangedEvent : PubSubEvent<OnlineStateEventArgs> { }
}
