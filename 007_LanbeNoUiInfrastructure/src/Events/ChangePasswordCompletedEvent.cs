/*
 * Prism event delivering ChangePasswordCompletedEventArgs payloads to subscribers via the
 * aggregator.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class ChangePasswordCompletedEvent : PubSubEvent<ChangePasswordCompletedEventArgs> { }
}
