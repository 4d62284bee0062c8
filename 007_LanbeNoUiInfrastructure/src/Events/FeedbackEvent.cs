/*
 * Prism event whose payload is typed as plain System.EventArgs.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class FeedbackEvent : PubSubEvent<System.EventArgs> { }
}
