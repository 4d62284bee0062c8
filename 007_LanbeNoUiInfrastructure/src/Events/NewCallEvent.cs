/*
 * Prism event delivering ILanbeNoCallEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

    using System.Diagnostics;

	[DebuggerStepThrough]
	public class NewCallEvent : PubSubEvent<ILanbeNoCallEventArgs> { }
}
