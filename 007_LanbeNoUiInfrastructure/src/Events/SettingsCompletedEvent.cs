/*
 * Prism event delivering SettingsCompletedEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class SettingsCompletedEvent : PubSubEvent<SettingsCompletedEventArgs> {}
}
