/*
 * Prism event delivering SetPresenceEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class SetPresenceEvent : PubSubEvent<SetPresenceEventArgs> { }
}
