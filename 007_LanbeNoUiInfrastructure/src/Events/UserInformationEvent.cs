/*
 * Prism event delivering UserInformationEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class UserInformationEvent : PubSubEvent<UserInformationEventArgs> { }
}
