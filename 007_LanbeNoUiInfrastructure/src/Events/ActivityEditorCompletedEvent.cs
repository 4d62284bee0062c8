/*
 * Prism event whose payload is the IActivity the editor finished with.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class ActivityEditorCompletedEvent : PubSubEvent<IActivity> { }
}
