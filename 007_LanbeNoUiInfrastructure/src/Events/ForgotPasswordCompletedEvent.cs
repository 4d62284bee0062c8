/*
 * Prism event delivering ForgotPasswordCompletedEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class ForgotPasswordCompletedEvent : PubSubEvent<ForgotPasswordCompletedEventArgs> { }
}
