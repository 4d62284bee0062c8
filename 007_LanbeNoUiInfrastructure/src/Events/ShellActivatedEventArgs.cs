/*
 * Mutable IShellActivatedEventArgs implementation whose IsActivated flag defaults to false.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	[DebuggerStepThrough]
	public class ShellActivatedEventArgs : IShellActivatedEventArgs {
		public bool IsActivated { get; set; }
	}
}
