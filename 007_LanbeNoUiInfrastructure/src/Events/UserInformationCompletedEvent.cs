/*
 * Prism event delivering UserInformationEventArgs, the same payload type as UserInformationEvent.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

    using System.Diagnostics;

	[DebuggerStepThrough]
	public class UserInformationCompletedEvent : PubSubEvent<UserInformationEventArgs> { }
}
