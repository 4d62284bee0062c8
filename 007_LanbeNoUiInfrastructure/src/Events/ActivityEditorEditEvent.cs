/*
 * Prism event whose payload is the IActivity handed over for editing.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class ActivityEditorEditEvent : PubSubEvent<IActivity> { }
}
