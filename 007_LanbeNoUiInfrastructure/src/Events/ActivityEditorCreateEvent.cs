/*
 * Prism event delivering ActivityEditorCreateEventArgs payloads through the event aggregator.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class ActivityEditorCreateEvent : PubSubEvent<ActivityEditorCreateEventArgs> { }
}
