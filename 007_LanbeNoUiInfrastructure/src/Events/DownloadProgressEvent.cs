/*
 * Prism event delivering DownloadProgressEventArgs payloads to its subscribers.
 */
namespace LanbeNo.Ui.Infrastructure.Events
{
	using Prism.Events;

	using System.Diagnostics;

	[DebuggerStepThrough]
	public class DownloadProgressEvent : PubSubEvent<DownloadProgressEventArgs> { }
}
