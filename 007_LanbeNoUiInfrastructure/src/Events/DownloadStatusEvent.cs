/*
 * Prism event delivering DownloadStatusEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events
{
	using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class DownloadStatusEvent : PubSubEvent<DownloadStatusEventArgs> { }
}
