/*
 * Callback that receives an MDataObjectMonitor and an object derived from DataObjectReference.
 */
using Welnolin.LanbeNo.DataObjects;

namespace Welnolin.LanbeNo.Monitoring
{
	public delegate void MDataObjectDelegate<T>(MDataObjectMonitor monitor, T dataObject)
		where T : DataObjectReference;
}
