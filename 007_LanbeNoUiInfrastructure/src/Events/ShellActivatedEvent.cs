/*
 * Prism event carrying IShellActivatedEventArgs; its own IsActivated property is separate from the
 * payload's.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
	using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class ShellActivatedEvent : PubSubEvent<IShellActivatedEventArgs> {
		public bool IsActivated { get; set; }
	}
}
