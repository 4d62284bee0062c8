/*
 * Empty class with no members; it does not derive from PubSubEvent.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	using Prism.Events;

	using Welnolin.LanbeNo.Softphone;

	[DebuggerStepThrough]
	public class LineStateEvent {}
}
