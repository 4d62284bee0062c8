/*
 * Prism event delivering ForgotPasswordEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class ForgotPasswordEvent : PubSubEvent<ForgotPasswordEventArgs> { }
}
