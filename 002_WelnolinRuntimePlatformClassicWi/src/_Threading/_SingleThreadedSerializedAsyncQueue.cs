/*
 * Declares an internal, empty class with no state or members.
 */
using Welnolin.Threading;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Threading
{
	internal sealed class _SingleThreadedSerializedAsyncQueue
	{

	}
}
